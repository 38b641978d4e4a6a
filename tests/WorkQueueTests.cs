/*
 * Tests WorkQueue's entry limit and its batched dequeue, observed through the OnDeQueue event.
 * Also tests the one-based paging of Global.TakeConnStr over the shared connection string list.
 */
using System.Collections.Generic;
using System.Linq;
using eShopBigDataHelper;
using Xunit;

namespace Backend.Tests
{
    public class WorkQueueTests
    {
        [Fact]
        public void QueueRefusesMoreOverThirtyAndDequeuesAtMostN()
        {
            // WorkQueue<int> is its own singleton, apart from the service's WorkQueue<string>.
            var queue = WorkQueue<int>.GetInstance(4);
            var taken = new List<List<int>>();
            // Each dequeue that takes items raises OnDeQueue with that batch in args.item.
            queue.OnDeQueue += (sender, args) => taken.Add(args.item);

            queue.EnterQueue(Enumerable.Range(0, 31).ToList());
            // The first list was taken whole although it has 31 items. With more than thirty
            // queued, 99 is refused and never appears in a later batch.
            queue.EnterQueue(new List<int> { 99 });
            queue.DeQueue(3);
            Assert.Equal(new[] { 0, 1, 2 }, taken[0]);
            queue.DeQueue(100);
            // Asking for 100 takes only the 28 left, 3 through 30, which empties the queue.
            Assert.Equal(Enumerable.Range(3, 28), taken[1]);
            Assert.True(queue.isEmpty());
            queue.DeQueue(3);
            // Dequeuing from the empty queue raises no event, so only two batches were seen.
            Assert.Equal(2, taken.Count);
        }

        [Fact]
        public void TakeConnStrGivesOneBasedPages()
        {
            var saved = Global.connStr;
            // Replaces the shared list with seven entries and puts the saved one back at the end.
            Global.connStr = new List<string> { "a", "b", "c", "d", "e", "f", "g" };
            Assert.Equal(new[] { "a", "b", "c" }, Global.TakeConnStr(1, 3));
            // Page 0 gives the same as page 1.
            Assert.Equal(new[] { "a", "b", "c" }, Global.TakeConnStr(0, 3));
            // Page 3 of size 3 skips 6 entries, leaving only "g".
            Assert.Equal(new[] { "g" }, Global.TakeConnStr(3, 3));
            // Page 4 starts past the end and gives an empty result.
            Assert.Empty(Global.TakeConnStr(4, 3));
            Global.connStr = saved;
        }
    }
}
