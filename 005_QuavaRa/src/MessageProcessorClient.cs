/*
 * WCF client proxy that sends string payloads wrapped in MsmqMessage to an IMessageProcessor
 * endpoint taken from the default configuration, a named endpoint configuration, or an explicit
 * binding and address.
 */
using System.ServiceModel.MsmqIntegration;


namespace QuavaRa
{
    public class MessageProcessorClient : System.ServiceModel.ClientBase<IMessageProcessor>, IMessageProcessor
    {
        #region Constructor
        public MessageProcessorClient()
        {
        }
        public MessageProcessorClient(string configurationName)
            : base(configurationName)
        {
        }
        public MessageProcessorClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress address)
            : base(binding, address)
        {
        }
        #endregion Constructor

        public void SubmitStringMessage(MsmqMessage<string> msg)
        {
            Channel.SubmitStringMessage(msg);
        }
    }
}
