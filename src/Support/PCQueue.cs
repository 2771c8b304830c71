/*
 * A producer-consumer queue: each item is run through onDequeued on the queue's own worker
 * thread, in the order it came. TryEnqueue refuses an item when the queue is full or disposed;
 * Dispose lets the item in hand finish and drops the rest.
 */
namespace SOLNOTEC.Support;

using System;
using System.Collections.Concurrent;
using System.Threading;

public class PCQueue<T> : IDisposable
{
    public Action<string>            onConsole;
    public Action<string, Exception> onException;
    public Action<T>                 onDequeued;

    private readonly string              name;
    private readonly BlockingCollection<T> items;
    private volatile bool                disposed;

    public PCQueue(string name, ThreadPriority priority, int capacity)
    {
        this.name   = name;
        items       = new BlockingCollection<T>(new ConcurrentQueue<T>(), capacity);
        new Thread(run) { IsBackground = true, Name = name, Priority = priority }.Start();
    }

    public bool TryEnqueue(T item)
    {
        try {
            if (!disposed && items.TryAdd(item))
                { return true; } }
        catch (InvalidOperationException)
            { } // completed by Dispose meanwhile

        onConsole?.Invoke($"PCQueue {name}: refused, " + (disposed ? "disposed" : "full"));
        return false;
    }

    private void run()
    {
        foreach (T item in items.GetConsumingEnumerable()) {
            if (disposed)
                { return; }
            try                 { onDequeued?.Invoke(item); }
            catch (Exception ex)
                { onException?.Invoke("PCQueue " + name, ex); } }
    }

    public void Dispose()
    {
        disposed    = true;
        items.CompleteAdding();
    }
}
