// Stand-in for MSMQ and the parts of System.Messaging the services call (Mono's System.Messaging
// needs RabbitMQ and fails on "FormatName:DIRECT=OS:" paths and SetPermissions). A queue is a
// folder under $MSMQ_ROOT (default <temp>/msmq) named by the part of its path after "private$\";
// a message is a file holding its label, priority and body (as XmlMessageFormatter writes it).
// File names sort by priority, highest first, then by the time sent, so a receive takes the
// highest priority, then the oldest.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace System.Messaging
{
    public enum MessagePriority
    {
        Lowest = 0,
        VeryLow = 1,
        Low = 2,
        Normal = 3,
        AboveNormal = 4,
        High = 5,
        VeryHigh = 6,
        Highest = 7
    }

    // AcknowledgeTypes, Acknowledgment and MessageType are named by the members of WCF's
    // MsmqMessage<T>, whose System.Messaging reference Mono resolves to this assembly.
    [Flags]
    public enum AcknowledgeTypes
    {
        None = 0
    }

    public enum Acknowledgment
    {
        None = 0
    }

    public enum MessageType
    {
        Normal = 2
    }

    public enum MessageQueueErrorCode
    {
        IOTimeout = -1072824293,
        QueueExists = -1072824315,
        QueueNotFound = -1072824317
    }

    [Flags]
    public enum MessageQueueAccessRights
    {
        WriteMessage = 4
    }

    public class MessageQueueException : Exception
    {
        internal MessageQueueException(MessageQueueErrorCode code, string message) : base(message)
        {
            MessageQueueErrorCode = code;
        }

        public MessageQueueErrorCode MessageQueueErrorCode { get; private set; }
    }

    public interface IMessageFormatter
    {
        object Read(Message message);

        void Write(Message message, object obj);
    }

    /// <summary>
    /// Writes and reads a body as XML with XmlSerializer, trying each target type in turn.
    /// </summary>
    public class XmlMessageFormatter : IMessageFormatter
    {
        readonly Type[] targetTypes;

        public XmlMessageFormatter(Type[] targetTypes)
        {
            this.targetTypes = targetTypes;
        }

        public object Read(Message message)
        {
            foreach (Type type in targetTypes)
            {
                XmlSerializer serializer = new XmlSerializer(type);
                using (XmlReader reader = XmlReader.Create(new StringReader(message.BodyText)))
                {
                    if (serializer.CanDeserialize(reader))
                    {
                        return serializer.Deserialize(reader);
                    }
                }
            }
            throw new InvalidOperationException("Cannot find a formatter capable of reading this message.");
        }

        public void Write(Message message, object obj)
        {
            StringWriter writer = new StringWriter();
            new XmlSerializer(obj.GetType()).Serialize(writer, obj);
            message.BodyText = writer.ToString();
        }
    }

    public class Message
    {
        object body;

        public Message()
        {
            Label = string.Empty;
            Priority = MessagePriority.Normal;
        }

        public Message(object body) : this()
        {
            Body = body;
        }

        /// <summary>
        /// The body as stored in the queue.
        /// </summary>
        internal string BodyText { get; set; }

        internal IMessageFormatter Formatter { get; set; }

        public object Body
        {
            get
            {
                if (body == null && BodyText != null)
                {
                    body = (Formatter ?? new XmlMessageFormatter(new Type[] { typeof(string) })).Read(this);
                }
                return body;
            }
            set
            {
                body = value;
                BodyText = null;
            }
        }

        public string Label { get; set; }

        public MessagePriority Priority { get; set; }
    }

    public class MessagePropertyFilter
    {
        /// <summary>
        /// Every stored property (label, priority, body) is always read.
        /// </summary>
        public void SetAll()
        {
        }
    }

    public delegate void ReceiveCompletedEventHandler(object sender, ReceiveCompletedEventArgs e);

    public class ReceiveCompletedEventArgs : EventArgs
    {
        internal ReceiveCompletedEventArgs(IAsyncResult result)
        {
            AsyncResult = result;
        }

        public IAsyncResult AsyncResult { get; private set; }
    }

    internal class ReceiveResult : IAsyncResult
    {
        public Message Message;

        public object AsyncState { get { return null; } }

        public WaitHandle AsyncWaitHandle { get { return new ManualResetEvent(true); } }

        public bool CompletedSynchronously { get { return false; } }

        public bool IsCompleted { get { return true; } }
    }

    public class MessageQueue : IDisposable
    {
        static long sequence;
        readonly string folder;

        public MessageQueue(string path)
        {
            Path = path;
            QueueName = "private$\\" + Name(path);
            folder = Folder(path);
            MessageReadPropertyFilter = new MessagePropertyFilter();
            Formatter = new XmlMessageFormatter(new Type[] { typeof(string) });
        }

        public string Path { get; private set; }

        public string QueueName { get; private set; }

        public MessagePropertyFilter MessageReadPropertyFilter { get; private set; }

        public IMessageFormatter Formatter { get; set; }

        public event ReceiveCompletedEventHandler ReceiveCompleted;

        /// <summary>
        /// "machine\private$\name" or "FormatName:DIRECT=OS:machine\private$\name" gives "name".
        /// </summary>
        static string Name(string path)
        {
            int index = path.IndexOf("private$\\", StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                throw new MessageQueueException(MessageQueueErrorCode.QueueNotFound, "Only private queues are supported: " + path);
            }
            return path.Substring(index + "private$\\".Length);
        }

        static string Folder(string path)
        {
            string root = Environment.GetEnvironmentVariable("MSMQ_ROOT");
            if (string.IsNullOrEmpty(root))
            {
                root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "msmq");
            }
            return System.IO.Path.Combine(root, Name(path).ToLowerInvariant());
        }

        public static bool Exists(string path)
        {
            return Directory.Exists(Folder(path));
        }

        public static MessageQueue Create(string path, bool transactional)
        {
            if (Exists(path))
            {
                throw new MessageQueueException(MessageQueueErrorCode.QueueExists, "A queue with the same path name already exists.");
            }
            Directory.CreateDirectory(Folder(path));
            return new MessageQueue(path);
        }

        /// <summary>
        /// Access rights are not kept: every local user may use every queue.
        /// </summary>
        public void SetPermissions(string user, MessageQueueAccessRights rights)
        {
            CheckExists();
        }

        public void Send(object obj)
        {
            CheckExists();
            Message message = obj as Message ?? new Message(obj);
            if (message.BodyText == null)
            {
                Formatter.Write(message, message.Body);
            }
            string name = (7 - (int)message.Priority) + "-" + DateTime.UtcNow.Ticks.ToString("D19") + "-" + Interlocked.Increment(ref sequence).ToString("D9") + "-" + Guid.NewGuid().ToString("N");
            string file = System.IO.Path.Combine(folder, name);
            File.WriteAllText(file + ".tmp", message.Label + "\n" + message.Priority + "\n" + message.BodyText, Encoding.UTF8);
            File.Move(file + ".tmp", file + ".msg");
        }

        /// <summary>
        /// Every message in the queue, in receive order, left in place.
        /// </summary>
        public Message[] GetAllMessages()
        {
            CheckExists();
            List<Message> messages = new List<Message>();
            foreach (string file in Files())
            {
                try
                {
                    messages.Add(Read(File.ReadAllText(file, Encoding.UTF8)));
                }
                catch (FileNotFoundException)
                {
                    // Received meanwhile.
                }
            }
            return messages.ToArray();
        }

        /// <summary>
        /// Waits on a background thread for the next message, takes it from the queue and raises
        /// ReceiveCompleted.
        /// </summary>
        public IAsyncResult BeginReceive()
        {
            CheckExists();
            ReceiveResult result = new ReceiveResult();
            Thread waiter = new Thread(() =>
            {
                while ((result.Message = Take()) == null)
                {
                    Thread.Sleep(50);
                }
                if (ReceiveCompleted != null)
                {
                    ReceiveCompleted(this, new ReceiveCompletedEventArgs(result));
                }
            });
            waiter.IsBackground = true;
            waiter.Start();
            return result;
        }

        public Message EndReceive(IAsyncResult asyncResult)
        {
            return ((ReceiveResult)asyncResult).Message;
        }

        public void Dispose()
        {
        }

        IEnumerable<string> Files()
        {
            return Directory.GetFiles(folder, "*.msg").OrderBy(file => System.IO.Path.GetFileName(file), StringComparer.Ordinal);
        }

        /// <summary>
        /// Takes the first message, or null when the queue is empty. Renaming claims a message, so
        /// two readers never get the same one.
        /// </summary>
        Message Take()
        {
            foreach (string file in Files())
            {
                string taken = file + "." + Guid.NewGuid().ToString("N");
                try
                {
                    File.Move(file, taken);
                }
                catch (IOException)
                {
                    continue;
                }
                string text = File.ReadAllText(taken, Encoding.UTF8);
                File.Delete(taken);
                return Read(text);
            }
            return null;
        }

        Message Read(string text)
        {
            string[] parts = text.Split(new[] { '\n' }, 3);
            return new Message
            {
                Label = parts[0],
                Priority = (MessagePriority)Enum.Parse(typeof(MessagePriority), parts[1]),
                BodyText = parts[2],
                Formatter = Formatter
            };
        }

        void CheckExists()
        {
            if (!Directory.Exists(folder))
            {
                throw new MessageQueueException(MessageQueueErrorCode.QueueNotFound, "The queue does not exist or you do not have sufficient permissions to perform the operation.");
            }
        }
    }
}
