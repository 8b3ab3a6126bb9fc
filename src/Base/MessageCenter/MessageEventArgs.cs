/*
 * Immutable payload for MessageCenter.Publish: Message selects the subscribers, and Data and
 * OldData reach each handler unchanged.
 */
namespace Base.MessageCenter;

public class MessageEventArgs : EventArgs
{
    public MessageEventArgs(string message, object data, object oldData)
    {
        Message = message;
        Data = data;
        OldData = oldData;
    }

    public string Message { get; }

    public object Data { get; }

    public object OldData { get; }
}
