// Stands in for the client's SDK (VideoOS.Platform.Messaging): the messages carried by EnvironmentManager's bus.
namespace VideoOS.Platform.Messaging
{
    public class Message
    {
        public Message(string messageId) : this(messageId, null)
        {
        }

        public Message(string messageId, object data)
        {
            MessageId = messageId;
            Data = data;
        }

        public string MessageId { get; }
        public object Data { get; }
        public FQID RelatedFQID { get; set; }
    }

    public class MessageIdFilter
    {
        public MessageIdFilter(string messageId)
        {
            MessageId = messageId;
        }

        public string MessageId { get; }
    }

    public enum SmartClientMessageDataType
    {
        Task
    }

    public enum SmartClientMessageDataTaskState
    {
        Progress,
        InProgress,
        Error,
        Complete
    }

    public class SmartClientMessageData
    {
        public string MessageId { get; set; }
        public string Message { get; set; }
        public SmartClientMessageDataType MessageType { get; set; }
        public SmartClientMessageDataTaskState TaskState { get; set; }
        public bool IsClosable { get; set; }
        public string ButtonText { get; set; }
        public double TaskProgress { get; set; }
    }
}
