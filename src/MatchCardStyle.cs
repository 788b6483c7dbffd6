/*
 * Styles existing settings widgets as flat, rounded cards. It builds one shared rounded sprite and
 * one outline-free copy of each font material on first use, and later calls reuse both. Surface,
 * Text and Box are the small building blocks: a tinted sliced image, a flat font setup and an
 * anchor rectangle. Slider and Toggle use them to restyle a whole row. When stock is true, Slider
 * records every value it is about to change and returns a single action that puts the row back.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

static class MatchCardStyle
{
    /// <summary>
    /// Shared palette that the slider and toggle rows draw their ink, accent and track colours
    /// from.
    /// </summary>
    internal static readonly Color Ink=new Color32(23,46,36,255);
    internal static readonly Color Green=new Color32(49,103,68,255);
    internal static readonly Color Forest=new Color32(23,65,47,255);
    internal static readonly Color Lime=new Color32(189,242,164,255);
    internal static readonly Color Paper=new Color32(240,243,231,255);
    internal static readonly Color Cream=new Color32(255,254,245,255);
    internal static readonly Color Soft=new Color32(226,235,219,255);
    /// <summary>
    /// Created lazily by the first Surface call and then shared by every image styled here; it is
    /// hidden and never saved with a scene.
    /// </summary>
    static Sprite rounded;
    /// <summary>
    /// Maps each original font material to its flat clone, so every text using the same font shares
    /// one clone instead of allocating a new one per call.
    /// </summary>
    static readonly Dictionary<Material,Material> flatFonts=new Dictionary<Material,Material>();
    internal static void Surface(Image image,Color color)
    {
        // Builds a 24x24 white mask with an 8-pixel corner radius and a soft half-pixel edge.
        // Corner pixel (0,0): both distances are 8-0.5=7.5, the offset length is about 10.6, and
        // 8.5-10.6 clamps to alpha 0. A centre pixel has a zero offset, so 8.5 clamps to alpha 1.
        if(!rounded)
        {
            Texture2D t=new Texture2D(24,24,TextureFormat.RGBA32,false){hideFlags=HideFlags.HideAndDontSave,wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Bilinear}; Color32[] pixels=new Color32[576];
            for(int y=0;y<24;y++)for(int x=0;x<24;x++){Vector2 q=new Vector2(Mathf.Max(0,8f-Mathf.Min(x+.5f,24-x-.5f)),Mathf.Max(0,8f-Mathf.Min(y+.5f,24-y-.5f)));pixels[y*24+x]=new Color(1,1,1,Mathf.Clamp01(8.5f-q.magnitude));}
            // The 8-pixel border on every side lets Sliced mode stretch only the middle, so the
            // corners stay round at any size; Apply also frees the CPU copy of the pixels.
            t.SetPixels32(pixels); t.Apply(false,true); rounded=Sprite.Create(t,new Rect(0,0,24,24),new Vector2(.5f,.5f),100,0,SpriteMeshType.FullRect,new Vector4(8,8,8,8)); rounded.hideFlags=HideFlags.HideAndDontSave;
        }
        image.sprite=rounded;image.type=Image.Type.Sliced;image.color=color;
    }
    internal static void Back(Transform t,Color color)
    {
        Image image=t.gameObject.AddComponent<Image>(); Surface(image,color); image.raycastTarget=false;
    }
    internal static void Text(TMP_Text t,Color color,float size,bool bold=false)
    {
        // The clone has its outline width set to zero and underlay disabled; Text mutates only the
        // clone and leaves the font's own material alone.
        Material material=t.font.material,flat;
        if(!flatFonts.TryGetValue(material,out flat))
        {
            flat=new Material(material){hideFlags=HideFlags.HideAndDontSave}; flat.SetFloat(ShaderUtilities.ID_OutlineWidth,0); flat.DisableKeyword("UNDERLAY_ON"); flatFonts.Add(material,flat);
        }
        t.fontSharedMaterial=flat;t.color=color;t.fontSize=size;t.fontStyle=bold?FontStyles.Bold:FontStyles.Normal;
    }
    /// <summary>
    /// Anchors are fractions of the parent and offsets are pixels; with all offsets left at zero,
    /// the rect fills exactly the anchored fraction of its parent.
    /// </summary>
    internal static void Box(RectTransform r,float x0,float y0,float x1,float y1,float left=0,float bottom=0,float right=0,float top=0)
    {
        r.anchorMin=new Vector2(x0,y0);r.anchorMax=new Vector2(x1,y1);r.offsetMin=new Vector2(left,bottom);r.offsetMax=new Vector2(right,top);
    }
    /// <summary>
    /// Hides the label backdrop and lays the name, value and track out on one line, or on two lines
    /// when compact, with the track below. It returns null unless stock is true.
    /// </summary>
    internal static System.Action Slider(SliderOption row,TMP_Text name,bool compact,bool stock)
    {
        RectTransform slot=(RectTransform)row.Slider.transform,whole=(RectTransform)slot.parent;
        TextMeshProUGUI value=row.label;
        GameObject background=row.transform.Find("Label Background").gameObject;
        Image track=slot.Find("Background/Graphic").GetComponent<Image>(),thumb=row.Slider.handleRect.Find("Graphic").GetComponent<Image>();
        RectTransform handle=row.Slider.handleRect,travel=(RectTransform)handle.parent; LayoutElement layout=row.GetComponent<LayoutElement>();
        // Each closure captures the values as they stood before restyling; running them in order
        // puts back the anchors, handle height, fonts, images, row height and backdrop state.
        List<System.Action> undo=stock?new List<System.Action>():null;
        if(stock)
        {
            RectTransform[] rects={whole,slot,name.rectTransform,value.rectTransform,thumb.rectTransform,track.rectTransform};
            foreach(RectTransform item in rects)
            {
                Vector2 anchorMin=item.anchorMin,anchorMax=item.anchorMax,offsetMin=item.offsetMin,offsetMax=item.offsetMax; undo.Add(delegate{item.anchorMin=anchorMin;item.anchorMax=anchorMax;item.offsetMin=offsetMin;item.offsetMax=offsetMax;});
            }
            float nativeY=handle.anchoredPosition.y; undo.Add(delegate{handle.anchoredPosition=new Vector2(handle.anchoredPosition.x,nativeY);});
            TMP_Text[] texts={name,value};
            foreach(TMP_Text item in texts)
            {
                Material material=item.fontSharedMaterial;Color color=item.color;float size=item.fontSize;FontStyles style=item.fontStyle;TextAlignmentOptions align=item.alignment;bool auto=item.enableAutoSizing;
                undo.Add(delegate{item.fontSharedMaterial=material;item.color=color;item.fontSize=size;item.fontStyle=style;item.alignment=align;item.enableAutoSizing=auto;});
            }
            Image[] art={track,thumb};
            foreach(Image image in art)
            {
                Sprite sprite=image.sprite;Image.Type type=image.type;Color color=image.color;undo.Add(delegate{image.sprite=sprite;image.type=type;image.color=color;});
            }
            float oldHeight=layout.preferredHeight;bool active=background.activeSelf;
            undo.Add(delegate{layout.preferredHeight=oldHeight;background.SetActive(active);});
        }
        background.SetActive(false);layout.preferredHeight=compact?50:39;
        Text(name,Ink,compact?18:20);Text(value,Green,compact?18:20,true);name.enableAutoSizing=value.enableAutoSizing=false;name.alignment=TextAlignmentOptions.Left;value.alignment=TextAlignmentOptions.Right;
        Box(whole,0,0,1,1);Box(name.rectTransform,0,compact?.42f:0,compact?.68f:.52f,1);Box(value.rectTransform,compact?.68f:.84f,compact?.42f:0,1,1);
        float trackY=compact?.24f:.50f;Box(slot,compact?0:.54f,trackY,compact?1:.83f,trackY,1,-4,-1,4);
        Surface(track,Soft);Surface(thumb,Green);
        // Moves the handle vertically by the gap between its rect centre and its parent's rect
        // centre, measured in the parent's space, so the thumb sits on the new track line.
        Vector2 centered=handle.anchoredPosition;centered.y-=travel.InverseTransformPoint(handle.TransformPoint(handle.rect.center)).y-travel.rect.center.y;handle.anchoredPosition=centered;
        Box(track.rectTransform,0,0,1,1,travel.offsetMin.x,0,travel.offsetMax.x,0);Box(thumb.rectTransform,.5f,.5f,.5f,.5f,-7,-7,7,7);
        // The returned action replays every captured closure in the order it was recorded.
        if(!stock)return null;return delegate{foreach(System.Action item in undo)item();};
    }
    /// <summary>
    /// Restyles a dropdown row into the same card look. The label takes the left 70 percent and the
    /// dropdown the rest, with its arrow shrunk and moved toward the right edge.
    /// </summary>
    internal static void Toggle(DropdownOption row,TMP_Text name)
    {
        row.transform.Find("Label Background").gameObject.SetActive(false);Text(name,Ink,18);name.enableAutoSizing=false;name.alignment=TextAlignmentOptions.Left;
        Box(name.rectTransform,0,0,.7f,1);RectTransform toggle=(RectTransform)row.Selectable.transform;
        Box((RectTransform)toggle.parent,.71f,0,1,1);Box(toggle,0,0,1,1,0,3,-2,-3);Surface(toggle.GetComponent<Image>(),Soft);
        Text(row.captionText,Green,17,true);row.captionText.enableAutoSizing=false;Box((RectTransform)row.captionText.transform.parent,0,0,1,1,4,0,-18,0);
        RectTransform arrow=(RectTransform)toggle.Find("Arrow");arrow.localScale=Vector3.one*.45f;arrow.anchoredPosition=new Vector2(-10,0);
        row.GetComponent<LayoutElement>().preferredHeight=38;
    }
}
