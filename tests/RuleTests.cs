/*
 * Checks the two rule types without a Host or engine: ReceiptLedger's counts for reports from two
 * sources, and DisplayQueue's row limit, merging and timing.
 */
using System;
using System.Linq;
using PickupNotificationAdjustment;
using Xunit;

public sealed class RuleTests
{
    [Fact]
    public void LedgerCancelsOnlyTheOtherSourceWithinTwoSeconds()
    {
        ReceiptLedger ledger = new ReceiptLedger();
        Assert.Equal(3, ledger.Add(1, 3, false, 0));
        // The 5 from the other source counts only the 2 beyond the first 3, so 2 more from the
        // first source add 0; a repeat from the same source, or a report 2.5 seconds later, counts
        // in full.
        Assert.Equal(2, ledger.Add(1, 5, true, 0.5));
        Assert.Equal(0, ledger.Add(1, 2, false, 1));
        Assert.Equal(4, ledger.Add(2, 4, true, 1));
        Assert.Equal(4, ledger.Add(2, 4, true, 1));
        Assert.Equal(4, ledger.Add(2, 4, false, 3.5));
    }

    [Fact]
    public void QueueShowsOneRowAtLimitZeroKeepsMergedPlaceAndGivesNoTimeBack()
    {
        DisplayQueue<int[]> queue = new DisplayQueue<int[]>();
        Func<int[], int[], bool> same = (a, b) => a[0] == b[0];
        Action<int[], int[]> merge = (a, b) => a[1] += b[1];
        queue.AddOrMerge(new[] { 1, 1 }, same, merge, 1);
        queue.AddOrMerge(new[] { 2, 1 }, same, merge, 1);
        queue.AddOrMerge(new[] { 3, 1 }, same, merge, 1);
        queue.Advance(0, 0, 1);
        queue.AddOrMerge(new[] { 2, 4 }, same, merge, 1);
        queue.Advance(-10, 0, 1);
        queue.Advance(1, 0, 1);
        Assert.Equal(new[] { 2, 5 }, queue.Active.Single().Value);
    }
}
