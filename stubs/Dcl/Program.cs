// Stand-in for the DCL (device communication layer), the program between the devices and the
// SLS service, and for the web front end that sends commands. It uses the message queues of the
// System.Messaging stand-in and the SLS service's net.tcp endpoint:
//   mono Dcl.exe create QUEUE...              create the queues .\private$\QUEUE the DCL uses
//   mono Dcl.exe put QUEUE PRIORITY TEXT      queue a packet TEXT (priority Lowest..Highest)
//   mono Dcl.exe call ADDRESS COMMAND         ProcessIncomingNotification, as the front end does
//   mono Dcl.exe ipupdate ADDRESS PACKET      ProcessIPUpdate, as the DCL does
//   mono Dcl.exe listen QUEUE SLSQUEUE [STATUS]
//       print each command that arrives in QUEUE and, as a device would, answer each firmware
//       upgrade packet in SLSQUEUE at Highest priority with STATUS (default "00 00": accepted)
using System;
using System.Linq;
using System.Messaging;
using System.ServiceModel;
using System.Text;
using System.Threading;
using QuavaRa;

namespace Dcl
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length > 1 && args[0] == "create")
            {
                foreach (string name in args.Skip(1).Where(name => !MessageQueue.Exists(Path(name))))
                {
                    MessageQueue.Create(Path(name), false);
                    Console.WriteLine("Created " + Path(name));
                }
                return 0;
            }
            if (args.Length == 4 && args[0] == "put")
            {
                Queue(args[1]).Send(new Message(args[3]) { Label = DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss tt"), Priority = (MessagePriority)Enum.Parse(typeof(MessagePriority), args[2], true) });
                Console.WriteLine("Queued in " + Path(args[1]) + " at " + args[2] + " priority: " + args[3]);
                return 0;
            }
            if (args.Length == 3 && (args[0] == "call" || args[0] == "ipupdate"))
            {
                ChannelFactory<ISLSReceivingService> factory = new ChannelFactory<ISLSReceivingService>(new NetTcpBinding(SecurityMode.None), args[1]);
                ISLSReceivingService sls = factory.CreateChannel();
                Console.WriteLine(args[0] == "call" ? sls.ProcessIncomingNotification(args[2]).ToString() : BitConverter.ToString(sls.ProcessIPUpdate(new StringBuilder(args[2]))).Replace('-', ' '));
                factory.Close();
                return 0;
            }
            if ((args.Length == 3 || args.Length == 4) && args[0] == "listen")
            {
                Listen(Queue(args[1]), Queue(args[2]), args.Length == 4 ? args[3] : "00 00");
                return 0;
            }
            Console.Error.WriteLine("usage: Dcl.exe create QUEUE... | put QUEUE PRIORITY TEXT | call ADDRESS COMMAND | ipupdate ADDRESS PACKET | listen QUEUE SLSQUEUE [STATUS]");
            return 2;
        }

        static string Path(string name)
        {
            return @".\private$\" + name;
        }

        static MessageQueue Queue(string name)
        {
            return MessageQueue.Exists(Path(name)) ? new MessageQueue(Path(name)) : MessageQueue.Create(Path(name), false);
        }

        static void Listen(MessageQueue commands, MessageQueue sls, string status)
        {
            commands.ReceiveCompleted += (sender, e) =>
            {
                Message command = commands.EndReceive(e.AsyncResult);
                Console.WriteLine("Command " + command.Label + ": " + command.Body);
                if (command.Label.EndsWith("$OTA"))
                {
                    string answer = Answer(command.Body.ToString(), status);
                    sls.Send(new Message(answer) { Label = command.Label, Priority = MessagePriority.Highest });
                    Console.WriteLine("Answered: " + answer);
                }
                commands.BeginReceive();
            };
            commands.BeginReceive();
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// A device's answer to a firmware packet: '[' boxID (3 bytes, from the packet's bytes 3-5)
        /// the packet's sequence (its bytes 8-9) status(2 bytes) checksum ']'.
        /// </summary>
        static string Answer(string packet, string status)
        {
            byte[] bytes = packet.Split(' ').Select(hex => Convert.ToByte(hex, 16)).ToArray();
            byte[] answer = new byte[] { 0x5B, bytes[3], bytes[4], bytes[5], bytes[8], bytes[9] }.Concat(status.Split(' ').Select(hex => Convert.ToByte(hex, 16))).ToArray();
            byte checksum = answer.Skip(1).Aggregate((byte)0, (sum, value) => (byte)(sum ^ value));
            return BitConverter.ToString(answer.Concat(new byte[] { checksum, 0x5D }).ToArray()).Replace('-', ' ');
        }
    }
}
