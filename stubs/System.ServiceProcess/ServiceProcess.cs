// Stand-in for the Windows Service Control Manager and the parts of System.ServiceProcess the
// services call. Mono's own ServiceController throws NotImplementedException, so this assembly
// of the same name replaces it. Each service has one record file under $SCM_ROOT (default
// <temp>/scm) holding its state, process id and the program that runs it. ServiceBase.Run hosts
// the services in the console until SIGINT or SIGTERM; ServiceController reads the records and
// starts (launches the program) or stops (SIGTERM) a service; a ServiceInstaller made by Mono's
// installutil records its service as installed and stopped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4
    }

    public enum ServiceAccount
    {
        LocalService = 0,
        NetworkService = 1,
        LocalSystem = 2,
        User = 3
    }

    public enum ServiceStartMode
    {
        Automatic = 2,
        Manual = 3,
        Disabled = 4
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// One service's record file: State, Pid, Program (the exe) and Directory, one "key=value" a line.
    /// </summary>
    internal class ServiceRecord
    {
        public string Name;
        public ServiceControllerStatus State = ServiceControllerStatus.Stopped;
        public int Pid;
        public string Program;
        public string Directory;

        static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("SCM_ROOT");
                if (string.IsNullOrEmpty(root))
                {
                    root = Path.Combine(Path.GetTempPath(), "scm");
                }
                System.IO.Directory.CreateDirectory(root);
                return root;
            }
        }

        public static IEnumerable<string> Names
        {
            get { return System.IO.Directory.GetFiles(Root).Select(Path.GetFileName); }
        }

        public static ServiceRecord Read(string name)
        {
            string path = Path.Combine(Root, name);
            if (!File.Exists(path))
            {
                return null;
            }
            ServiceRecord record = new ServiceRecord { Name = name };
            foreach (string line in File.ReadAllLines(path))
            {
                int split = line.IndexOf('=');
                string key = line.Substring(0, split), value = line.Substring(split + 1);
                if (key == "State") record.State = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), value);
                if (key == "Pid") record.Pid = Convert.ToInt32(value);
                if (key == "Program") record.Program = value;
                if (key == "Directory") record.Directory = value;
            }
            // A process that ended without running OnStop (killed, crashed) leaves the service stopped.
            if (record.State != ServiceControllerStatus.Stopped && !IsAlive(record.Pid))
            {
                record.State = ServiceControllerStatus.Stopped;
            }
            return record;
        }

        public void Write()
        {
            string path = Path.Combine(Root, Name);
            File.WriteAllText(path + ".new", "State=" + State + "\nPid=" + Pid + "\nProgram=" + Program + "\nDirectory=" + Directory + "\n");
            File.Copy(path + ".new", path, true);
            File.Delete(path + ".new");
        }

        public static void Remove(string name)
        {
            File.Delete(Path.Combine(Root, name));
        }

        static bool IsAlive(int pid)
        {
            return pid > 0 && System.IO.Directory.Exists("/proc/" + pid);
        }
    }

    public class ServiceBase : Component
    {
        public string ServiceName { get; set; }

        protected virtual void OnStart(string[] args)
        {
        }

        protected virtual void OnStop()
        {
        }

        public static void Run(ServiceBase service)
        {
            Run(new ServiceBase[] { service });
        }

        /// <summary>
        /// Starts each service, blocks until SIGINT or SIGTERM, then stops them.
        /// </summary>
        public static void Run(ServiceBase[] services)
        {
            string[] args = Environment.GetCommandLineArgs().Skip(1).ToArray();
            UnixSignal[] signals = { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
            List<ServiceBase> started = new List<ServiceBase>();
            foreach (ServiceBase service in services)
            {
                service.SetState(ServiceControllerStatus.StartPending);
                try
                {
                    service.OnStart(args);
                    service.SetState(ServiceControllerStatus.Running);
                    started.Add(service);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Service " + service.ServiceName + " failed to start: " + ex);
                    service.SetState(ServiceControllerStatus.Stopped);
                }
            }
            if (started.Count > 0)
            {
                UnixSignal.WaitAny(signals);
            }
            foreach (ServiceBase service in started)
            {
                service.SetState(ServiceControllerStatus.StopPending);
                service.OnStop();
                service.SetState(ServiceControllerStatus.Stopped);
                service.Dispose();
            }
        }

        void SetState(ServiceControllerStatus state)
        {
            new ServiceRecord
            {
                Name = ServiceName,
                State = state,
                Pid = Process.GetCurrentProcess().Id,
                Program = Assembly.GetEntryAssembly().Location,
                Directory = Environment.CurrentDirectory
            }.Write();
        }
    }

    public class ServiceController : Component
    {
        public ServiceController()
        {
            MachineName = ".";
        }

        public ServiceController(string name, string machineName)
        {
            ServiceName = name;
            MachineName = machineName;
        }

        public string ServiceName { get; set; }

        public string MachineName { get; set; }

        public ServiceControllerStatus Status
        {
            get { return Record().State; }
        }

        /// <summary>
        /// Launches the service's recorded program with the runtime running this one.
        /// </summary>
        public void Start()
        {
            ServiceRecord record = Record();
            if (record.State != ServiceControllerStatus.Stopped || string.IsNullOrEmpty(record.Program))
            {
                throw new InvalidOperationException("Cannot start service " + ServiceName + " on computer '" + MachineName + "'.");
            }
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + record.Program + "\"");
            info.UseShellExecute = false;
            info.WorkingDirectory = string.IsNullOrEmpty(record.Directory) ? Path.GetDirectoryName(record.Program) : record.Directory;
            record.Pid = Process.Start(info).Id;
            record.State = ServiceControllerStatus.StartPending;
            record.Write();
        }

        /// <summary>
        /// Sends SIGTERM to the service's process, which runs OnStop and exits.
        /// </summary>
        public void Stop()
        {
            ServiceRecord record = Record();
            if (record.State == ServiceControllerStatus.Stopped)
            {
                throw new InvalidOperationException("Cannot stop " + ServiceName + " service on computer '" + MachineName + "'.");
            }
            Syscall.kill(record.Pid, Signum.SIGTERM);
        }

        /// <summary>
        /// Waits, with no time limit, until the service reaches the status.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (Status != desiredStatus)
            {
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Waits until the service reaches the status, or throws TimeoutException when the time is up.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now >= end)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(250);
            }
        }

        public static ServiceController[] GetServices(string machineName)
        {
            CheckMachine(machineName);
            return ServiceRecord.Names.Select(name => new ServiceController(name, machineName)).ToArray();
        }

        ServiceRecord Record()
        {
            CheckMachine(MachineName);
            ServiceRecord record = ServiceRecord.Read(ServiceName);
            if (record == null)
            {
                throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '" + MachineName + "'.");
            }
            return record;
        }

        /// <summary>
        /// Only this machine's services can be reached.
        /// </summary>
        static void CheckMachine(string machineName)
        {
            string[] local = { ".", "localhost", "127.0.0.1", Dns.GetHostName() };
            if (!local.Any(name => string.Equals(name, machineName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("Cannot open Service Control Manager on computer '" + machineName + "'.");
            }
        }
    }

    public class ServiceProcessInstaller : Installer
    {
        public ServiceAccount Account { get; set; }

        public string Password { get; set; }

        public string Username { get; set; }
    }

    public class ServiceInstaller : Installer
    {
        /// <summary>
        /// Mono's Installer.Install does not pass the install on to the child installers, so
        /// under Mono's installutil the service is recorded when installutil ends: installed and
        /// stopped, with the assembly of the installer that holds this one as its program
        /// ("/u" or "/uninstall" removes the record).
        /// </summary>
        public ServiceInstaller()
        {
            Assembly entry = Assembly.GetEntryAssembly();
            if (entry != null && string.Equals(entry.GetName().Name, "installutil", StringComparison.OrdinalIgnoreCase))
            {
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => Record();
            }
        }

        public string Description { get; set; }

        public string DisplayName { get; set; }

        public string ServiceName { get; set; }

        public ServiceStartMode StartType { get; set; }

        void Record()
        {
            if (Parent == null)
            {
                return;
            }
            bool uninstall = Environment.GetCommandLineArgs().Any(arg => arg == "/u" || arg == "/uninstall");
            ServiceRecord.Remove(ServiceName);
            if (!uninstall)
            {
                string program = Parent.GetType().Assembly.Location;
                new ServiceRecord { Name = ServiceName, Program = program, Directory = Path.GetDirectoryName(program) }.Write();
            }
            Console.WriteLine("Service " + ServiceName + (uninstall ? " has been removed." : " has been installed."));
        }
    }
}
