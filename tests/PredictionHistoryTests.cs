/*
 * Checks that PredictionHistory finds a saved input when the queried time falls inside its window,
 * keeps only the newest 32 entries, and hides every entry after Clear.
 */
using Xunit;

public class PredictionHistoryTests
{
    [Fact]
    public void FindsTheNearestSavedInputInsideItsWindow()
    {
        var history = new PredictionHistory<int>();
        history.Save(1.00, 0.02, 10);
        history.Save(1.02, 0.02, 20);

        // 1.019 is 0.001 from the entry at 1.02 but 0.019 from the one at 1.00, so 20 is returned;
        // 1.5 falls in no window.
        Assert.True(history.Find(1.019, out var input));
        Assert.Equal(20, input);
        Assert.False(history.Find(1.5, out _));
    }

    [Fact]
    public void ClearHidesEntriesAndTheRingKeepsOnlyTheLast32()
    {
        var history = new PredictionHistory<int>();
        for (int i = 0; i < 40; i++)
            history.Save(i, 0.02, i);
        // 40 saves into 32 slots keep times 8 to 39, so time 5 has been overwritten.
        Assert.False(history.Find(5, out _));
        Assert.True(history.Find(39, out var last));
        Assert.Equal(39, last);

        history.Clear();
        Assert.False(history.Find(39, out _));
    }
}
