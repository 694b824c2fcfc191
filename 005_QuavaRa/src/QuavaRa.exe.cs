/*
 * Declares two WCF service contracts and no implementation. IMessageProcessor takes MSMQ messages
 * with string bodies through one one-way operation, whose wildcard action lets it match any
 * incoming message. ISLSReceivingService exposes two request-reply operations that each send a
 * value back to the caller.
 */
using System;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.Messaging;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.MsmqIntegration;
using System.ServiceModel.Security;
using System.Text;
using log4net;
using log4net.Config;
using Microsoft.Practices.EnterpriseLibrary.Data;
namespace QuavaRa
{
    using System.ServiceProcess;
    
    
    /// <summary>
    /// IMessageProcessor
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://QuavaRa")]
    public interface IMessageProcessor
    {
        /// <summary>
        /// SubmitStringMessage
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="*")]
        void SubmitStringMessage(System.ServiceModel.MsmqIntegration.MsmqMessage<string> msg);
    }
    
    /// <summary>
    /// Neither operation here sets IsOneWay, so both default to request-reply and callers wait for
    /// the returned value.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://ZENTAVEX_Service")]
    public interface ISLSReceivingService
    {
        
        /// <summary>
        /// Takes the notification as a plain string and returns a StringBuilder as its reply.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Text.StringBuilder ProcessIncomingNotification(string commandToDeviceInfo);
        
        /// <summary>
        /// The packet arrives as a StringBuilder and the reply is a byte array.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        byte[] ProcessIPUpdate(System.Text.StringBuilder IPPacket);
    }
}
