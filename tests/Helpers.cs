/*
 * Shared plumbing for every test class. The static constructor fixes the culture, points the
 * service and queue roots at fresh temp folders, deletes leftover tests.db files, loads the
 * log4net configuration and starts the SMTP listener. Tests then use Setting to change appSettings
 * in memory, Reset to clear captured log events and mails, Query for SQLite access, Call to reach
 * non-public members, and Until to poll. SmtpSink records each DATA payload in a locked list that
 * callers read by copy. Test parallelization is switched off for the assembly because all of this
 * state is process-wide.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using log4net.Appender;
using Mono.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// What the tests share: settings, the log, the mails sent and calls into non-public members.
    /// </summary>
    public static class Helpers
    {
        /// <summary>
        /// The one MemoryAppender in the log4net configuration; Single() throws unless exactly one
        /// is configured.
        /// </summary>
        static readonly MemoryAppender memory;

        static Helpers()
        {
            // The services run under a day-first culture (LANG=en_GB.UTF-8); the test host starts invariant.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("en-GB");
            Thread.CurrentThread.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture;
            // Services, queues and the processes the tests start keep to folders of this run.
            Environment.SetEnvironmentVariable("SCM_ROOT", TempFolder());
            Environment.SetEnvironmentVariable("MSMQ_ROOT", TempFolder());
            // Deletes tests.db and every file sharing that prefix, so each run starts without an
            // earlier database.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "tests.db*"))
            {
                File.Delete(file);
            }
            // The configuration must be loaded before the appender lookup below, which reads the
            // appenders it creates.
            log4net.Config.XmlConfigurator.Configure();
            memory = log4net.LogManager.GetRepository().GetAppenders().OfType<MemoryAppender>().Single();
            // The listener port is the PortForEmail appSetting.
            SmtpSink.Start(Convert.ToInt32(ConfigurationManager.AppSettings["PortForEmail"]));
        }

        /// <summary>
        /// Sets an appSettings value for the code under test, in the configuration Mono's
        /// ConfigurationManager has loaded (AppSettings is made anew from it at each read).
        /// </summary>
        public static void Setting(string key, string value)
        {
            // Reaches the private configSystem field and its non-public Configuration property by
            // reflection.
            object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Configuration configuration = (Configuration)system.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system);
            // Removing first leaves the key with exactly this value, whether or not it already
            // existed.
            configuration.AppSettings.Settings.Remove(key);
            configuration.AppSettings.Settings.Add(key, value);
        }

        /// <summary>
        /// Clears the log and the mails before a test.
        /// </summary>
        public static void Reset()
        {
            memory.Clear();
            SmtpSink.Clear();
        }

        public static string Log
        {
            // Every captured event's rendered message, joined by newlines, so tests can search the
            // whole log or split it back into lines.
            get { return string.Join("\n", memory.GetEvents().Select(e => e.RenderedMessage)); }
        }

        /// <summary>
        /// The database file sits in the test output folder, where the static constructor deletes
        /// it at start.
        /// </summary>
        public static readonly string Database = "Enlist=N;Data Source=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tests.db");

        /// <summary>
        /// Runs a query on the stand-in database, the values taken as @0, @1 and so on.
        /// </summary>
        public static DataTable Query(string sql, params object[] values)
        {
            using (SqliteConnection connection = new SqliteConnection(Database))
            {
                SqliteCommand command = new SqliteCommand(sql, connection);
                // Value i binds to @i, so Query("... @0, @1", a, b) binds a to @0 and b to @1.
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@" + i, values[i]);
                }
                DataTable table = new DataTable();
                // Fill opens and closes the connection itself; statements that return no rows
                // leave the table empty.
                new SqliteDataAdapter(command).Fill(table);
                return table;
            }
        }

        /// <summary>
        /// Runs a program of this folder as a service under the service host, until the tests end.
        /// </summary>
        public static void RunService(string program, string name)
        {
            ServiceController service = new ServiceController(name, ".");
            Process.Start(new ProcessStartInfo("mono", program) { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
            // Polls for Running and treats an InvalidOperationException from Status as not running
            // yet; the assert fails after Until's default 20 seconds.
            Assert.True(Until(() => { try { return service.Status == ServiceControllerStatus.Running; } catch (InvalidOperationException) { return false; } }));
            // Stops the service when the test domain unloads, unless it is already stopped.
            AppDomain.CurrentDomain.DomainUnload += (sender, e) =>
            {
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    service.Stop();
                }
            };
        }

        public static object Call(object target, string method, params object[] args)
        {
            // Takes the first instance method, public or not, with this name and argument count.
            // Call(x, "M", null, null) passes two arguments, while new object[] { new string[0] }
            // becomes the argument array itself and gives one string[] argument. If nothing
            // matches, First throws InvalidOperationException.
            MethodInfo info = target.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                .First(m => m.Name == method && m.GetParameters().Length == args.Length);
            try
            {
                return info.Invoke(target, args);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the invoked method's own exception, so tests see it instead of the
                // reflection wrapper.
                throw ex.InnerException;
            }
        }

        public static string TempFolder()
        {
            // An "N"-format GUID gives a unique, hyphen-free folder name under the system temp
            // path.
            string path = Path.Combine(Path.GetTempPath(), "tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Waits up to the timeout for the condition.
        /// </summary>
        public static bool Until(Func<bool> condition, int seconds = 20)
        {
            // Checks every 100 ms until the condition holds or time runs out, about 200 checks for
            // 20 seconds. It then evaluates the condition once more, so the result reflects the
            // final state.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(100);
            }
            return condition();
        }
    }

    /// <summary>
    /// A local SMTP listener that keeps every mail (headers and body) it is given, and refuses
    /// recipients whose address holds "reject".
    /// </summary>
    public static class SmtpSink
    {
        /// <summary>
        /// Written by the connection threads and read by tests; every access locks it.
        /// </summary>
        static readonly List<string> mails = new List<string>();

        public static void Start(int port)
        {
            // Listens on loopback only. Accepting runs on a background thread, and each connection
            // gets its own background thread, so none of them keeps the process alive.
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        static void Serve(TcpClient client)
        {
            using (client)
            using (StreamReader reader = new StreamReader(client.GetStream()))
            using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
            {
                writer.WriteLine("220 localhost");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Commands are recognised by their first four characters in upper case;
                    // shorter lines are compared as they are and fall through to the 250 reply.
                    string command = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line;
                    if (command == "DATA")
                    {
                        writer.WriteLine("354 go on");
                        List<string> data = new List<string>();
                        // Reads up to the lone dot that ends SMTP data, and undoes dot-stuffing by
                        // dropping one dot from lines that start with two.
                        while ((line = reader.ReadLine()) != null && line != ".")
                        {
                            data.Add(line.StartsWith("..") ? line.Substring(1) : line);
                        }
                        lock (mails)
                        {
                            // Headers and body are stored as one newline-joined string, which
                            // tests search with Contains.
                            mails.Add(string.Join("\n", data));
                        }
                        writer.WriteLine("250 queued");
                    }
                    else if (command == "RCPT" && line.Contains("reject"))
                    {
                        // Refusing such recipients lets tests watch a failed send end as an error
                        // on the row.
                        writer.WriteLine("550 mailbox unavailable");
                    }
                    else if (command == "QUIT")
                    {
                        writer.WriteLine("221 bye");
                        return;
                    }
                    else
                    {
                        // Every other command, such as the greeting, MAIL or RSET, is accepted.
                        writer.WriteLine("250 OK");
                    }
                }
            }
        }

        public static List<string> Mails
        {
            // Returns a copy, so callers can enumerate it while new mails arrive.
            get { lock (mails) { return mails.ToList(); } }
        }

        public static void Clear()
        {
            lock (mails)
            {
                mails.Clear();
            }
        }
    }
}
