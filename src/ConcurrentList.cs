/*
 * Wraps a List<T> so that threads reading and writing it all go through one private monitor lock,
 * and exposes the generic list, read-only list and non-generic IList contracts. Most members take
 * the lock, hand the call to the inner list and release the lock, so a single call is atomic but a
 * sequence of separate calls is not. Compound members such as ReplaceAll, TryTakeFirst and
 * AddIfNotContains do their check and their change under one lock. ConcurrentAction and
 * ConcurrentFunc let callers run their own multi-step logic under that same lock. Enumeration,
 * ForEach, AsReadOnly and ToList work on a copied snapshot, and the non-generic IList members
 * convert object values through CastItem before forwarding to the generic members.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;

namespace Lib.Framework.Conllection;

/// <summary>
/// 线程安全的List
/// </summary>
public sealed class ConcurrentList<T> : IList<T>, IReadOnlyList<T>, IList
{
    /// <summary>
    /// The backing list. Every read and write of it in this class happens inside lock (_obj), and
    /// no member returns this instance itself, only copies or values taken from it.
    /// </summary>
    private readonly List<T> _items;
    /// <summary>
    /// The single lock object shared by all members. It is also handed out as ICollection.SyncRoot,
    /// so external code that locks on SyncRoot excludes every member of this class while it holds
    /// the lock.
    /// </summary>
    private readonly object _obj = new object();

    #region 构造函数

    /// <summary>
    /// 初始化一个新的空 <see cref="ConcurrentList{T}"/>。
    /// </summary>
    public ConcurrentList() => _items = new List<T>();

    /// <summary>
    /// 初始化一个新的、可存储最少 <paramref name="capacity"/> 项的空 <see cref="ConcurrentList{T}"/>。
    /// </summary>
    public ConcurrentList(int capacity) => _items = new List<T>(capacity);

    /// <summary>
    /// 初始化一个新的 <see cref="ConcurrentList{T}"/>，包含从指定集合复制而来的元素。
    /// </summary>
    public ConcurrentList(IEnumerable<T> collection) => _items = new List<T>(collection);

    #endregion 构造函数

    #region 公共属性

    /// <summary>
    /// 获取列表中实际包含的元素数。
    /// </summary>
    public int Count
    {
        // The count is read under the lock, but another thread can change the list as soon as the
        // lock is released. Code such as "if (Count > 0) list[0]" is therefore not atomic;
        // TryTakeFirst or ConcurrentFunc keep the check and the access together.
        get { lock (_obj) { return _items.Count; } }
    }

    /// <summary>
    /// 获取或设置指定索引处的元素。
    /// </summary>
    public T this[int index]
    {
        // Index checks are left to List<T>, which throws ArgumentOutOfRangeException for an index
        // below 0 or at least Count.
        get { lock (_obj) { return _items[index]; } }
        set { lock (_obj) { _items[index] = value; } }
    }

    /// <summary>
    /// 获取或设置该列表在不调整大小的情况下可以包含的总元素数。
    /// </summary>
    public int Capacity
    {
        get { lock (_obj) { return _items.Capacity; } }
        // List<T> rejects a capacity smaller than the current Count, so the setter can throw
        // inside the lock; lock releases the monitor when it does.
        set { lock (_obj) { _items.Capacity = value; } }
    }

    #endregion 公共属性

    #region 集合写入方法

    /// <summary>
    /// 将对象添加到列表的结尾处。
    /// </summary>
    public void Add(T item)
    {
        lock (_obj)
        {
            // Appends under the lock, so concurrent Add calls never lose an element. Their
            // relative order depends on which thread gets the lock first.
            _items.Add(item);
        }
    }

    /// <summary>
    /// 将指定集合的元素添加到列表的末尾并自动扩展容量。
    /// </summary>
    public void AddRange(IEnumerable<T> collection)
    {
        if (collection == null) throw new ArgumentNullException(nameof(collection));
        // The input is copied before the lock is taken. The caller's sequence is therefore
        // enumerated without blocking other threads, and if that enumeration throws, the list is
        // left unchanged.
        var copy = new List<T>(collection);
        // The whole copy is appended in one locked step, so other threads see either none or all
        // of the new elements, in one contiguous block.
        lock (_obj) { _items.AddRange(copy); }
    }

    /// <summary>
    /// 将项插入到指定索引处。
    /// </summary>
    public void Insert(int index, T item)
    {
        lock (_obj)
        {
            _items.Insert(index, item);
        }
    }

    /// <summary>
    /// 将集合的元素插入到指定位置。
    /// </summary>
    public void InsertRange(int index, IEnumerable<T> collection)
    {
        if (collection == null) throw new ArgumentNullException(nameof(collection));
        var copy = new List<T>(collection);
        // Same copy-then-lock pattern as AddRange. The index is validated by List<T> against the
        // count at the moment the lock is held, which can differ from a count the caller read
        // earlier.
        lock (_obj) { _items.InsertRange(index, copy); }
    }

    /// <summary>
    /// 从列表中移除特定对象的第一个匹配项。
    /// </summary>
    public bool Remove(T item)
    {
        lock (_obj)
        {
            return _items.Remove(item);
        }
    }

    /// <summary>
    /// 移除与指定谓词定义的条件匹配的所有元素。
    /// </summary>
    public int RemoveAll(Predicate<T> match)
    {
        if (match == null) throw new ArgumentNullException(nameof(match));
        // The predicate runs while the lock is held, so other threads block until every element
        // has been tested.
        lock (_obj) { return _items.RemoveAll(match); }
    }

    /// <summary>
    /// 移除指定索引处的元素。
    /// </summary>
    public void RemoveAt(int index)
    {
        lock (_obj)
        {
            _items.RemoveAt(index);
        }
    }

    /// <summary>
    /// 从指定索引开始移除 <paramref name="count"/> 个元素。
    /// </summary>
    public void RemoveRange(int index, int count)
    {
        lock (_obj)
        {
            // Both index and count are checked by List<T>. For example, index 2 and count 3 on a
            // 4-element list throws because 2 + 3 > 4.
            _items.RemoveRange(index, count);
        }
    }

    /// <summary>
    /// 从列表中移除所有元素。
    /// </summary>
    public void Clear()
    {
        lock (_obj)
        {
            _items.Clear();
        }
    }

    #endregion 集合写入方法

    #region 集合读取方法

    /// <summary>
    /// 确定某元素是否在 List&lt;T&gt; 中。
    /// </summary>
    public bool Contains(T item)
    {
        lock (_obj)
        {
            // Equality uses EqualityComparer<T>.Default, the same rule that IndexOf and Remove
            // use.
            return _items.Contains(item);
        }
    }

    /// <summary>
    /// 搜索指定对象，并返回整个列表中第一个匹配项的从零开始的索引。
    /// </summary>
    public int IndexOf(T item)
    {
        lock (_obj)
        {
            return _items.IndexOf(item);
        }
    }

    /// <summary>
    /// 从指定索引开始搜索，返回第一个匹配项的从零开始的索引。
    /// </summary>
    public int IndexOf(T item, int index)
    {
        lock (_obj)
        {
            // Searches forward from index to the end of the list.
            return _items.IndexOf(item, index);
        }
    }

    /// <summary>
    /// 从指定索引开始，搜索指定数量的元素的范围，返回第一个匹配项的从零开始的索引。
    /// </summary>
    public int IndexOf(T item, int index, int count)
    {
        lock (_obj)
        {
            // Searches only the count elements starting at index. For example, index 1 and count 2
            // on a 5-element list looks at positions 1 and 2.
            return _items.IndexOf(item, index, count);
        }
    }

    /// <summary>
    /// 搜索指定对象并返回整个 List&lt;T&gt; 中最后一个匹配项的从零开始的索引。
    /// </summary>
    public int LastIndexOf(T item)
    {
        lock (_obj)
        {
            return _items.LastIndexOf(item);
        }
    }

    /// <summary>
    /// 从指定索引处开始往回搜索，并返回整个 List&lt;T&gt; 中最后一个匹配项的从零开始的索引。
    /// </summary>
    public int LastIndexOf(T item, int index)
    {
        lock (_obj)
        {
            // Searches backward from index down to position 0.
            return _items.LastIndexOf(item, index);
        }
    }

    /// <summary>
    /// 从指定索引处开始往回搜索指定数量的元素的范围，并返回该范围内最后一个匹配项的从零开始的索引。
    /// </summary>
    public int LastIndexOf(T item, int index, int count)
    {
        lock (_obj)
        {
            // Searches backward over count elements ending at index. For example, index 4 and
            // count 2 examines positions 4 and 3.
            return _items.LastIndexOf(item, index, count);
        }
    }

    /// <summary>
    /// 将整个列表复制到兼容的一维数组中。
    /// </summary>
    public void CopyTo(T[] array)
    {
        lock (_obj)
        {
            _items.CopyTo(array);
        }
    }

    /// <summary>
    /// 将整个列表复制到兼容的一维数组中，从目标数组的指定索引位置开始。
    /// </summary>
    public void CopyTo(T[] array, int arrayIndex)
    {
        lock (_obj)
        {
            // The destination must have room for the full current count starting at arrayIndex, or
            // List<T> throws. The count is fixed for the duration of the lock.
            _items.CopyTo(array, arrayIndex);
        }
    }

    /// <summary>
    /// 将从指定的源索引开始计数为指定元素计数的元素范围复制到兼容的一维数组，从目标数组的指定索引开始。
    /// </summary>
    public void CopyTo(int index, T[] array, int arrayIndex, int count)
    {
        lock (_obj)
        {
            _items.CopyTo(index, array, arrayIndex, count);
        }
    }

    /// <summary>
    /// 对每个元素执行指定操作（基于当前元素的快照）。
    /// </summary>
    public void ForEach(Action<T> action)
    {
        if (action == null) throw new ArgumentNullException(nameof(action));
        // The action runs on a copy and outside the lock. It may therefore add to or remove from
        // this list without an exception or deadlock, but it does not see those changes during the
        // loop.
        Snapshot().ForEach(action);
    }

    /// <summary>
    /// 搜索与指定谓词所定义的条件相匹配的元素，并返回整个列表中的第一个匹配项。
    /// </summary>
    public T? Find(Predicate<T> match)
    {
        if (match == null) throw new ArgumentNullException(nameof(match));
        // Returns default(T) when nothing matches, so for value types a match equal to default
        // cannot be told apart from no match. FindIndex avoids that ambiguity.
        lock (_obj) { return _items.Find(match); }
    }

    /// <summary>
    /// 搜索与指定谓词所定义的条件匹配的元素，并返回 List&lt;T&gt; 中最后一个匹配元素。
    /// </summary>
    public T? FindLast(Predicate<T> match)
    {
        if (match == null) throw new ArgumentNullException(nameof(match));
        lock (_obj) { return _items.FindLast(match); }
    }

    /// <summary>
    /// 搜索与指定谓词所定义的条件相匹配的元素，并返回整个列表中第一个匹配项的从零开始的索引。
    /// </summary>
    public int FindIndex(Predicate<T> match)
    {
        if (match == null) throw new ArgumentNullException(nameof(match));
        lock (_obj) { return _items.FindIndex(match); }
    }

    /// <summary>
    /// 搜索与指定谓词所定义的条件相匹配的元素，并返回从指定索引到最后一个元素的范围内第一个匹配项从零开始的索引。
    /// </summary>
    public int FindIndex(int startIndex, Predicate<T> match)
    {
        if (match == null) throw new ArgumentNullException(nameof(match));
        lock (_obj) { return _items.FindIndex(startIndex, match); }
    }

    /// <summary>
    /// 搜索与指定谓词所定义的条件相匹配的元素，并返回从指定索引开始且包含指定元素数的范围内所有元素的第一个匹配项的从零开始的索引。
    /// </summary>
    public int FindIndex(int startIndex, int count, Predicate<T> match)
    {
        if (match == null) throw new ArgumentNullException(nameof(match));
        lock (_obj) { return _items.FindIndex(startIndex, count, match); }
    }

    /// <summary>
    /// 搜索与指定谓词所定义的条件相匹配的元素，并返回整个列表中最后一个匹配项的从零开始的索引。
    /// </summary>
    public int FindLastIndex(Predicate<T> match)
    {
        if (match == null) throw new ArgumentNullException(nameof(match));
        lock (_obj) { return _items.FindLastIndex(match); }
    }

    /// <summary>
    /// 搜索与指定谓词所定义的条件相匹配的元素，并返回从第一个元素到指定索引的范围内最后一个匹配项的从零开始的索引。
    /// </summary>
    public int FindLastIndex(int startIndex, Predicate<T> match)
    {
        if (match == null) throw new ArgumentNullException(nameof(match));
        lock (_obj) { return _items.FindLastIndex(startIndex, match); }
    }

    /// <summary>
    /// 搜索与指定谓词所定义的条件相匹配的元素，并返回从指定索引开始且包含指定元素数的范围内所有元素的最后一个匹配项的从零开始的索引。
    /// </summary>
    public int FindLastIndex(int startIndex, int count, Predicate<T> match)
    {
        if (match == null) throw new ArgumentNullException(nameof(match));
        lock (_obj) { return _items.FindLastIndex(startIndex, count, match); }
    }

    /// <summary>
    /// 检索与指定谓词定义的条件匹配的所有元素（返回新的列表，不影响原列表）。
    /// </summary>
    public List<T> FindAll(Predicate<T> match)
    {
        if (match == null) throw new ArgumentNullException(nameof(match));
        // The result is a new list detached from this one. Later changes here do not affect it.
        lock (_obj) { return _items.FindAll(match); }
    }

    /// <summary>
    /// 确定 List&lt;T&gt; 是否包含与指定谓词所定义的条件相匹配的元素。
    /// </summary>
    public bool Exists(Predicate<T> match)
    {
        if (match == null) throw new ArgumentNullException(nameof(match));
        lock (_obj) { return _items.Exists(match); }
    }

    /// <summary>
    /// 确定 List&lt;T&gt; 中的每个元素是否都与指定谓词定义的条件相匹配。
    /// </summary>
    public bool TrueForAll(Predicate<T> match)
    {
        if (match == null) throw new ArgumentNullException(nameof(match));
        lock (_obj) { return _items.TrueForAll(match); }
    }

    /// <summary>
    /// 将当前 List&lt;T&gt; 中的元素转换为另一种类型，并返回包含已转换元素的列表。
    /// </summary>
    public List<TOutput> ConvertAll<TOutput>(Converter<T, TOutput> converter)
    {
        if (converter == null) throw new ArgumentNullException(nameof(converter));
        // The converter runs under the lock, so a slow converter holds off every other thread for
        // the whole pass.
        lock (_obj) { return _items.ConvertAll(converter); }
    }

    /// <summary>
    /// 对（已排序的）List&lt;T&gt; 使用默认比较器搜索元素，并返回该元素从零开始的索引。
    /// </summary>
    public int BinarySearch(T item)
    {
        // The list must already be sorted by the same ordering. A miss returns the bitwise
        // complement of the insertion point: searching 4 in [1, 3, 5] gives ~2, which is -3.
        lock (_obj) { return _items.BinarySearch(item); }
    }

    /// <summary>
    /// 对（已排序的）List&lt;T&gt; 使用指定的比较器搜索元素，并返回该元素从零开始的索引。
    /// </summary>
    public int BinarySearch(T item, IComparer<T>? comparer)
    {
        lock (_obj) { return _items.BinarySearch(item, comparer); }
    }

    /// <summary>
    /// 对（已排序的）List&lt;T&gt; 的某个范围使用指定的比较器搜索元素，并返回该元素从零开始的索引。
    /// </summary>
    public int BinarySearch(int index, int count, T item, IComparer<T>? comparer)
    {
        // Only the range [index, index + count) is searched, and it must be sorted.
        lock (_obj) { return _items.BinarySearch(index, count, item, comparer); }
    }

    /// <summary>
    /// 使用默认比较器对 List&lt;T&gt; 中的元素进行排序。
    /// </summary>
    public void Sort()
    {
        lock (_obj) { _items.Sort(); }
    }

    /// <summary>
    /// 使用指定的比较器对整个 List&lt;T&gt; 中的元素进行排序。
    /// </summary>
    public void Sort(IComparer<T>? comparer)
    {
        lock (_obj) { _items.Sort(comparer); }
    }

    /// <summary>
    /// 使用指定的比较器对 List&lt;T&gt; 中某个范围内的元素进行排序。
    /// </summary>
    public void Sort(int index, int count, IComparer<T>? comparer)
    {
        lock (_obj) { _items.Sort(index, count, comparer); }
    }

    /// <summary>
    /// 使用指定的 System.Comparison&lt;T&gt; 对整个 List&lt;T&gt; 中的元素进行排序。
    /// </summary>
    public void Sort(Comparison<T> comparison)
    {
        // The comparison delegate is called under the lock during the sort.
        lock (_obj) { _items.Sort(comparison); }
    }

    /// <summary>
    /// 将整个列表中的元素顺序反转。
    /// </summary>
    public void Reverse()
    {
        lock (_obj) { _items.Reverse(); }
    }

    /// <summary>
    /// 反转列表中某个范围内元素的顺序。
    /// </summary>
    public void Reverse(int index, int count)
    {
        lock (_obj) { _items.Reverse(index, count); }
    }

    /// <summary>
    /// 获取 List&lt;T&gt; 中某个范围内的元素。
    /// </summary>
    public List<T> GetRange(int index, int count)
    {
        // Returns a new list holding copies of the elements in the range, not a view into this
        // list.
        lock (_obj) { return _items.GetRange(index, count); }
    }

    /// <summary>
    /// 将 List&lt;T&gt; 的元素复制到新的数组。
    /// </summary>
    public T[] ToArray()
    {
        lock (_obj) { return _items.ToArray(); }
    }

    /// <summary>
    /// 返回当前列表的只读封装。
    /// </summary>
    public ReadOnlyCollection<T> AsReadOnly()
        => Snapshot().AsReadOnly(); // 使用快照避免外部直接操作原引用

    /// <summary>
    /// 将容量设置为列表中的实际元素数（若当前容量较大则缩减）。
    /// </summary>
    public void TrimExcess()
    {
        lock (_obj) { _items.TrimExcess(); }
    }

    /// <summary>
    /// 确保列表容量至少为指定值，并返回新的容量。
    /// </summary>
    public int EnsureCapacity(int capacity)
    {
        // Returns the capacity after the call, which can be larger than the value asked for.
        lock (_obj) { return _items.EnsureCapacity(capacity); }
    }

    /// <summary>
    /// 生成并返回当前列表的快照副本（新的 List&lt;T&gt;）。
    /// </summary>
    public List<T> Snapshot()
    {
        // A shallow copy taken under the lock. Value-type elements are copied, while
        // reference-type elements still point to the same objects as the live list.
        lock (_obj) { return new List<T>(_items); }
    }

    /// <summary>
    /// 将当前列表转换为列表（实际上返回快照副本）。
    /// </summary>
    public List<T> ToList() => Snapshot();

    #endregion 集合读取方法

    #region 组合操作

    /// <summary>
    /// 用新的集合内容替换当前列表中的所有元素。
    /// </summary>
    public void ReplaceAll(IEnumerable<T> collection)
    {
        if (collection == null) throw new ArgumentNullException(nameof(collection));
        var copy = new List<T>(collection);
        // Clear and AddRange happen under one lock, so no other thread can observe the empty state
        // in between.
        lock (_obj)
        {
            _items.Clear();
            _items.AddRange(copy);
        }
    }

    /// <summary>
    /// 取出并移除第一个元素。
    /// </summary>
    public bool TryTakeFirst([MaybeNullWhen(false)] out T item)
    {
        lock (_obj)
        {
            // Checking and removing under the same lock means two threads can never both take the
            // same first element. On an empty list the method returns false and item is default.
            if (_items.Count == 0)
            {
                item = default;
                return false;
            }
            item = _items[0];
            // RemoveAt(0) shifts every remaining element down by one position.
            _items.RemoveAt(0);
            return true;
        }
    }

    /// <summary>
    /// 移除指定元素中第一个匹配的元素（基于 <see cref="List{T}.Remove(T)"/>）。
    /// </summary>
    public bool TryRemove(T item)
    {
        lock (_obj)
        {
            return _items.Remove(item);
        }
    }

    /// <summary>
    /// 如果集合中不存在指定元素则添加，返回是否成功添加。
    /// </summary>
    public bool AddIfNotContains(T item)
    {
        lock (_obj)
        {
            // Contains and Add are atomic together. If two threads both call AddIfNotContains(5)
            // on a list without 5, exactly one of them adds it and returns true.
            if (_items.Contains(item)) return false;
            _items.Add(item);
            return true;
        }
    }

    #endregion 组合操作

    #region 线程安全操作
    /// <summary>
    /// 在锁保护下对当前列表执行操作。
    /// </summary>
    public void ConcurrentAction(Action<IList<T>> action)
    {
        if (action == null) throw new ArgumentNullException(nameof(action));
        lock (_obj)
        {
            // The callback receives this wrapper rather than the inner list. Its calls to members
            // re-enter the same lock on the same thread, which C# lock allows, and other threads
            // stay blocked until the callback returns.
            action(this);
        }
    }

    /// <summary>
    /// 在锁内执行函数并返回结果。
    /// </summary>
    public TResult ConcurrentFunc<TResult>(Func<IList<T>, TResult> func)
    {
        if (func == null) throw new ArgumentNullException(nameof(func));
        lock (_obj)
        {
            // The function's result is returned after the lock is released, so any value derived
            // from the list can already be stale when the caller uses it.
            return func(this);
        }
    }

    #endregion

    #region IEnumerable 实现

    /// <summary>
    /// 获取用于循环访问集合的枚举器(基于列表副本)。
    /// </summary>
    public IEnumerator<T> GetEnumerator()
        => Snapshot().GetEnumerator();

    /// <summary>
    /// The non-generic enumerator also comes from a snapshot, so foreach over an IEnumerable
    /// reference behaves the same as the generic one.
    /// </summary>
    IEnumerator IEnumerable.GetEnumerator()
        => GetEnumerator();
    #endregion

    #region IList 接口(非泛型)显式实现
    /// <summary>
    /// The list is always writable and growable, as the three flags here and below state.
    /// </summary>
    bool ICollection<T>.IsReadOnly => false;

    bool IList.IsFixedSize => false;

    bool IList.IsReadOnly => false;

    /// <summary>
    /// CastItem runs before the lock, so an invalid value throws without ever touching the list.
    /// </summary>
    int IList.Add(object? value)
    {
        var item = CastItem(value);
        lock (_obj)
        {
            _items.Add(item);
            // The index is computed inside the same lock as the Add, so it is the new item's
            // position. For example, 3 existing items gives 3; another thread's Add cannot slip in
            // between.
            return _items.Count - 1;
        }
    }

    bool IList.Contains(object? value)
    {
        if (value == null)
        {
            // null can only be stored when T accepts null. For int it returns false; for string or
            // int? it searches for default, which is null.
            return IsNullAssignable && Contains(default!);
        }
        if (value is T t)
        {
            return Contains(t);
        }
        return false;
    }

    int IList.IndexOf(object? value)
    {
        if (value == null) return IsNullAssignable ? IndexOf(default!) : -1;
        // A value of another type cannot be in the list, so the method returns -1 instead of
        // throwing.
        if (value is not T t) return -1;
        return IndexOf(t);
    }

    void IList.Insert(int index, object? value)
        => Insert(index, CastItem(value));

    void IList.Remove(object? value)
    {
        // Unlike Insert and the indexer setter, Remove ignores a null or mismatched value instead
        // of throwing, matching the non-generic IList contract.
        if (value == null)
        {
            if (IsNullAssignable) Remove(default!);
            return;
        }
        if (value is T t) Remove(t);
    }

    object? IList.this[int index]
    {
        get => this[index];
        // The value goes through CastItem, so assigning a wrong type or a disallowed null throws
        // ArgumentException.
        set => this[index] = CastItem(value);
    }

    /// <summary>
    /// This reports true because every member locks on SyncRoot internally.
    /// </summary>
    bool ICollection.IsSynchronized => true;

    object ICollection.SyncRoot => _obj;

    void ICollection.CopyTo(Array array, int index)
    {
        if (array == null) throw new ArgumentNullException(nameof(array));
        // Only zero-based one-dimensional arrays are accepted, because elements are written at
        // index + i.
        if (array.Rank != 1) throw new ArgumentException("Multi-dimensional arrays are not supported.", nameof(array));
        if (array.GetLowerBound(0) != 0) throw new ArgumentException("Arrays with a non-zero lower bound are not supported.", nameof(array));
        if (index < 0) throw new ArgumentOutOfRangeException(nameof(index));

        lock (_obj)
        {
            // A T[] target takes the typed copy path, which does its own length check.
            if (array is T[] typedArray)
            {
                _items.CopyTo(typedArray, index);
                return;
            }
            // Example: 5 items, an array of length 6 and index 2 gives 6 - 2 = 4 slots, fewer than
            // 5, so this throws.
            if (array.Length - index < _items.Count) throw new ArgumentException("The destination array is not long enough.", nameof(array));
            for (int i = 0; i < _items.Count; i++)
            {
                // Array.SetValue throws InvalidCastException when the array's element type cannot
                // hold an element, for example an int[] receiving strings.
                array.SetValue(_items[i], index + i);
            }
        }
    }

    /// <summary>
    /// True for reference types and Nullable&lt;U&gt;. For example, string and int? give true,
    /// while int gives false.
    /// </summary>
    private static bool IsNullAssignable => !typeof(T).IsValueType || Nullable.GetUnderlyingType(typeof(T)) != null;

    /// <summary>
    /// Turns a non-generic object argument into T, following the same null and type rules as
    /// IList.Contains and IndexOf, but throwing ArgumentException instead of returning a default.
    /// </summary>
    private static T CastItem(object? value)
    {
        if (value == null)
        {
            if (!IsNullAssignable) throw new ArgumentException($"The value cannot be null for {typeof(T)}.", nameof(value));
            return default!;
        }
        if (value is T t) return t;
        throw new ArgumentException($"The value must be of type {typeof(T)}.", nameof(value));
    }
    #endregion
}
