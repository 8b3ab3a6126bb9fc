/*
 * Process-wide publish and subscribe keyed by message name. Handlers are stored per name in a
 * dictionary guarded by locking that dictionary. Publish copies the current list under the lock,
 * then calls each handler in subscription order.
 */
namespace Base.MessageCenter;

/// <summary>
/// 按消息名订阅与发布，线程安全。
/// </summary>
public class MessageCenter
{
    public static MessageCenter Instance { get; } = new MessageCenter();

    private readonly Dictionary<string, List<EventHandler<MessageEventArgs>>> _handlers =
        new Dictionary<string, List<EventHandler<MessageEventArgs>>>();

    public void Subscribe(string message, EventHandler<MessageEventArgs> handler)
    {
        lock (_handlers)
        {
            if (!_handlers.TryGetValue(message, out var list))
            {
                _handlers[message] = list = new List<EventHandler<MessageEventArgs>>();
            }

            list.Add(handler);
        }
    }

    public void Unsubscribe(string message, EventHandler<MessageEventArgs> handler)
    {
        lock (_handlers)
        {
            if (_handlers.TryGetValue(message, out var list))
            {
                // List.Remove drops only the first matching entry, so a handler subscribed twice
                // needs two unsubscribes; the emptied list stays in the dictionary.
                list.Remove(handler);
            }
        }
    }

    /// <summary>
    /// Handlers run on the caller's thread, outside the lock, so a handler may subscribe or publish.
    /// </summary>
    public void Publish(object sender, MessageEventArgs e)
    {
        EventHandler<MessageEventArgs>[] handlers;
        lock (_handlers)
        {
            if (!_handlers.TryGetValue(e.Message, out var list)) return;
            // Because of this snapshot, a handler added or removed during a publish takes effect
            // only from the next publish.
            handlers = list.ToArray();
        }

        foreach (var handler in handlers)
        {
            handler(sender, e);
        }
    }
}
