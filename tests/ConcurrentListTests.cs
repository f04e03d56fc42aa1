/*
 * Unit tests that pin down how ConcurrentList<T> behaves: list-style calls, compound calls that
 * are atomic, enumeration over a copy, the non-generic IList and ICollection members, rejection of
 * bad arguments, and use from many threads at once. Each test builds its own list, so no state is
 * shared between tests. Most tests trace small literal lists through a chain of calls and then
 * compare the whole result in order. That way a wrong index or a wrong count shows up as a plain
 * sequence mismatch.
 */
using System.Collections;
using System.Collections.Concurrent;
using Lib.Framework.Conllection;

namespace Lib.Framework.Conllection.Tests;

public class ConcurrentListTests
{
    [Fact]
    public void MakeAndFill()
    {
        Assert.Empty(new ConcurrentList<int>());
        Assert.Equal(16, new ConcurrentList<int>(16).Capacity);
        var list = new ConcurrentList<int>(new[] { 1, 2 });
        list.Add(3);
        list.AddRange(new[] { 4, 5 });
        // Adding the list to itself has to copy the five items once: [1..5] becomes [1..5,1..5].
        // After Insert and InsertRange it is [0,7,8,1,...], and the indexer then turns the 8 into
        // 9, which gives 13 items.
        list.AddRange(list);
        list.Insert(0, 0);
        list.InsertRange(1, new[] { 7, 8 });
        list[2] = 9;
        Assert.Equal(13, list.Count);
        Assert.Equal(new[] { 0, 7, 9, 1, 2, 3, 4, 5, 1, 2, 3, 4, 5 }, list);
    }

    [Fact]
    public void RemoveItems()
    {
        var list = new ConcurrentList<int>(Enumerable.Range(0, 10));
        Assert.True(list.Remove(3));
        Assert.False(list.Remove(42));
        // After Remove(3), the even values above zero are 2, 4, 6 and 8, which is four removals
        // and leaves [0,1,5,7,9]. RemoveAt(0) and RemoveRange(1,2) then drop 0, 5 and 7.
        Assert.Equal(4, list.RemoveAll(x => x % 2 == 0 && x > 0));
        list.RemoveAt(0);
        list.RemoveRange(1, 2);
        Assert.Equal(new[] { 1, 9 }, list);
        list.Clear();
        Assert.Empty(list);
    }

    [Fact]
    public void FindItems()
    {
        var list = new ConcurrentList<int>(new[] { 5, 1, 5, 2, 5 });
        Assert.Equal(1, list[1]);
        Assert.True(list.Contains(2));
        Assert.Equal(0, list.IndexOf(5));
        Assert.Equal(2, list.IndexOf(5, 1));
        // The (start, count) overloads search only the given window. IndexOf(5,3,1) checks just
        // index 3, which holds 2, so it returns -1.
        Assert.Equal(-1, list.IndexOf(5, 3, 1));
        Assert.Equal(4, list.LastIndexOf(5));
        // The backward searches start at the given index and walk down. From index 3, the first 5
        // found is at index 2.
        Assert.Equal(2, list.LastIndexOf(5, 3));
        Assert.Equal(-1, list.LastIndexOf(1, 3, 2));
        Assert.Equal(5, list.Find(x => x > 1));
        Assert.Equal(2, list.FindLast(x => x < 5));
        // When no item matches, Find returns default(int), which is 0, not an error.
        Assert.Equal(0, list.Find(x => x > 9));
        Assert.Equal(3, list.FindIndex(x => x == 2));
        Assert.Equal(2, list.FindIndex(1, x => x == 5));
        Assert.Equal(-1, list.FindIndex(1, 1, x => x == 5));
        Assert.Equal(3, list.FindLastIndex(x => x < 5));
        // Searching back from index 2 skips the 5 there and finds the 1 at index 1.
        Assert.Equal(1, list.FindLastIndex(2, x => x < 5));
        Assert.Equal(-1, list.FindLastIndex(3, 2, x => x == 1));
        Assert.Equal(new[] { 1, 2 }, list.FindAll(x => x < 5));
        Assert.True(list.Exists(x => x == 1));
        Assert.False(list.TrueForAll(x => x > 1));
        Assert.True(list.TrueForAll(x => x > 0));
    }

    [Fact]
    public void SortAndSearch()
    {
        var list = new ConcurrentList<int>(new[] { 3, 1, 2 });
        list.Sort();
        Assert.Equal(new[] { 1, 2, 3 }, list);
        list.Sort((a, b) => b.CompareTo(a));
        Assert.Equal(new[] { 3, 2, 1 }, list);
        list.Sort(Comparer<int>.Default);
        list.Reverse();
        // A null comparer falls back to the default one. Only indices 0 and 1 are sorted, so
        // [3,2,1] becomes [2,3,1].
        list.Sort(0, 2, null);
        Assert.Equal(new[] { 2, 3, 1 }, list);
        list.Reverse(1, 2);
        list.Sort();
        Assert.Equal(1, list.BinarySearch(2));
        // A miss returns the bitwise complement of the insertion point. 7 would go after all three
        // items, so the result is ~3.
        Assert.Equal(~3, list.BinarySearch(7, Comparer<int>.Default));
        // The search covers only indices 1 and 2, which hold [2,3]. A 0 would be inserted at index
        // 1, so the result is ~1.
        Assert.Equal(~1, list.BinarySearch(1, 2, 0, null));
    }

    [Fact]
    public void CopyOutAndConvert()
    {
        var list = new ConcurrentList<int>(new[] { 1, 2, 3 });
        var whole = new int[3];
        list.CopyTo(whole);
        var shifted = new int[4];
        list.CopyTo(shifted, 1);
        var part = new int[2];
        list.CopyTo(1, part, 0, 2);
        Assert.Equal(new[] { 1, 2, 3 }, whole);
        Assert.Equal(new[] { 0, 1, 2, 3 }, shifted);
        Assert.Equal(new[] { 2, 3 }, part);
        Assert.Equal(new[] { 1, 2, 3 }, list.ToArray());
        var copy = list.ToList();
        var snapshot = list.Snapshot();
        var range = list.GetRange(1, 1);
        var readOnly = list.AsReadOnly();
        // Every copy taken above, the AsReadOnly result included, is expected to keep [1,2,3]
        // after this Add. None of them may be a live view.
        list.Add(4);
        Assert.Equal(new[] { 1, 2, 3 }, copy);
        Assert.Equal(new[] { 1, 2, 3 }, snapshot);
        Assert.Equal(new[] { 1, 2, 3 }, readOnly);
        Assert.Equal(new[] { 2 }, range);
        Assert.Equal(new[] { "1", "2", "3", "4" }, list.ConvertAll(x => x.ToString()));
    }

    [Fact]
    public void ManageCapacity()
    {
        var list = new ConcurrentList<int>(new[] { 1, 2 });
        Assert.True(list.EnsureCapacity(50) >= 50);
        list.TrimExcess();
        // TrimExcess brings the capacity down to the count, which is 2. Setting the capacity below
        // the count must throw.
        Assert.Equal(2, list.Capacity);
        list.Capacity = 10;
        Assert.Equal(10, list.Capacity);
        Assert.Throws<ArgumentOutOfRangeException>(() => list.Capacity = 1);
    }

    [Fact]
    public void AtomicCompoundCalls()
    {
        var list = new ConcurrentList<string>(new[] { "a", "b" });
        list.ReplaceAll(new[] { "x", "y", "x" });
        Assert.Equal(new[] { "x", "y", "x" }, list);
        // TryRemove removes only the first "x", which leaves [y,x].
        Assert.True(list.TryRemove("x"));
        Assert.False(list.TryRemove("z"));
        Assert.False(list.AddIfNotContains("y"));
        Assert.True(list.AddIfNotContains("z"));
        // The list is [y,x,z] at this point, so the head taken is "y".
        Assert.True(list.TryTakeFirst(out var first));
        Assert.Equal("y", first);
        Assert.Equal(new[] { "x", "z" }, list);
        list.Clear();
        Assert.False(list.TryTakeFirst(out var none));
        // On an empty list, the out value is default, which is null for string.
        Assert.Null(none);
    }

    [Fact]
    public void RunCallerCodeUnderTheLock()
    {
        var list = new ConcurrentList<int>(new[] { 1 });
        // The delegate calls the outer list on the same thread while the lock is held. That only
        // finishes if the lock is reentrant: the call adds 2 through l and then 3 through list.
        list.ConcurrentAction(l => { l.Add(l.Count + 1); list.Add(list.Count + 1); });
        Assert.Equal(new[] { 1, 2, 3 }, list);
        Assert.Equal(6, list.ConcurrentFunc(l => l.Sum()));

        var syncRoot = ((ICollection)list).SyncRoot;
        var adder = new Thread(() => list.Add(4));
        // Holding SyncRoot from outside must block the worker's Add. This shows that SyncRoot is
        // the same lock the list uses internally.
        Monitor.Enter(syncRoot);
        try
        {
            adder.Start();
            Assert.False(adder.Join(200));
            // Count is read here by the thread that holds the lock, so it runs through while the
            // Add is still blocked.
            Assert.Equal(3, list.Count);
        }
        finally
        {
            Monitor.Exit(syncRoot);
        }
        Assert.True(adder.Join(5000));
        Assert.Equal(4, list.Count);
    }

    [Fact]
    public void WalkWhileChanging()
    {
        var list = new ConcurrentList<int>(new[] { 1, 2, 3 });
        var seen = new List<int>();
        // Enumeration walks a copy. The items added inside the loop are not visited, but they do
        // land in the list, which becomes [1,2,3,10,20,30].
        foreach (var item in list)
        {
            seen.Add(item);
            list.Add(item * 10);
        }
        // The non-generic enumerator is a copy as well, so removing each item during the walk
        // empties the list without faulting.
        foreach (object item in (IEnumerable)list)
        {
            list.Remove((int)item);
        }
        Assert.Equal(new[] { 1, 2, 3 }, seen);
        Assert.Empty(list);

        list.AddRange(new[] { 1, 2, 3 });
        seen.Clear();
        // ForEach visits the three original items even as each one is removed and item+3 is
        // appended.
        list.ForEach(item => { seen.Add(item); list.Remove(item); list.Add(item + 3); });
        Assert.Equal(new[] { 1, 2, 3 }, seen);
        Assert.Equal(new[] { 4, 5, 6 }, list);
    }

    [Fact]
    public void UseThroughNonGenericIList()
    {
        IList ints = new ConcurrentList<int>(new[] { 0, 1 });
        // Add returns the index of the new item.
        Assert.Equal(2, ints.Add(2));
        ints.Insert(0, 5);
        ints[1] = 7;
        Assert.Equal(7, ints[1]);
        Assert.False(ints.Contains(null));
        // A boxed long is not an int, so Contains and IndexOf report a miss, and Remove does
        // nothing, instead of throwing.
        Assert.False(ints.Contains(5L));
        Assert.True(ints.Contains(5));
        Assert.Equal(-1, ints.IndexOf(null));
        Assert.Equal(-1, ints.IndexOf(1L));
        Assert.Equal(2, ints.IndexOf(1));
        ints.Remove(null);
        ints.Remove(5L);
        ints.Remove(5);
        Assert.Equal(new object[] { 7, 1, 2 }, ints.Cast<object>());

        IList strings = new ConcurrentList<string?>(new[] { "a" });
        // For a nullable element type, null is a valid item.
        Assert.Equal(1, strings.Add(null));
        strings.Insert(0, null);
        strings[2] = "b";
        Assert.True(strings.Contains(null));
        Assert.False(strings.Contains(1));
        Assert.Equal(0, strings.IndexOf(null));
        Assert.Equal(-1, strings.IndexOf(1));
        strings.Remove(1);
        // Only the first null is removed, which is the one inserted at index 0.
        strings.Remove(null);
        Assert.Equal(new object?[] { "a", "b" }, strings.Cast<object?>());

        var typed = new string?[3];
        strings.CopyTo(typed, 1);
        Assert.Equal(new[] { null, "a", "b" }, typed);
        var objects = new object[10];
        ints.CopyTo(objects, 7);
        Assert.Equal(new object[] { 7, 1, 2 }, objects.Skip(7));
    }

    [Fact]
    public void ShareBetweenThreads()
    {
        const int threads = 4, perThread = 500;
        var list = new ConcurrentList<int>(Enumerable.Range(0, threads * perThread));
        var taken = new ConcurrentBag<int>();
        // All 3 × threads workers wait at the barrier, so adding, adding if absent and taking
        // really overlap.
        var start = new Barrier(threads * 3);
        var workers = Enumerable.Range(0, threads).SelectMany(t => new[]
        {
            new Thread(() => { start.SignalAndWait(); for (int i = 0; i < perThread; i++) list.Add(100_000 + t * perThread + i); }),
            new Thread(() => { start.SignalAndWait(); for (int i = 0; i < perThread; i++) list.AddIfNotContains(-1 - i); }),
            new Thread(() => { start.SignalAndWait(); for (int i = 0; i < perThread; i++) { Assert.True(list.TryTakeFirst(out var x)); taken.Add(x); } }),
        }).ToList();
        workers.ForEach(w => w.Start());
        workers.ForEach(w => w.Join());

        var expected = Enumerable.Range(0, threads * perThread)
            .Concat(Enumerable.Range(100_000, threads * perThread))
            .Concat(Enumerable.Range(-perThread, perThread));
        // Taken items plus remaining items must equal, as a multiset, the initial range plus every
        // add. Any item lost or duplicated breaks this.
        Assert.Equal(expected.Order(), taken.Concat(list).Order());
    }

    [Fact]
    public void NullArgumentsAreRefused()
    {
        var list = new ConcurrentList<int>(new[] { 1 });
        Assert.Throws<ArgumentNullException>(() => list.AddRange(null!));
        Assert.Throws<ArgumentNullException>(() => list.InsertRange(0, null!));
        Assert.Throws<ArgumentNullException>(() => list.ReplaceAll(null!));
        Assert.Throws<ArgumentNullException>(() => list.RemoveAll(null!));
        Assert.Throws<ArgumentNullException>(() => list.ForEach(null!));
        Assert.Throws<ArgumentNullException>(() => list.Find(null!));
        Assert.Throws<ArgumentNullException>(() => list.FindLast(null!));
        Assert.Throws<ArgumentNullException>(() => list.FindIndex(null!));
        Assert.Throws<ArgumentNullException>(() => list.FindIndex(0, null!));
        Assert.Throws<ArgumentNullException>(() => list.FindIndex(0, 1, null!));
        Assert.Throws<ArgumentNullException>(() => list.FindLastIndex(null!));
        Assert.Throws<ArgumentNullException>(() => list.FindLastIndex(0, null!));
        Assert.Throws<ArgumentNullException>(() => list.FindLastIndex(0, 1, null!));
        Assert.Throws<ArgumentNullException>(() => list.FindAll(null!));
        Assert.Throws<ArgumentNullException>(() => list.Exists(null!));
        Assert.Throws<ArgumentNullException>(() => list.TrueForAll(null!));
        Assert.Throws<ArgumentNullException>(() => list.ConvertAll<string>(null!));
        Assert.Throws<ArgumentNullException>(() => list.ConcurrentAction(null!));
        Assert.Throws<ArgumentNullException>(() => list.ConcurrentFunc<int>(null!));
        // None of the refused calls may leave a partial change behind.
        Assert.Equal(new[] { 1 }, list);
    }

    [Fact]
    public void NonGenericSetterAndAddRefuseWrongValues()
    {
        var list = new ConcurrentList<int>(new[] { 1 });
        IList ints = list;
        Assert.Throws<ArgumentException>(() => ints.Add(null));
        Assert.Throws<ArgumentException>(() => ints.Add(2L));
        Assert.Throws<ArgumentException>(() => ints[0] = null);
        Assert.Throws<ArgumentException>(() => ints[0] = 2L);
        // A rejected null or long must leave the list unchanged.
        Assert.Equal(new[] { 1 }, list);
    }

    [Fact]
    public void NonGenericCopyToRefusesBadTargets()
    {
        ICollection list = new ConcurrentList<int>(new[] { 1, 2 });
        Assert.Throws<ArgumentNullException>(() => list.CopyTo(null!, 0));
        Assert.Throws<ArgumentException>(() => list.CopyTo(new object[2, 2], 0));
        // An array whose lower bound is 1 instead of 0 is refused, like a multidimensional one.
        Assert.Throws<ArgumentException>(() => list.CopyTo(Array.CreateInstance(typeof(object), new[] { 2 }, new[] { 1 }), 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => list.CopyTo(new object[2], -1));
        // Two items starting at index 1 of a length-2 array do not fit, whether the array is
        // object[] or int[].
        Assert.Throws<ArgumentException>(() => list.CopyTo(new object[2], 1));
        Assert.Throws<ArgumentException>(() => list.CopyTo(new int[2], 1));
        // A string[] cannot hold boxed ints, so the element type mismatch surfaces as
        // InvalidCastException.
        Assert.Throws<InvalidCastException>(() => list.CopyTo(new string[2], 0));
    }
}
