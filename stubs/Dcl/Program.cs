// Stand-in for the DCL (device communication layer), the program that talks to the devices and
// queues their packets for the SLS service, and for the web front end. It puts packets into the
// message queues of the System.Messaging stand-in:
//   mono Dcl.exe create QUEUE...             create the queues .\private$\QUEUE the DCL fills
//   mono Dcl.exe put QUEUE PRIORITY TEXT     queue TEXT in .\private$\QUEUE (Lowest..Highest)
using System;
using System.Linq;
using System.Messaging;

namespace Dcl
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 4 && args[0] == "put")
            {
                string path = @".\private$\" + args[1];
                MessageQueue queue = MessageQueue.Exists(path) ? new MessageQueue(path) : MessageQueue.Create(path, false);
                queue.Send(new Message(args[3]) { Label = DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss tt"), Priority = (MessagePriority)Enum.Parse(typeof(MessagePriority), args[2], true) });
                Console.WriteLine("Queued in " + path + " at " + args[2] + " priority: " + args[3]);
                return 0;
            }
            if (args.Length > 1 && args[0] == "create")
            {
                foreach (string name in args.Skip(1).Where(name => !MessageQueue.Exists(@".\private$\" + name)))
                {
                    MessageQueue.Create(@".\private$\" + name, false);
                    Console.WriteLine("Created .\\private$\\" + name);
                }
                return 0;
            }
            Console.Error.WriteLine("usage: Dcl.exe create QUEUE... | put QUEUE PRIORITY TEXT");
            return 2;
        }
    }
}
