// Stand-in for WCF's msmqIntegrationBinding on the client side: Mono throws
// NotImplementedException in MsmqIntegrationBinding.CreateBindingElements, and its formatter
// cannot write an MsmqMessage<T>. App.config chooses these in a customBinding (<msmqTransport/>)
// and an endpoint behaviour (<msmqMessageFormatter/>): the formatter hands the MsmqMessage<string>
// to the channel, which writes its body and label into the queue of the System.Messaging stand-in
// that the address names ("msmq.formatname:DIRECT=OS:.\private$\name"), when the ambient
// transaction commits, or at once without one.
using System;
using System.Configuration;
using MessageQueue = System.Messaging.MessageQueue;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.MsmqIntegration;
using System.Transactions;
using Message = System.ServiceModel.Channels.Message;

namespace MsmqIntegration
{
    /// <summary>
    /// Lets the client send one-way WCF calls into the file-backed queue. The formatter behaviour
    /// puts each call's first argument in a message property. The transport's channel factory
    /// builds output channels, whose Send takes that property and delivers it at once, or when the
    /// ambient transaction commits.
    /// </summary>
    public class MsmqTransportElement : BindingElementExtensionElement
    {
        public override Type BindingElementType => typeof(MsmqTransport);

        protected override BindingElement CreateBindingElement() => new MsmqTransport();
    }

    public class MsmqTransport : TransportBindingElement
    {
        public override string Scheme => "msmq.formatname";

        public override BindingElement Clone() => new MsmqTransport();

        /// <summary>
        /// Only sending is built, whereas WCF's MSMQ integration binding also receives.
        /// </summary>
        public override bool CanBuildChannelFactory<TChannel>(BindingContext context) => typeof(TChannel) == typeof(IOutputChannel);

        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context) => (IChannelFactory<TChannel>)new MsmqChannelFactory(context.Binding);
    }

    class MsmqChannelFactory : ChannelFactoryBase<IOutputChannel>
    {
        public MsmqChannelFactory(IDefaultCommunicationTimeouts timeouts) : base(timeouts)
        {
        }

        protected override IOutputChannel OnCreateChannel(EndpointAddress address, Uri via) => new MsmqOutputChannel(this, address);

        protected override void OnOpen(TimeSpan timeout)
        {
        }

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) => throw new NotSupportedException();

        protected override void OnEndOpen(IAsyncResult result) => throw new NotSupportedException();
    }

    class MsmqOutputChannel : ChannelBase, IOutputChannel, IEnlistmentNotification
    {
        string path, body, label;

        public MsmqOutputChannel(ChannelManagerBase manager, EndpointAddress address) : base(manager)
        {
            RemoteAddress = address;
            path = "FormatName:" + address.Uri.OriginalString.Substring(address.Uri.Scheme.Length + 1);
        }

        public EndpointAddress RemoteAddress { get; private set; }

        public Uri Via => RemoteAddress.Uri;

        public void Send(Message message) => Send(message, DefaultSendTimeout);

        public void Send(Message message, TimeSpan timeout)
        {
            // Only MsmqMessage<string> is carried, and another body type fails this cast; WCF's
            // binding takes MsmqMessage<T> for any T.
            MsmqMessage<string> msmqMessage = (MsmqMessage<string>)message.Properties[MsmqFormatter.Property];
            body = msmqMessage.Body;
            label = msmqMessage.Label;
            if (Transaction.Current == null)
            {
                Deliver();
            }
            else
            {
                Transaction.Current.EnlistVolatile(this, EnlistmentOptions.None);
            }
        }

        void Deliver() => new MessageQueue(path).Send(new System.Messaging.Message(body) { Label = label ?? string.Empty });

        public void Prepare(PreparingEnlistment preparingEnlistment) => preparingEnlistment.Prepared();

        public void Commit(Enlistment enlistment)
        {
            Deliver();
            enlistment.Done();
        }

        public void Rollback(Enlistment enlistment) => enlistment.Done();

        public void InDoubt(Enlistment enlistment) => enlistment.Done();

        /// <summary>
        /// Asynchronous sends throw here, while WCF's output channels support them.
        /// </summary>
        public IAsyncResult BeginSend(Message message, AsyncCallback callback, object state) => throw new NotSupportedException();

        public IAsyncResult BeginSend(Message message, TimeSpan timeout, AsyncCallback callback, object state) => throw new NotSupportedException();

        public void EndSend(IAsyncResult result) => throw new NotSupportedException();

        protected override void OnAbort()
        {
        }

        protected override void OnClose(TimeSpan timeout)
        {
        }

        protected override void OnOpen(TimeSpan timeout)
        {
        }

        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) => throw new NotSupportedException();

        protected override void OnEndClose(IAsyncResult result) => throw new NotSupportedException();

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) => throw new NotSupportedException();

        protected override void OnEndOpen(IAsyncResult result) => throw new NotSupportedException();
    }

    public class MsmqFormatterElement : BehaviorExtensionElement
    {
        public override Type BehaviorType => typeof(MsmqFormatterBehavior);

        protected override object CreateBehavior() => new MsmqFormatterBehavior();
    }

    public class MsmqFormatterBehavior : IEndpointBehavior
    {
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            foreach (ClientOperation operation in clientRuntime.Operations)
            {
                operation.Formatter = new MsmqFormatter();
                operation.SerializeRequest = true;
            }
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }

    /// <summary>
    /// Carries the operation's MsmqMessage&lt;string&gt; to the channel in a message property.
    /// </summary>
    class MsmqFormatter : IClientMessageFormatter
    {
        public const string Property = "MsmqMessage";

        public Message SerializeRequest(MessageVersion messageVersion, object[] parameters)
        {
            Message message = Message.CreateMessage(messageVersion, "*");
            message.Properties[Property] = parameters[0];
            return message;
        }

        public object DeserializeReply(Message message, object[] parameters) => null;
    }
}
