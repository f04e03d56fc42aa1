using Lib.Framework.Conllection;

// Four threads fill one list at once; AddIfNotContains keeps the shared tags unique.
var list = new ConcurrentList<string>();
var threads = Enumerable.Range(1, 4).Select(t => new Thread(() =>
{
    for (int i = 1; i <= 3; i++) list.Add($"item {t}.{i}");
    list.AddIfNotContains("shared tag");
})).ToList();
threads.ForEach(thread => thread.Start());
threads.ForEach(thread => thread.Join());
Console.WriteLine($"Filled from 4 threads: {list.Count} items, \"shared tag\" {list.FindAll(x => x == "shared tag").Count} time(s)");

list.Sort();
if (list.TryTakeFirst(out var first)) Console.WriteLine($"TryTakeFirst took: {first}");

// ForEach walks a snapshot, so its body may change the list.
list.ForEach(item => { if (item.EndsWith(".2")) list.Remove(item); });
Console.WriteLine($"After ForEach removed the .2 items: {string.Join(", ", list)}");
