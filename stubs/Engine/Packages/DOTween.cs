// Stand-in for DOTween (DG.Tweening): tweens complete immediately, setting the end value at once.
using UnityEngine;

namespace DG.Tweening
{
    public enum RotateMode { Fast = 0 }

    public abstract class Tween { }

    public class Tweener : Tween { }

    public static class ShortcutExtensions
    {
        /// <summary>
        /// The mode argument is ignored; real DOTween also has FastBeyond360 and axis-add rotate
        /// modes.
        /// </summary>
        public static Tweener DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            target.rotation = Quaternion.Euler(endValue);
            return new Tweener();
        }

        public static Tweener DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            target.localRotation = Quaternion.Euler(endValue);
            return new Tweener();
        }
    }
}
