/*
 * Passes incoming packet text and IP update packets to static event subscribers, with the
 * receiving instance as sender. A notification call returns whatever StringBuilder a handler has
 * left in messageTobeReturned. An IP update returns a fixed five-byte reply.
 */
using System;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.SqlClient;

namespace QuavaRa
{
    public class CommunicateToSLS : ISLSReceivingService
    {
        /// <summary>
        /// Static, so handlers subscribed here are raised for calls on every instance.
        /// </summary>
        public static event EventHandler<IncomingMessageEventArgs> ProcessIncomingEvent;
        public static event EventHandler<IPUpdateEventArgs> IPUpdateEvent;
        /// <summary>
        /// Handlers can set this through the sender argument; it stays null unless someone assigns
        /// it.
        /// </summary>
        public StringBuilder messageTobeReturned;
        public bool isFirmwareUpgraded = false;

        public StringBuilder ProcessIncomingNotification(String dataFromPacket)
        {
            if (ProcessIncomingEvent != null)
            {
                ProcessIncomingEvent(this, new IncomingMessageEventArgs(dataFromPacket));
            }
            return messageTobeReturned;
        }

        public Byte[] ProcessIPUpdate(StringBuilder IPPacket)
        {
            if (IPUpdateEvent != null)
            {
                IPUpdateEvent(this, new IPUpdateEventArgs(IPPacket));
            }
            // The reply is the same whatever the packet holds or whether any handler ran.
            Byte[] return_value = new Byte[] { 0x5B, 0x05, 0x41, 0x44, 0x5D };
            return return_value;
        }
    }

    public class IncomingMessageEventArgs : EventArgs
    {
        public String dataToBeProcessed;

        public IncomingMessageEventArgs(String data)
        {
            this.dataToBeProcessed = data;
        }
    }

    public class IPUpdateEventArgs : EventArgs
    {
        public StringBuilder IPPacketMessage;

        public IPUpdateEventArgs(StringBuilder IPUpdateMessage)
        {
            this.IPPacketMessage = IPUpdateMessage;
        }
    }
}
