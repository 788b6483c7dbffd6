/// <summary>
/// A ring of the 32 most recent inputs, each stamped with a time and a tolerance window. Find
/// returns the input whose time is nearest the query and within that frame's window.
/// </summary>
internal class PredictionHistory<T>
{
    private readonly Frame[] frames = new Frame[32];
    private int head;
    private int count;

    internal void Clear() => count = 0;

    internal void Save(double time, double step, T input)
    {
        // The window is 0.55 of the step, so a step of 0.02 matches within 0.011. Neighbouring
        // windows overlap slightly, and the nearer frame wins.
        frames[head] = new Frame { Time = time, Window = step * 0.55, Input = input };
        head = (head + 1) % frames.Length;
        count = System.Math.Min(count + 1, frames.Length);
    }

    internal bool Find(double time, out T input)
    {
        input = default(T);
        var delta = double.MaxValue;
        for (int i = 1; i <= count; i++)
        {
            // Walks from the newest frame to the oldest. Because the comparison is strict, ties
            // keep the newer frame.
            var frame = frames[(head + frames.Length - i) % frames.Length];
            var difference = System.Math.Abs(time - frame.Time);
            if (difference <= frame.Window && difference < delta)
            {
                delta = difference;
                input = frame.Input;
            }
        }
        return delta < double.MaxValue;
    }

    private struct Frame
    {
        internal double Time;
        internal double Window;
        internal T Input;
    }
}
