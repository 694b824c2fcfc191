// Stand-in for the Windows Message Queuing service: a service named "MSMQ" under the service
// control manager stand-in, so that the SLS service finds it running. The queues themselves are
// folders that the System.Messaging stand-in reads and writes; this service makes their root.
using System;
using System.IO;
using System.ServiceProcess;

namespace MSMQ
{
    class MessageQueuingService : ServiceBase
    {
        public MessageQueuingService()
        {
            ServiceName = "MSMQ";
        }

        protected override void OnStart(string[] args)
        {
            string root = Environment.GetEnvironmentVariable("MSMQ_ROOT");
            root = string.IsNullOrEmpty(root) ? Path.Combine(Path.GetTempPath(), "msmq") : root;
            Directory.CreateDirectory(root);
            Console.WriteLine("Message Queuing started, queues in " + root);
        }

        static void Main()
        {
            ServiceBase.Run(new MessageQueuingService());
        }
    }
}
