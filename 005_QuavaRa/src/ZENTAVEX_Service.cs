/*
 * Runs as a Windows service that reads device packets from three MSMQ private queues and stores
 * them through ParsePacketInformation. It also accepts outgoing device commands through a WCF
 * host, whose CommunicateToSLS events call ProcessIncomingNotification. Outgoing commands are
 * tracked in the in-memory messagesSent table keyed by BoxID, so a box holds one pending command
 * until an acknowledging packet, an expire timer or CheckExisisting clears it through
 * ProcessAckorResponse. OTA transfers split a file into chunks held in dtOtaFileContent and step a
 * per-box row in otaCommandsSent: SendOTAMessageToDCL queues the chunk for that row's SeqNo,
 * CheckOTAAckOrResponse advances or resends on each Highest-priority reply, otaProcessor_Elapsed
 * retries or aborts late replies, and StopOTAProcess clears the box's state. Several methods that
 * change these tables are marked Synchronized, which locks on the service instance so queue, timer
 * and WCF threads take turns.
 */
using log4net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Configuration.Install;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using System.Messaging;
using System.ServiceProcess;
using System.ServiceModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Timers;
using System.Diagnostics;
using System.Globalization;

namespace QuavaRa
{
    /// <summary>
    /// All tracking state for commands, error counts and OTA transfers lives in DataTables on this
    /// instance and exists only in memory for the life of the process.
    /// </summary>
    public class ZENTAVEX_Service : ServiceBase
    {
        /// <summary>
        /// Main packet queue, named by the QueueName setting; the deadlock branches of all three
        /// receive handlers put messages back onto this queue.
        /// </summary>
        MessageQueue packetQueue = null;
        /// <summary>
        /// Second packet queue, named by tkQueueName; OnStart creates only the main queue when it
        /// is absent, so this one must already exist.
        /// </summary>
        MessageQueue tkPacketQueue = null;
        /// <summary>
        /// Third packet queue, named by rtQueueName; like the second queue, it is opened but never
        /// created by OnStart.
        /// </summary>
        MessageQueue rtPacketQueue = null;
        /// <summary>
        /// Message number handed to SendMessageToDCL for non-OTA commands; it is only advanced
        /// inside ProcessIncomingNotification, which runs under the instance lock.
        /// </summary>
        int messageCounter = 0;
        /// <summary>
        /// Holds one row per box that has a pending outgoing command. BoxID is the primary key, so
        /// adding a second row for the same box throws ConstraintException, which is why
        /// CheckExisisting must clear or reject first. Times are UTC strings in dd/MM/yyyy hh:mm:ss
        /// tt.
        /// </summary>
        DataTable messagesSent = null;
        /// <summary>
        /// Per-box error packet counters with a one-minute window, used by
        /// CheckBoxErrorPacketsCount to limit alert mails.
        /// </summary>
        DataTable notificationsSent = null;
        string protocolName = string.Empty;
        private static readonly ILog log = LogManager.GetLogger("LogMessages");
        /// <summary>
        /// When true, the queue handlers stop calling BeginReceive again and
        /// ProcessIncomingNotification closes the WCF host after its call.
        /// </summary>
        bool canStop = false;
        /// <summary>
        /// Set by OnStart when MSMQ is not installed or will not start; in that case OnStart skips
        /// the queues, the listener and both processing timers, and mails errorMessage instead.
        /// </summary>
        bool isError = false;
        string errorMessage = string.Empty;
        /// <summary>
        /// Compared with a queue length in TriggerMessageCountEmail to tell whether a band has
        /// already been reported.
        /// </summary>
        private int qmessageCount = 0;
        /// <summary>
        /// qmessageCountLimit is the base of the queue-length mail bands; errorPacketsLimit is how
        /// many error packets a box may log in one minute before a mail goes out.
        /// </summary>
        int qmessageCountLimit = 0, errorPacketsLimit = 0;

        /// <summary>
        /// WCF host for CommunicateToSLS; StartSLSListener closes any previous host before opening
        /// a new one.
        /// </summary>
        ServiceHost serviceHost = null;
        /// <summary>
        /// Ticks every second to retry or abort OTA steps whose ExpectedDateTime has passed.
        /// </summary>
        System.Timers.Timer otaProcessor;
        /// <summary>
        /// One row per box with an OTA transfer in progress, keyed by BoxID. SeqNo is the chunk
        /// waiting for its reply, RetryCounter counts resends of that chunk, and ExpectedDateTime
        /// (UTC, 20 seconds after each send) marks when the reply counts as late. All columns are
        /// string typed, so numbers are converted on every read.
        /// </summary>
        DataTable otaCommandsSent = null;
        Stopwatch otaProcessingTime = null;
        /// <summary>
        /// Separate log4net logger that receives the raw text of packets whose database write
        /// failed, wrapped in &lt;string&gt; tags.
        /// </summary>
        private static readonly ILog errorPacketsLog = LogManager.GetLogger("LogErrorPackets");
        System.Timers.Timer synchronizeTimer;
        System.Timers.Timer heartBeatTimer;
        /// <summary>
        /// Local time of the last queue packet or WCF call; the heartbeat logs how long ago it was.
        /// </summary>
        private DateTime lastMessageDateTime = System.DateTime.Now;
        /// <summary>
        /// Chunks of OTA files for all boxes, one row per chunk, keyed by the auto-incrementing
        /// AutoID so a row picked through DefaultView can be found again in the table. Methods
        /// select rows by setting DefaultView.RowFilter to BoxID and SeqNo and clear the filter
        /// afterwards, because other methods read the same view.
        /// </summary>
        DataTable dtOtaFileContent;
        /// <summary>
        /// Status bytes from the last matched OTA reply; StopOTAProcess reads it to choose the
        /// sequence value it stores and then resets it to null.
        /// </summary>
        private string OTAResponseError = null;
        /// <summary>
        /// A value of 1 makes the first two queue handlers log every received message body.
        /// </summary>
        private int IsDetLog = 0;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Reads the limits from appSettings and builds the tracking tables. MessageQueueLimit,
        /// ErrorPacketsLimit and EnableDetailLog must be present and numeric. A missing key makes
        /// ToString throw NullReferenceException and a non-number makes Convert.ToInt32 throw
        /// FormatException, so the service object is never created.
        /// </summary>
        public ZENTAVEX_Service()
        {
            InitializeComponent();
            protocolName = ConfigurationManager.AppSettings["ProtocolName"];
            qmessageCountLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MessageQueueLimit"].ToString());
            errorPacketsLimit = Convert.ToInt32(ConfigurationManager.AppSettings["ErrorPacketsLimit"].ToString());
            IsDetLog = Convert.ToInt32(ConfigurationManager.AppSettings["EnableDetailLog"].ToString());
            // Columns added without a type are string columns, so every value in this table,
            // including times and ports, is stored as text.
            messagesSent = new DataTable("Messages_Sent_To_Device");
            messagesSent.Columns.Add(new DataColumn("BoxID"));
            messagesSent.Columns.Add(new DataColumn("UserID"));
            messagesSent.Columns.Add(new DataColumn("IP"));
            messagesSent.Columns.Add(new DataColumn("Port"));
            messagesSent.Columns.Add(new DataColumn("SentDateTime"));
            messagesSent.Columns.Add(new DataColumn("ExpectedDateTime"));
            messagesSent.Columns.Add(new DataColumn("Command"));
            // The third argument true makes BoxID the primary key, which is what makes
            // Rows.Find(boxId) work and limits the table to one row per box.
            messagesSent.Constraints.Add("Pk_Messages", messagesSent.Columns["BoxID"], true);

            notificationsSent = new DataTable("BoxNotifications");
            notificationsSent.Columns.Add(new DataColumn("BoxID"));
            notificationsSent.Columns.Add(new DataColumn("NotificationCount"));
            notificationsSent.Columns.Add(new DataColumn("IsEmailSent"));
            notificationsSent.Columns.Add(new DataColumn("DateTime"));
            notificationsSent.Columns.Add(new DataColumn("ExpectedDateTime"));
            notificationsSent.Constraints.Add("Pk_Messages", notificationsSent.Columns["BoxID"], true);

            otaCommandsSent = new DataTable("OTACommands");
            otaCommandsSent.Columns.Add(new DataColumn("BoxID"));
            otaCommandsSent.Columns.Add(new DataColumn("HexFilePath"));
            otaCommandsSent.Columns.Add(new DataColumn("SeqNo"));
            otaCommandsSent.Columns.Add(new DataColumn("RetryCounter"));
            otaCommandsSent.Columns.Add(new DataColumn("DeviceIP"));
            otaCommandsSent.Columns.Add(new DataColumn("PortNumber"));
            otaCommandsSent.Columns.Add(new DataColumn("SentDateTime"));
            otaCommandsSent.Columns.Add(new DataColumn("ExpectedDateTime"));

            otaCommandsSent.Constraints.Add("Pk_Messages", otaCommandsSent.Columns["BoxID"], true);

            // AutoID starts at 1 and steps by 1, giving every chunk a unique key even when several
            // boxes have rows with the same SeqNo.
            dtOtaFileContent = new DataTable();
            DataColumn column = new DataColumn("AutoID",
                          System.Type.GetType("System.Int64"));

            column.AutoIncrement = true;
            column.AutoIncrementSeed = 1;
            column.AutoIncrementStep = 1;

            dtOtaFileContent.Columns.Add(column);

            dtOtaFileContent.Columns.Add(new DataColumn("SeqNo", typeof(int)));
            dtOtaFileContent.Columns.Add(new DataColumn("BoxID"));
            dtOtaFileContent.Columns.Add(new DataColumn("Content", typeof(string)));
            // CanSend and IsSent are real bool columns; IsSent defaults to false, so a newly added
            // chunk counts as not yet queued.
            dtOtaFileContent.Columns.Add(new DataColumn("CanSend", typeof(bool)));
            dtOtaFileContent.Columns.Add(new DataColumn("IsSent", typeof(bool)));
            dtOtaFileContent.Constraints.Add("Pk_Messages", dtOtaFileContent.Columns["AutoID"], true);
            dtOtaFileContent.Columns["IsSent"].DefaultValue = false;
        }

        /// <summary>
        /// Starts in a fixed order: mail the start notice, make sure the MSMQ Windows service runs,
        /// open the three packet queues and begin their first asynchronous receive, open the WCF
        /// host, then start the heartbeat and OTA timers. An exception stops the sequence where it
        /// happened and is mailed and logged. Because it is caught here, OnStart returns normally
        /// and the later steps stay unstarted.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {

                // The stopped-service template is reused for the start notice; only the <#User#>
                // and <#Message#> placeholders are filled. If the template cannot be read,
                // GetFileContent returns an empty string and the mail body is empty.
                StringBuilder stfc = new StringBuilder(GetFileContent("\\ServiceStoppedTemplate.txt"));
                stfc.Replace("<#User#>", "All");
                stfc.Replace("<#Message#>", "The SLS Service in the System " + System.Net.Dns.GetHostName() + " has been started at " + DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss tt") + ".");
                try
                { TriggerMail(stfc.ToString(), "CYRIVIO | SLS Service - PoC | Info | Service Started", ConfigurationManager.AppSettings["EmailList"], null); }
                catch (Exception ex)
                { log.Info("SLS Service - PoC Service Started mail not triggered due to " + ex.Message.ToString()); }

                // GetSpecifiedService compares against the upper-cased service name, so the
                // argument has to be written in upper case, as MSMQ is.
                ServiceController windowsService = GetSpecifiedService("MSMQ");
               
                if (windowsService == null)
                {
                    log.Error("The Message Queue Service is not installed.");
                    errorMessage = "Messsage Queue Not Installed";
                    isError = true;
                }
                else
                {
                    log.Info("Got the MSMQ Service.");
                    log.Info("Status of the MSMQ : " + windowsService.Status.ToString());
                    log.Info("Status of the MSMQ : " + windowsService.Status.ToString());
                    // WaitForStatus without a timeout blocks OnStart until MSMQ reports Running.
                    if (windowsService.Status != ServiceControllerStatus.Running)
                    {
                        log.Info("MSMQ not started. Trying to start");
                        try
                        {
                            windowsService.Start(); log.Info("Waiting for status change.");
                            windowsService.WaitForStatus(ServiceControllerStatus.Running);
                        }
                        catch (System.ServiceProcess.TimeoutException tex) { isError = true; errorMessage = "Unable to start the service"; log.Error("Error in starting the MSMQ service : " + tex.Message); }
                        catch (Exception ex) { isError = true; errorMessage = ex.Message; log.Error("Error in starting the MSMQ service : " + ex.Message); }
                    }
                }
               
                if (!isError)
                {
                    // Only the main queue is created when absent, at
                    // QueuingSystem\private$\QueueName; the other two queues are opened as they
                    // stand.
                    if (!MessageQueue.Exists(ConfigurationManager.AppSettings["QueuingSystem"] + @"\private$\" + ConfigurationManager.AppSettings["QueueName"]))
                    {
                        //We use non transactional since we do not have ability to get participate in external transaction when our queue trasanctional (read more about it at "System.Messaging.MessageQueue.BeginPeek() Vs BeginReceive()")

                        MessageQueue.Create(ConfigurationManager.AppSettings["QueuingSystem"] + @"\private$\" + ConfigurationManager.AppSettings["QueueName"], false); 
                    }

                    // A DIRECT=OS format name opens the private queue by machine and name without
                    // a directory lookup.
                    packetQueue = new MessageQueue("FormatName:DIRECT=OS:" + ConfigurationManager.AppSettings["QueuingSystem"] + @"\private$\" + ConfigurationManager.AppSettings["QueueName"]);
                    log.Info(" Queue name279 " + ConfigurationManager.AppSettings["QueueName"].ToString());
                    // SetAll makes the handlers receive every message property, including the
                    // Priority and Label they branch and log on. The formatter reads bodies as
                    // XML-serialized strings, so senders must write string bodies the same way.
                    packetQueue.MessageReadPropertyFilter.SetAll();
                    packetQueue.Formatter = new XmlMessageFormatter(new Type[] { typeof(string) });
                    // Grants Everyone write access so other processes can post packets; this
                    // service only reads from the queue.
                    packetQueue.SetPermissions("Everyone", MessageQueueAccessRights.WriteMessage);


                    // Each handler run processes one message and calls BeginReceive again in its
                    // finally block. This first BeginReceive starts that chain; if a run ever
                    // skipped the re-arm, the queue would stop being read.
                    packetQueue.ReceiveCompleted +=new ReceiveCompletedEventHandler(packetQueue_ReceiveCompleted);
                    if (!canStop)
                    {
                        packetQueue.BeginReceive();
                    }

                    tkPacketQueue = new MessageQueue("FormatName:DIRECT=OS:" + ConfigurationManager.AppSettings["QueuingSystem"] + @"\private$\" + ConfigurationManager.AppSettings["tkQueueName"]);
                    log.Info(" Queue name297 " + ConfigurationManager.AppSettings["tkQueueName"].ToString());
                    tkPacketQueue.MessageReadPropertyFilter.SetAll();
                    tkPacketQueue.Formatter = new XmlMessageFormatter(new Type[] { typeof(string) });
                    tkPacketQueue.SetPermissions("Everyone", MessageQueueAccessRights.WriteMessage); 

                    tkPacketQueue.ReceiveCompleted += new ReceiveCompletedEventHandler(tkPacketQueue_ReceiveCompleted);
                    if (!canStop)
                    {
                        tkPacketQueue.BeginReceive();
                    }

                    rtPacketQueue = new MessageQueue("FormatName:DIRECT=OS:" + ConfigurationManager.AppSettings["QueuingSystem"] + @"\private$\" + ConfigurationManager.AppSettings["rtQueueName"]);
                    log.Info(" Queue name298 " + ConfigurationManager.AppSettings["rtQueueName"].ToString());
                    rtPacketQueue.MessageReadPropertyFilter.SetAll();
                    rtPacketQueue.Formatter = new XmlMessageFormatter(new Type[] { typeof(string) });
                    rtPacketQueue.SetPermissions("Everyone", MessageQueueAccessRights.WriteMessage);
                    rtPacketQueue.ReceiveCompleted += new ReceiveCompletedEventHandler(rtPacketQueue_ReceiveCompleted);
                    if (!canStop)
                    {
                        rtPacketQueue.BeginReceive();
                    }


                    // Opens the WCF endpoint through which outgoing commands and IP updates reach
                    // this service.
                    StartSLSListener();

                    heartBeatTimer = new System.Timers.Timer();
                    // TmrInterval is in milliseconds; without it the heartbeat runs every 300000
                    // ms, that is, every five minutes.
                    if (ConfigurationManager.AppSettings["TmrInterval"] != null) 
                    {
                        heartBeatTimer.Interval = Convert.ToDouble(ConfigurationManager.AppSettings["TmrInterval"].ToString());
                        log.Info("heartBeatTimer.Interval." + Convert.ToDouble(ConfigurationManager.AppSettings["TmrInterval"].ToString()));
                    }
                    else
                    {
                        heartBeatTimer.Interval = 300000;

                    }
                    heartBeatTimer.Elapsed += new ElapsedEventHandler(heartBeatTimer_Elapsed);
                    heartBeatTimer.Enabled = true;
                    heartBeatTimer.Start();

                    // Ticks every 1000 ms; the handler stops the timer while it works and restarts
                    // it in finally, so ticks never overlap.
                    otaProcessor = new System.Timers.Timer();
                    otaProcessor.Interval = 1000;
                    otaProcessor.Elapsed += new ElapsedEventHandler(otaProcessor_Elapsed);
                    otaProcessor.Start();
                }
                else
                {
                    // After an MSMQ failure nothing else is started: the error is mailed and the
                    // synchronizer timer is set to fire 10 seconds later.
                    SendEmailOnError(errorMessage);
                    synchronizeTimer = new System.Timers.Timer();
                    synchronizeTimer.Interval = 10000;
                    synchronizeTimer.Elapsed += new ElapsedEventHandler(SynchronizeTimerTick);
                    synchronizeTimer.Start();
                    log.Info("Started the synchronizer timer.");                    
                }
            }
            catch (MessageQueueException mqEx) 
            {
                SendEmailOnError("Error in accessing the queue.\n Contact your System Support : " + mqEx.Message);
                log.ErrorFormat("Error in accessing the queue.\n Contact your System Support : {0}", mqEx.Message); 
            }
            catch (Exception ex) 
            { 
                SendEmailOnError("Error in Processing : " + ex.Message); 
                log.ErrorFormat("Error in Processing : {0}", ex.Message); 
            }

        }
        /// <summary>
        /// Fills the error template with the host name and the given text and mails it to
        /// EmailList. Failures inside TriggerMail are logged there and not rethrown, so callers use
        /// this method freely from their own catch blocks.
        /// </summary>
        private void SendEmailOnError(string errorMessage)
        {
            StringBuilder stfc = new StringBuilder();
            stfc = new StringBuilder(GetFileContent("\\Service_Error_Template.txt"));
            stfc.Replace("<#User#>", "All");
            stfc.Replace("<#Message#>", "Error in SLS Service in the system " + System.Net.Dns.GetHostName() + " : " + errorMessage);
            try
            { TriggerMail(stfc.ToString(), "SLS Service Error - Poc", ConfigurationManager.AppSettings["EmailList"], null); }
            catch (Exception ex)
            { log.Info("SLS Service - PoC Service Error mail not triggered due to " + ex.Message.ToString()); }
        }

        /// <summary>
        /// Stops the timer and logs the time since lastMessageDateTime as days and h:m:s, then
        /// restarts the timer in finally, so the next tick comes one full interval after this one
        /// ends. Example: a last message 1 day, 2 hours, 3 minutes and 4 seconds ago is logged as
        /// "1 days 2:3:4", with no zero padding.
        /// </summary>
        private void heartBeatTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            heartBeatTimer.Stop();
            

            log.Info("heartbeat timer Stopped at " + DateTime.Now); 
            try
            {
                TimeSpan ts = System.DateTime.Now - lastMessageDateTime;
                log.Info("No actions for the past : " + ts.Days + " days " + ts.Hours + ":" + ts.Minutes + ":" + ts.Seconds);
            }
            catch (Exception ex)
            {
                SendEmailOnError("Error in heartbeat : " + ex.Message);

                log.Info("Error in heartbeat : " +  ex.Message);
                heartBeatTimer.Enabled = true;
                heartBeatTimer.Start();
            }
            finally
            {
                heartBeatTimer.Enabled = true;
                heartBeatTimer.Start();
                log.Info("heartbeat timer Started at " + DateTime.Now);
            }
        }
        /// <summary>
        /// Stops the synchronizer timer on its first tick, so it fires only once after an MSMQ
        /// start failure.
        /// </summary>
        private void SynchronizeTimerTick(object sender, ElapsedEventArgs e)
        {
            try
            {
                synchronizeTimer.Stop();
            }
            catch(Exception ex)
            {
                SendEmailOnError("Error in timer : " + ex.Message);
                log.Error("Error in timer : " + ex.Message); 
                heartBeatTimer.Enabled = true;
                heartBeatTimer.Start();
            }
        }
        /// <summary>
        /// Lists the services on the local host and returns the first whose name, upper-cased with
        /// the invariant culture, equals serviceName exactly, so a lower-case argument never
        /// matches. Returns null both when nothing matches and when listing fails; the failure case
        /// also mails the error.
        /// </summary>
        public ServiceController GetSpecifiedService(string serviceName)
        {
            try
            {
                ServiceController[] services = ServiceController.GetServices(System.Net.Dns.GetHostName());
               
                foreach (ServiceController service in services)
                {
                    if (service.ServiceName.ToUpper(CultureInfo.InvariantCulture).Equals(serviceName))
                    { return service; }
                }
                log.Error("No Service found with the name : " + serviceName + " Returning null");
                return null;
            }
            catch (Exception ex) 
            {
                SendEmailOnError("Error : " + ex); 
                log.ErrorFormat("Error : {0}", ex); 
                if (heartBeatTimer != null)
                {
                    heartBeatTimer.Enabled = true;
                    heartBeatTimer.Start();
                }
                return null; 


            }
        }

        /// <summary>
        /// Reads the whole file found by appending fileName to the application base directory with
        /// plain string concatenation, which is why callers pass names starting with a backslash.
        /// On any error it mails and logs, then returns an empty string, so template callers go on
        /// to send an empty body.
        /// </summary>
        public string GetFileContent(string fileName)
        {
            try
            {
                FileStream file = new FileStream(AppDomain.CurrentDomain.BaseDirectory + fileName, FileMode.Open, FileAccess.Read);
                StreamReader sReader = new StreamReader(file);

                string fileContent = sReader.ReadToEnd();
                sReader.Close();
                sReader.Dispose();
                sReader = null;
                file.Close();
                file.Dispose();
                file = null;

                return fileContent;
            }
            catch (Exception ex) { SendEmailOnError("Error in reading file : " + fileName + " - " + ex.Message); log.ErrorFormat("Error in reading file : " + fileName + " - " + ex.Message); if (heartBeatTimer != null) { heartBeatTimer.Enabled = true; heartBeatTimer.Start(); } return string.Empty; }
        }

        /// <summary>
        /// Sends one HTML mail through the SMTP server and port from ExchangeServer and
        /// PortForEmail, logged in with the configured credential and sent from DefaultFromAddress.
        /// toAddresses goes through MailAddressCollection.Add, which accepts a comma-separated
        /// list. Every exception, including bad configuration values, is logged and swallowed, so
        /// the try/catch wrappers around calls to this method never see mail failures.
        /// </summary>
        public void TriggerMail(string bodyContent, string subject, string toAddresses, System.Net.Mail.Attachment attachment)
        {
            try
            {
                
                // PortForEmail must be numeric; a missing or invalid value throws inside the try
                // and is only logged.
                SmtpClient smtpClient = new SmtpClient(ConfigurationManager.AppSettings["ExchangeServer"], Convert.ToInt32(ConfigurationManager.AppSettings["PortForEmail"].ToString()));
                smtpClient.Credentials = new NetworkCredential(ConfigurationManager.AppSettings["LoginCredentialUserName"].ToString(), ConfigurationManager.AppSettings["LoginCredentialPassword"].ToString());
                MailMessage oMessage = new MailMessage();
                oMessage.Body = bodyContent;
                oMessage.IsBodyHtml = true;
                oMessage.Subject = subject;
                oMessage.From = new MailAddress(ConfigurationManager.AppSettings["DefaultFromAddress"].ToString());
                oMessage.To.Add(toAddresses);
                if (attachment != null)
                {
                    oMessage.Attachments.Add(attachment);
                }
                // Send blocks until the server accepts or rejects the message, so a slow server
                // delays the calling thread.
                smtpClient.Send(oMessage);
                oMessage.Dispose();
                smtpClient.Dispose();
                oMessage = null;
            }
            catch (Exception ex) { log.Error("Error in SLS Service: " + ex.Message); if (heartBeatTimer != null) { heartBeatTimer.Enabled = true; heartBeatTimer.Start(); } }
        }

        /// <summary>
        /// Replaces any open host with a new ServiceHost for CommunicateToSLS and subscribes to its
        /// two static events. Because the events are static, each call adds another pair of
        /// handlers; OnStart calls this method once. Failures are mailed and logged, and the
        /// service carries on without the listener.
        /// </summary>
        private void StartSLSListener()
        {
            if (serviceHost != null)
            {
                serviceHost.Close();
            }

            try
            {
                NetTcpBinding binding = new NetTcpBinding();
                binding.PortSharingEnabled = true;
                binding.CloseTimeout = new TimeSpan(0, 10, 10);
                binding.OpenTimeout = new TimeSpan(0, 10, 10);
                binding.ReceiveTimeout = new TimeSpan(0, 10, 10);
                serviceHost = new ServiceHost(typeof(CommunicateToSLS));
                serviceHost.Open();
                CommunicateToSLS.ProcessIncomingEvent += new EventHandler<IncomingMessageEventArgs>(CommunicateToSLS_ProcessIncomingEvent);
                CommunicateToSLS.IPUpdateEvent += new EventHandler<IPUpdateEventArgs>(CommunicateToSLS_IPUpdateEvent);
                log.Info("PoC SLS Service - Started the service host");
            }
            catch (Exception ex) { SendEmailOnError("Error in starting the service host : " + ex.Message); log.Error("Error in starting the service host : " + ex.Message); if (heartBeatTimer != null) { heartBeatTimer.Enabled = true; heartBeatTimer.Start(); } }
        }

        /// <summary>
        /// Handles an IP-update packet delivered through the WCF host instead of a queue. It parses
        /// the packet, stores it as a plain packet (not High priority, not an acknowledgement) and
        /// logs the session in the same form the queue handlers use. If the parsed table lacks
        /// boxID, seqN or msg, ToString throws and the exception leaves this handler.
        /// </summary>
        private void CommunicateToSLS_IPUpdateEvent(object sender, IPUpdateEventArgs e)
        {
            // Counts as activity for the heartbeat log.
            lastMessageDateTime = System.DateTime.Now;
            String spValue = e.IPPacketMessage.ToString();

            log.InfoFormat("DCL Message = " + spValue.ToString());

            ParsePacketInformation parser = new ParsePacketInformation();
            Hashtable ht = new ParsePacketInformation().GetDataInPacket(spValue);

            log.InfoFormat("CommSession( boxID = {0}, userID = 0, ProtocolType = {1})", new object[] { ht["boxID"].ToString(), protocolName });
            log.InfoFormat("{0}.ProcessMessage( BoxID = {1}, SeqNo = {2}, Type = {3} )", protocolName, ht["boxID"].ToString(), ht["seqN"].ToString(), ht["msg"].ToString());

            string message = parser.LogMessagesInDatabase(false, ht, log, false);

            // When the packet has no origTime, the log line shows the current UTC time instead.
            log.InfoFormat("Deleting message boxId={0} origDateTime={1} msgType={2}",ht["boxID"].ToString(),(ht["origTime"] == null?DateTime.Now.ToUniversalTime().ToString("dd/MM/yyyy-h.mm.ss.tt"):ht["origTime"].ToString()),ht["msg"].ToString());
            log.InfoFormat("EndSession( BoxID={0}, UserId=0)", ht["boxID"].ToString());
            log.Info("Processed the IPUpdate which is givien by DCL directly.");
            parser.Dispose();
        }

        /// <summary>
        /// Runs the command text through ProcessIncomingNotification and stores the reply on the
        /// sender. The sender must be the CommunicateToSLS instance raising the event, or the cast
        /// throws.
        /// </summary>
        private void CommunicateToSLS_ProcessIncomingEvent(object sender, IncomingMessageEventArgs e)
        {
            lastMessageDateTime = System.DateTime.Now;
            CommunicateToSLS oCommunication = (CommunicateToSLS)sender;
            log.Info("CommunicateToSLS_ProcessIncomingEvent." + lastMessageDateTime);
            log.Info("StartProcessIncomingNotification." + e.dataToBeProcessed);
            oCommunication.messageTobeReturned = ProcessIncomingNotification(e.dataToBeProcessed);
            log.Info("EndProcessIncomingNotification." + oCommunication.messageTobeReturned.ToString());
        }

        /// <summary>
        /// Parses one outgoing command and returns the reply text for the WCF caller. If the box
        /// already has an OTA transfer, the command either aborts it ("FF DD") or is checked
        /// against the database OTA start time, which can clear the transfer or reject the command.
        /// Otherwise CheckExisisting allows one pending command per box; an OTA command then
        /// prepares chunks and sends the first, and any other command is queued to DCL and logged.
        /// The Synchronized attribute runs this one call at a time with the other locked methods.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public StringBuilder ProcessIncomingNotification(string dataFromPacket)
        {
            StringBuilder messageFromSLSService = new StringBuilder();
            string commandReceived = string.Empty;
            string deviceID = string.Empty;

            try
            {
                // The constructor parses dataFromPacket; on a parse error its ErrorMessage becomes
                // the reply at once.
                SendMessageToDCL sendMessageToDCL = new SendMessageToDCL(dataFromPacket);
                if (sendMessageToDCL.HasError)
                {
                    log.Error("Unable to process : " + dataFromPacket + " - " + sendMessageToDCL.ErrorMessage);
                    return sendMessageToDCL.ErrorMessage;
                }
                commandReceived = sendMessageToDCL.CommandInformation["Message"].ToString();
                deviceID = sendMessageToDCL.CommandInformation["DeviceID"].ToString();
                // A non-null row from the BoxID key means an OTA transfer for this box is still in
                // progress.
                DataRow rowOfOTACommand = otaCommandsSent.Rows.Find(deviceID);
                if (rowOfOTACommand != null)
                {
                   
                    
                    // A commandToDevice of "FF DD" aborts the running transfer with
                    // acknowledgement type "6" and answers Success.
                    if (sendMessageToDCL.commandToDevice.Equals("FF DD"))
                    {
                        StopOTAProcess(true, "6", deviceID);
                        messageFromSLSService.Append("Success");
                        log.Info(messageFromSLSService.ToString());
                    }
                    else
                    {
                        // Any other command is judged against the row from GetOTASentTime. The
                        // current UTC time is compared with StartTime plus OTAExpiryTime minutes,
                        // or 40 minutes when that key is empty. When StartTime is empty or BoxId
                        // differs, no branch below runs and the reply stays empty.
                        DataAccess oDataAccess = new DataAccess();
                        DataTable dt = oDataAccess.GetOTASentTime(deviceID);
                        if (dt.Rows.Count > 0)
                        {
                            if (!string.IsNullOrEmpty(dt.Rows[0]["StartTime"].ToString()) && dt.Rows[0]["BoxId"].ToString() == deviceID)
                            {
                                log.Info("Database Ack:" + dt.Rows[0]["Ack"].ToString());
                                DateTime dateTime = DateTime.Now;
                                DateTime currentDateTime = dateTime.ToUniversalTime();
                                dateTime = Convert.ToDateTime(dt.Rows[0]["StartTime"].ToString());
                                // First case: still inside the expiry window and the row has a
                                // non-empty Ack. The box's rows in otaCommandsSent, messagesSent
                                // and dtOtaFileContent are dropped without sending anything to the
                                // device, and the reply stays empty. Example: StartTime 10:00 with
                                // expiry 40 and a command at 10:25 UTC lands here when Ack is set.
                                if (currentDateTime <= dateTime.AddMinutes(string.IsNullOrEmpty(ConfigurationSettings.AppSettings["OTAExpiryTime"]) ? 40 : Convert.ToInt32(ConfigurationSettings.AppSettings["OTAExpiryTime"].ToString())) && (dt.Rows[0]["Ack"].ToString() != null && dt.Rows[0]["Ack"].ToString() != string.Empty))
                                {
                                    log.Info("Aborting the OTA process for Boxid - " + deviceID.ToString() + " due to Timeout expired");                                  
                                    otaCommandsSent.Rows.Remove(rowOfOTACommand);
                                    otaCommandsSent.AcceptChanges();
                                    log.Info("695 otaCommandsSent row count - " + otaCommandsSent.Rows.Count);
                                    DataRow oMessageSentRow = messagesSent.Rows.Find(deviceID);
                                    if (oMessageSentRow != null)
                                    {
                                        messagesSent.Rows.Remove(oMessageSentRow);
                                        messagesSent.AcceptChanges();
                                    }
                                    // Rebuilds the chunk table without this box. ToTable copies
                                    // only the rows the filter keeps into a new table that has no
                                    // primary key, so the key on AutoID is added again for later
                                    // Rows.Find calls.
                                    dtOtaFileContent.DefaultView.RowFilter = "BoxID not in(" + deviceID.ToString() + ")";
                                    dtOtaFileContent = dtOtaFileContent.DefaultView.ToTable();
                                    dtOtaFileContent.DefaultView.RowFilter = string.Empty;
                                    dtOtaFileContent.Constraints.Add("Pk_Messages", dtOtaFileContent.Columns["AutoID"], true);
                                    dtOtaFileContent.AcceptChanges();
                                }
                                else
                                {                                   
                                    // Second case: the window has passed (now at or after
                                    // StartTime plus the expiry minutes) and BoxId matches, so the
                                    // transfer state is dropped the same way. With StartTime 10:00
                                    // and expiry 40, a command at 10:41 UTC lands here, while one
                                    // at 10:25 without an Ack gets the "already another upgrade"
                                    // reply.
                                    dateTime = System.DateTime.Now;
                                    currentDateTime = dateTime.ToUniversalTime();
                                    dateTime = Convert.ToDateTime(dt.Rows[0]["StartTime"].ToString());
                                    if (currentDateTime >= dateTime.AddMinutes(string.IsNullOrEmpty(ConfigurationSettings.AppSettings["OTAExpiryTime"]) ? 40 : Convert.ToInt32(ConfigurationSettings.AppSettings["OTAExpiryTime"].ToString())) && dt.Rows[0]["BoxId"].ToString() == deviceID)
                                    {
                                        log.Info("Aborting the OTA process for Boxid - " + deviceID.ToString() + " due to Timeout expired");
                                        otaCommandsSent.Rows.Remove(rowOfOTACommand);
                                        otaCommandsSent.AcceptChanges();
                                        DataRow oMessageSentRow = messagesSent.Rows.Find(deviceID);
                                        if (oMessageSentRow != null)
                                        {
                                            messagesSent.Rows.Remove(oMessageSentRow);
                                            messagesSent.AcceptChanges();
                                        }
                                        dtOtaFileContent.DefaultView.RowFilter = "BoxID not in(" + deviceID.ToString() + ")";
                                        dtOtaFileContent = dtOtaFileContent.DefaultView.ToTable();
                                        dtOtaFileContent.DefaultView.RowFilter = string.Empty;
                                        dtOtaFileContent.Constraints.Add("Pk_Messages", dtOtaFileContent.Columns["AutoID"], true);
                                        dtOtaFileContent.AcceptChanges();
                                    }
                                    else
                                    {                                        
                                        messageFromSLSService.Append("Already another upgrade process is going on. So unable to process this now");
                                        log.Error(messageFromSLSService.ToString());
                                    }
                                }
                            }
                        }
                        else
                        {
                            // No database row exists for the box, so the in-memory transfer is
                            // treated as stale and all its rows are dropped.
                            log.Info("ProcessIncomingNotification Database Ack : Removing the otaCommandToDevice from otaCommandsSent Datatable");
                            otaCommandsSent.Rows.Remove(rowOfOTACommand);
                            otaCommandsSent.AcceptChanges();
                            DataRow oMessageSentRow = messagesSent.Rows.Find(deviceID);
                            if (oMessageSentRow != null)
                            {
                                messagesSent.Rows.Remove(oMessageSentRow);
                                messagesSent.AcceptChanges();
                            }
                            dtOtaFileContent.DefaultView.RowFilter = "BoxID not in(" + deviceID.ToString() + ")";
                            dtOtaFileContent = dtOtaFileContent.DefaultView.ToTable();
                            dtOtaFileContent.DefaultView.RowFilter = string.Empty;
                            dtOtaFileContent.Constraints.Add("Pk_Messages", dtOtaFileContent.Columns["AutoID"], true);
                            dtOtaFileContent.AcceptChanges();
                        }
                    }
                }
                else
                {
                    // With no transfer in progress, CheckExisisting returns false while an earlier
                    // command to this box still waits for its ack; for an allowed non-OTA command
                    // it also records the new command in messagesSent.
                    if (CheckExisisting(sendMessageToDCL))
                    {
                        if (sendMessageToDCL.CommandInformation["Message"].ToString().Equals("OTA"))
                        { 
                            OTAProcessing otaProcessing = new OTAProcessing();
                            // Param is split on both ':' and ',', so a colon inside the file path
                            // has to arrive as "@@" and is turned back into ':' below;
                            // parameters[1] is the path. Example: a second field of C@@\fw\a.hex
                            // gives the path C:\fw\a.hex.
                            string[] parameters = sendMessageToDCL.CommandInformation["Param"].ToString().Split(new char[] { ':', ',' });
                            string boxID = string.Empty;
                            int devicePortNumber = 0;
                            int otaSeqCount = 0;
                            DataAccess otaSeq = new DataAccess();
                            DataSet seqNolastsent = otaSeq.GetOTASeqNo(deviceID, "0", "S");
                            // Reads the sequence value stored for the box with mode "S"; null,
                            // empty or whitespace counts as 0, which loads every chunk.
                            otaSeqCount = Convert.ToInt32(string.IsNullOrEmpty(seqNolastsent.Tables[0].Rows[0]["OTASeqNoLastpdated"].ToString()) ? 0 : string.IsNullOrWhiteSpace(seqNolastsent.Tables[0].Rows[0]["OTASeqNoLastpdated"].ToString()) ? 0 : seqNolastsent.Tables[0].Rows[0]["OTASeqNoLastpdated"]);
                            boxID = sendMessageToDCL.CommandInformation["DeviceID"].ToString();
                            devicePortNumber = sendMessageToDCL.devicePortNumber;
                            IPAddress deviceIP = sendMessageToDCL.deviceIP;
                            log.InfoFormat("Going to upgrade the device : {0}", sendMessageToDCL.deviceID);
                            // UpgradeFirmware returns the file as a list of chunk strings; its
                            // HasError flag is only checked after the chunks have been loaded into
                            // the table.
                            List<StringBuilder> OTADataChunks = otaProcessing.UpgradeFirmware(parameters[1].Replace("@@", ":"), boxID, log, true);


                            log.Info("OTA file path - " + parameters[1]);
                            log.Info("OTA Process Device - " + boxID);
                            log.Info("No Of OTA Chunks Going to insert into dynamic tables - " + Convert.ToString(OTADataChunks.Count));
                            log.Info("otaSeqCount " + otaSeqCount.ToString());
                            // Chunk 0 and every chunk from otaSeqCount on are added with CanSend
                            // true; chunks 1 to otaSeqCount-1 are built but never added to the
                            // table. Example: 10 chunks with otaSeqCount 5 leave rows for SeqNo 0,
                            // 5, 6, 7, 8 and 9. SendOTAMessageToDCL later reaches SeqNo 1 to 4,
                            // finds no row for each and steps past them.
                            for (int i = 0; i < OTADataChunks.Count; i++)
                            {
                                DataRow dr = dtOtaFileContent.NewRow();
                                dr["SeqNo"] = i;
                                dr["BoxID"] = boxID;
                                dr["Content"] = OTADataChunks[i].ToString();
                                log.InfoFormat(OTADataChunks[i].ToString());
                                log.InfoFormat("");
                                if (i >= otaSeqCount || i==0) 
                                {
                                    dr["CanSend"] = true;
                                    dtOtaFileContent.Rows.Add(dr);
                                } 
                                else 
                                { 
                                    dr["CanSend"] = false; 
                                    dr["IsSent"] = true; 
                                }
                            }
                            if(dtOtaFileContent.Rows.Count>0)
                            log.Info("dtOtaFileContent insert view - " + dtOtaFileContent.Rows[0]["SeqNo"].ToString());
                            // On a chunking error the reply carries the OTAProcessing error and no
                            // transfer row is created.
                            if (otaProcessing.HasError)
                            {
                                messageFromSLSService.Append("Error : " + otaProcessing.ErrorMessage);
                                log.Error(messageFromSLSService.ToString());
                            }
                            else
                            {
                                log.InfoFormat("OTA - Adding Message to List");
                                // AddMessageToList records the OTA command with a 2400 second
                                // expiry. The transfer row starts at SeqNo 0 with no retries and
                                // keeps the device address for every later chunk.
                                AddMessageToList(sendMessageToDCL);
                                DataRow oNewRowOTA = otaCommandsSent.NewRow();
                                oNewRowOTA["BoxID"] = boxID;
                                oNewRowOTA["HexFilePath"] = parameters[1].Replace("@@", ":");
                                oNewRowOTA["SeqNo"] = 0;
                                oNewRowOTA["RetryCounter"] = 0;
                                oNewRowOTA["DeviceIP"] = deviceIP.ToString();
                                oNewRowOTA["PortNumber"] = devicePortNumber;
                                otaCommandsSent.Rows.Add(oNewRowOTA);
                                log.InfoFormat("OTA - Log in DB");
                                // LogInDB gets messageCounter without advancing it; only the
                                // non-OTA path below increments the counter.
                                sendMessageToDCL.LogInDB(messageCounter, false);
                                log.InfoFormat("Sending OTA Message to DCL");
                                // Sends chunk 0 right away; from here the device replies
                                // (CheckOTAAckOrResponse) and the OTA timer drive the transfer.
                                SendOTAMessageToDCL(false, boxID);
                                messageFromSLSService = sendMessageToDCL.HasError ? sendMessageToDCL.ErrorMessage : new StringBuilder("Success");
                            }
                            otaProcessing.Dispose();
                            otaProcessing = null;
                        }
                        else
                        {
                            // messageCounter++ passes the current value to the queue call and the
                            // incremented value to LogInDB: with the counter at 7, the queue call
                            // sees 7 and LogInDB sees 8.
                            sendMessageToDCL.SendMessageToDCLQueue(log, dataFromPacket, messageCounter++, false, 0, string.Empty, 0);
                            log.Info("Details to be inserted in the DB : " + sendMessageToDCL.CommandInformation["DeviceID"].ToString() + " - " + sendMessageToDCL.CommandInformation["Message"].ToString() + " - " + sendMessageToDCL.CommandInformation["IP"].ToString() + " - " + sendMessageToDCL.CommandInformation["Port"].ToString() + " - " + (sendMessageToDCL.CommandInformation["Param"] == null ? string.Empty : sendMessageToDCL.CommandInformation["Param"].ToString()));
                            sendMessageToDCL.LogInDB(messageCounter, false);
                            log.Info("Processed : " + dataFromPacket);
                            messageFromSLSService = sendMessageToDCL.HasError ? sendMessageToDCL.ErrorMessage : new StringBuilder("Success");
                        }
                    }
                    else
                    {
                        // Refused because an unexpired command to the same box is still pending;
                        // nothing is sent or recorded.
                        messageFromSLSService = new StringBuilder("Unable to process as already a command is under process.");
                        log.Error("Unable to process : " + dataFromPacket + " as already a command is under process.");
                    }
                }
                sendMessageToDCL.Dispose();
            }
            catch (Exception ex)
            {
                // The mail names the box and command only when the device id was already parsed.
                // If the failed command was OTA, the transfer is aborted with type "3", so its row
                // does not stay behind.
                SendEmailOnError((deviceID == string.Empty ? "" : "Box ID : " + deviceID + ", Command : '" + commandReceived + "', ") + "Error in receiving : " + ex.Message);
                if (commandReceived.Equals("OTA"))
                {
                    StopOTAProcess(true, "3", deviceID);
                    log.Error("OTA for the Device '" + deviceID + "' has been stopped due to an error");
                }
                log.Error("Error in receiving : " + ex.Message);
                messageFromSLSService = new StringBuilder("Error in processing : ");
                messageFromSLSService.Append(ex.Message);
                heartBeatTimer.Enabled = true;
                heartBeatTimer.Start();
            }
            finally
            {
                if (canStop)
                {
                    serviceHost.Close();
                }
            }

            return messageFromSLSService;
        }

        /// <summary>
        /// Handles a device reply to an OTA chunk, which arrives as space-separated hex bytes in a
        /// Highest-priority queue message. It matches the reply to the chunk for the box's current
        /// SeqNo and checks the OTA expiry window in the database. It then reads the two status
        /// bytes and calls SendOTAMessageToDCL, either to move to the next chunk (status 00 00) or
        /// to resend the current one. A reply for a box with no transfer row is only logged.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void CheckOTAAckOrResponse(string otaResponse)
        {
            // The box id is taken from bytes 1 to 3 of the reply, read as a little-endian 24-bit
            // number by ParseDeviceId.
            string deviceID = ParseDeviceId(otaResponse.TrimStart().TrimEnd());
            DataRow rowOfOTACommand = otaCommandsSent.Rows.Find(deviceID);
            if (rowOfOTACommand != null)
            {
                OTAProcessing otaProcessing = new OTAProcessing();
                IPAddress deviceIP;
                int devicePortNumber;
                int sequenceNumber;
                IPAddress.TryParse(rowOfOTACommand["DeviceIP"].ToString(), out deviceIP);
                devicePortNumber = Convert.ToInt32(rowOfOTACommand["PortNumber"].ToString());
                sequenceNumber = Convert.ToInt32(rowOfOTACommand["SeqNo"].ToString());
                // Picks the chunk row for the current SeqNo, with the box id placed into the
                // filter as a bare number. If no chunk row matches, Rows[0] throws and the receive
                // handler's catch logs and mails the error.
                dtOtaFileContent.DefaultView.RowFilter = "BoxID=" + deviceID.ToString() + " and SeqNo=" + sequenceNumber.ToString();
                log.Info("Seq-A" + sequenceNumber.ToString());
                string CanSend = dtOtaFileContent.DefaultView.ToTable().Rows[0]["CanSend"].ToString();
                log.InfoFormat("chk OTA_IN {0}:{1} -> <{2}> (Ack from device should)", deviceIP, devicePortNumber, otaResponse);
                string commandToCompare = dtOtaFileContent.DefaultView.ToTable().Rows[0]["Content"].ToString();
                // Each byte takes three characters ("AB "), so Substring(24, 5) is bytes 8 and 9
                // of the sent chunk and Substring(12, 5) is bytes 4 and 5 of the reply; equal
                // pairs tie the reply to this chunk. Text shorter than these offsets throws
                // ArgumentOutOfRangeException.
                commandToCompare = commandToCompare.Substring(24, 5);
                string otaResponseToCompare = otaResponse.Substring(12, 5);
                // isSuccess is passed to SendOTAMessageToDCL as isRetry: it stays true, meaning a
                // resend of the same chunk, unless the reply matches and reports 00 00.
                bool isSuccess = true;
                dtOtaFileContent.DefaultView.RowFilter = string.Empty;
                DataAccess oDataAccess = new DataAccess();
                DataTable dt = oDataAccess.GetOTASentTime(deviceID);
                // Expiry check against the database start time plus OTAExpiryTime minutes (default
                // 40). Either abort case calls StopOTAProcess with type "0", which removes the
                // transfer row, so the later UpdateOTAProcessTable and SendOTAMessageToDCL calls
                // find no row and only log.
                if (dt.Rows.Count > 0)
                {
                    if (!string.IsNullOrEmpty(dt.Rows[0]["StartTime"].ToString()) && dt.Rows[0]["BoxId"].ToString() == deviceID)
                    {
                        log.InfoFormat("OTA Started Time : - " + dt.Rows[0]["DisplayStartTime"].ToString() + " and OTA Expiry Time : - " + Convert.ToDateTime(dt.Rows[0]["DisplayStartTime"].ToString()).AddMinutes(string.IsNullOrEmpty(ConfigurationSettings.AppSettings["OTAExpiryTime"]) ? 40 : Convert.ToInt32(ConfigurationSettings.AppSettings["OTAExpiryTime"].ToString())));

                        DateTime dt1 = DateTime.Now;
                        DateTime dt2 = dt1.ToUniversalTime();
                        dt1 = Convert.ToDateTime(dt.Rows[0]["StartTime"].ToString());
                        if (dt2 <= dt1.AddMinutes(string.IsNullOrEmpty(ConfigurationSettings.AppSettings["OTAExpiryTime"]) ? 40 : Convert.ToInt32(ConfigurationSettings.AppSettings["OTAExpiryTime"].ToString())) && (dt.Rows[0]["Ack"].ToString() != null && dt.Rows[0]["Ack"].ToString() != string.Empty))
                        {
                            log.Info("Aborting the OTA process for Boxid - " + deviceID.ToString() + " due to Timeout expired");
                            StopOTAProcess(true, "0", deviceID);
                        }
                        else
                        {
                            dt1 = System.DateTime.Now;
                            dt2 = dt1.ToUniversalTime();
                            dt1 = Convert.ToDateTime(dt.Rows[0]["StartTime"].ToString());
                            if (dt2 >= dt1.AddMinutes(string.IsNullOrEmpty(ConfigurationSettings.AppSettings["OTAExpiryTime"]) ? 40 : Convert.ToInt32(ConfigurationSettings.AppSettings["OTAExpiryTime"].ToString())) && dt.Rows[0]["BoxId"].ToString() == deviceID)
                            {
                                log.Info("Aborting the OTA process for Boxid - " + deviceID.ToString() + " due to Timeout expired");
                                StopOTAProcess(true, "0", deviceID);
                            }
                        }
                    }
                }
                if (commandToCompare.Equals(otaResponseToCompare))
                {
                    log.InfoFormat("Response matches with the Command");
                    // Bytes 6 and 7 of the reply (offset 18) are the device status, kept in
                    // OTAResponseError for StopOTAProcess.
                    string deviceOTAResponse = otaResponse.Substring(18, 5);
                    OTAResponseError = deviceOTAResponse;
                    if (deviceOTAResponse.Equals("00 00"))
                    {
                        log.InfoFormat("Response is Ok");
                        // Status 00 00 accepts the chunk: SeqNo goes up by one, and RetryCounter
                        // is reset to 0 because the 'R','R' call takes the reset branch for any
                        // operation other than 'I'.
                        UpdateOTAProcessTable('S', 'I',deviceID);
                        UpdateOTAProcessTable('R', 'R',deviceID);
                        isSuccess = false;
                    }
                    else if (deviceOTAResponse.Equals("04 00"))
                    {
                        // A non-zero status is only logged here; isSuccess stays true, so the
                        // chunk is resent and counts toward the three-retry limit.
                        log.InfoFormat("Bad CS");
                    }
                    else if (deviceOTAResponse.Equals("01 00"))
                    {
                        log.InfoFormat("Bad Box ID");
                    }
                    else if (deviceOTAResponse.Equals("02 00"))
                    {
                        log.InfoFormat("Not in Programming Mode");
                    }
                    else if (deviceOTAResponse.Equals("08 00"))
                    {
                        log.InfoFormat("Bad CRC");
                    }
                    else if (deviceOTAResponse.Equals("00 01"))
                    {
                        log.InfoFormat("Did not receive all the packets");
                    }
                    else if (deviceOTAResponse.Equals("80 00"))
                    {
                        log.InfoFormat("Wrong Sequence Packet");
                    }
                }
                else
                {
                    log.InfoFormat("Response doesn't match with the Command");
                }                
                SendOTAMessageToDCL(isSuccess, deviceID);
            }            
            else
            {
                log.InfoFormat("1021 otaCommandToDevice datatable is null");
            }
            
        }

        /// <summary>
        /// Converts each space-separated hex byte to an 8-bit binary string, then joins bytes 3, 2
        /// and 1 in that order and reads the result as one binary number, which gives a 24-bit
        /// little-endian value. Example: a reply starting "00 39 30 00" joins 00000000, 00110000
        /// and 00111001, which is 12345. Fewer than four bytes, or a token that is not hex, throws.
        /// </summary>
        private string ParseDeviceId(string otaAck)
        {
            string hexString = otaAck;
            string[] hexStrings = hexString.Split(' ');
            string[] binaryStrings = new string[hexStrings.Length];
            for (int index = 0; index < hexStrings.Length; index++)
            {
                binaryStrings[index] = Convert.ToString(Convert.ToInt32(hexStrings[index].ToString(), 16), 2).PadLeft(8, '0');
            }
            return Convert.ToInt32(binaryStrings[3] + binaryStrings[2] + binaryStrings[1], 2).ToString();
        }

        /// <summary>
        /// Queues the chunk for the box's current SeqNo, or ends the transfer. otaSeqLastpdated is
        /// one more than the highest SeqNo loaded for the box, so with chunks 0 to 9 it is 10. A
        /// retry first checks the retry limit. Reaching SeqNo 9 (at least 10-1) completes the
        /// transfer. Otherwise the chunk row for SeqNo is sent; when there is none, SeqNo is
        /// advanced and the method calls itself.
        /// </summary>
        private void SendOTAMessageToDCL(bool isRetry, string boxId)
        {
            DataRow rowOfOTACommand = otaCommandsSent.Rows.Find(boxId);
            if (rowOfOTACommand != null)
            {

                OTAProcessing otaProcessing = new OTAProcessing();
                IPAddress deviceIP;
                int devicePortNumber;
                int sequenceNumber;
                int retryCount;
                IPAddress.TryParse(rowOfOTACommand["DeviceIP"].ToString(), out deviceIP);
                devicePortNumber = Convert.ToInt32(rowOfOTACommand["PortNumber"].ToString());
                sequenceNumber = Convert.ToInt32(rowOfOTACommand["SeqNo"].ToString());
                retryCount = Convert.ToInt32(rowOfOTACommand["RetryCounter"].ToString());
                log.Info("Seq-b" + sequenceNumber.ToString());
                dtOtaFileContent.DefaultView.RowFilter = "BoxID=" + boxId.ToString();
                log.Info("dtOtaFileContent-Count" + dtOtaFileContent.DefaultView.ToTable().Rows.Count);
                // Compute with a filter argument works on the table, not the view; Max(SeqNo)+1
                // equals the chunk count only when no chunks were skipped on resume.
                int otaSeqLastpdated = Convert.ToInt32(dtOtaFileContent.Compute("Max(SeqNo)", "BoxID=" + boxId.ToString())) + 1;
                log.Info("dtOtaFileContent-Max" + otaSeqLastpdated.ToString());
                dtOtaFileContent.DefaultView.RowFilter = string.Empty;
                if (isRetry)
                {
                    log.InfoFormat("Retrying OTA for Box ID : {0} ......", boxId);
                    // After three stored retries the transfer is aborted with type "5" at SeqNo 0,
                    // "4" at SeqNo otaSeqLastpdated-3 and "3" elsewhere. With otaSeqLastpdated 10,
                    // SeqNo 0 gives "5", SeqNo 7 gives "4" and SeqNo 4 gives "3".
                    if (retryCount >= 3)
                    {
                        log.InfoFormat("Retrying exceeds the threshold so aborting the update for Box ID : {0} ...", boxId);
                        StopOTAProcess(true, (sequenceNumber == 0 ? "5" : (sequenceNumber == (otaSeqLastpdated - 3)) ? "4" : "3"), boxId);
                    }
                    else
                    {
                        // retryCount++ only feeds the log line; the stored counter is raised by
                        // UpdateOTAProcessTable, which also clears IsSent on the chunk so it is
                        // queued again.
                        retryCount++;
                        UpdateOTAProcessTable('R', 'I',boxId);
                        dtOtaFileContent.DefaultView.RowFilter = "BoxID=" + boxId.ToString() + " and SeqNo=" + sequenceNumber.ToString();
                        log.InfoFormat("Box ID : {2}, Retrying {0} : {1}", retryCount, dtOtaFileContent.DefaultView.ToTable().Rows[0]["Content"].ToString(), boxId);
                    }
                }
                // The finishing test: SeqNo at or beyond the highest loaded SeqNo completes the
                // transfer, so the highest-numbered chunk is not sent on this path; StopOTAProcess
                // sends it only when aborting.
                if (sequenceNumber >= (otaSeqLastpdated - 1))
                {
                    log.InfoFormat("Going to stop OTA Process for Box ID : {0}......", boxId);
                    StopOTAProcess(false, "2", boxId);
                }
                else
                {
                    log.InfoFormat("1103Going to start OTA Process for Box ID : {0}......", boxId);
                    dtOtaFileContent.DefaultView.RowFilter = "BoxID=" + boxId.ToString() + " and SeqNo=" + sequenceNumber.ToString();
                    if (dtOtaFileContent.DefaultView.ToTable().Rows.Count > 0)
                    {
                        // ToTable yields a copy, so the row is found again in the real table by
                        // AutoID before IsSent is changed.
                        DataRow dr = dtOtaFileContent.DefaultView.ToTable().Rows[0];
                        dr = dtOtaFileContent.Rows.Find(dr["AutoID"].ToString());
                        dr.BeginEdit();
                        dr["IsSent"] = false;
                        dr.EndEdit();
                        dtOtaFileContent.AcceptChanges();
                        dtOtaFileContent.DefaultView.RowFilter = string.Empty;
                        dtOtaFileContent.DefaultView.RowFilter = "BoxID=" + boxId.ToString() + " and SeqNo=" + sequenceNumber.ToString();
                        SendMessageToDCL sendMessageToDCL = new SendMessageToDCL();
                        sendMessageToDCL.deviceID = boxId;
                        sendMessageToDCL.deviceIP = deviceIP;
                        sendMessageToDCL.devicePortNumber = devicePortNumber;
                        sendMessageToDCL.commandToDevice = "OTA";
                        // IsSent was cleared just above, so this test passes and the chunk is
                        // queued; IsSent is set to true once the queue call returns.
                        if (!Convert.ToBoolean(dtOtaFileContent.DefaultView.ToTable().Rows[0]["IsSent"].ToString()))
                        {
                            // The arguments after the content are the number SeqNo+1, the flag
                            // true, SeqNo, a label and a sequence value. With otaSeqLastpdated 10,
                            // the label is "Start Packet" for SeqNo 0, "CRC" for 7, "End" for 8,
                            // "Abort" for 9 and "Data Chunk" otherwise. The last argument is 0 for
                            // those four positions and SeqNo for data chunks.
                            sendMessageToDCL.SendMessageToDCLQueue(log, dtOtaFileContent.DefaultView.ToTable().Rows[0]["Content"].ToString(), Convert.ToInt32(sequenceNumber + 1), true, sequenceNumber, (sequenceNumber == 0 ? "Start Packet" : ((sequenceNumber == (otaSeqLastpdated - 2)) ? "End" : ((sequenceNumber == (otaSeqLastpdated - 3)) ? "CRC" : ((sequenceNumber == (otaSeqLastpdated - 1)) ? "Abort" : "Data Chunk")))), ((sequenceNumber == 0 || sequenceNumber == (otaSeqLastpdated - 2) || sequenceNumber == (otaSeqLastpdated - 3) || sequenceNumber == (otaSeqLastpdated - 1)) ? 0 : sequenceNumber));
                            sendMessageToDCL.Dispose();
                            sendMessageToDCL = null;
                            dr = dtOtaFileContent.DefaultView.ToTable().Rows[0];
                            dr = dtOtaFileContent.Rows.Find(dr["AutoID"].ToString());
                            dr.BeginEdit();
                            dr["IsSent"] = true;
                            dr.EndEdit();
                            dtOtaFileContent.AcceptChanges();
                        }
                        // Stamps SentDateTime and an ExpectedDateTime 20 seconds later, which
                        // otaProcessor_Elapsed uses to detect a missing reply.
                        UpdateOTAProcessTable('U', 'U', boxId);
                    }
                    else
                    {
                        // Steps over a SeqNo with no loaded chunk by advancing and recursing; the
                        // recursion ends at a loaded chunk or at the finishing test.
                        UpdateOTAProcessTable('S', 'I',boxId);
                        SendOTAMessageToDCL(false, boxId);
                    }
                }
                dtOtaFileContent.DefaultView.RowFilter = string.Empty;
            }
            else
            {
                log.InfoFormat("1176 SendOTAMessageToDCL otaCommandToDevice is null");
            }
            
            
        }

        /// <summary>
        /// Changes the box's transfer row by type. 'U' stamps SentDateTime with the current UTC
        /// time and ExpectedDateTime 20 seconds later, so 10:00:00 AM gives 10:00:20 AM. 'S' moves
        /// SeqNo up one for 'I' and down one otherwise. Any other type adds one to RetryCounter for
        /// 'I' or resets it to 0; with 'I' it also clears IsSent on the chunk at the current SeqNo.
        /// Times use dd/MM/yyyy hh:mm:ss tt, the pattern otaProcessor_Elapsed parses.
        /// </summary>
        private void UpdateOTAProcessTable(char type, char operation, string boxId)
        {
            log.Info("UpdateOTAProcessTable");
            log.Info("Type=" + type + " Operation=" + operation + " Boxid=" + boxId.ToString());
            DataRow rowOfOTACommand = otaCommandsSent.Rows.Find(boxId);
           
            if (rowOfOTACommand != null)
            {
                // The filter is set before SeqNo can change, so the IsSent update below targets
                // the chunk that was current when the method was entered.
                dtOtaFileContent.DefaultView.RowFilter = "BoxID=" + boxId.ToString() + " and SeqNo=" + rowOfOTACommand["SeqNo"].ToString();
                rowOfOTACommand.BeginEdit();
                if (type == 'U')
                {
                    rowOfOTACommand["SentDateTime"] = System.DateTime.Now.ToUniversalTime().ToString("dd/MM/yyyy hh:mm:ss tt");
                    rowOfOTACommand["ExpectedDateTime"] = System.DateTime.Now.ToUniversalTime().AddSeconds(20).ToString("dd/MM/yyyy hh:mm:ss tt");
                }
                else if (type == 'S')
                {
                    rowOfOTACommand["SeqNo"] = operation == 'I' ? Convert.ToInt32(rowOfOTACommand["SeqNo"]) + 1 : Convert.ToInt32(rowOfOTACommand["SeqNo"]) - 1;
                }
                else
                {
                    rowOfOTACommand["RetryCounter"] = operation == 'I' ? Convert.ToInt32(rowOfOTACommand["RetryCounter"]) + 1 : 0;
                    if (operation == 'I')
                    {
                        if (dtOtaFileContent != null)
                        {
                            if (dtOtaFileContent.DefaultView.ToTable() != null)
                            {
                                if (dtOtaFileContent.DefaultView.ToTable().Rows.Count > 0)
                                {
                                    DataRow dr = dtOtaFileContent.DefaultView.ToTable().Rows[0];
                                    dr = dtOtaFileContent.Rows.Find(dr["AutoID"].ToString());
                                    dr.BeginEdit();
                                    dr["IsSent"] = false;
                                    dr.EndEdit();
                                    dtOtaFileContent.AcceptChanges();
                                }
                            }
                        }
                    }
                }
                rowOfOTACommand.EndEdit();
                otaCommandsSent.AcceptChanges();
            }
            else
            {
                log.InfoFormat("1228 UpdateOTAProcessTable otaCommandToDevice is null");
            }
            
            dtOtaFileContent.DefaultView.RowFilter = string.Empty;
        }

        /// <summary>
        /// Ends a box's transfer, as an abort (isAborted) or as a completion, and removes all its
        /// in-memory state. An abort first queues the last loaded chunk of the box. The database
        /// then gets a sequence value through GetOTASeqNo mode "U": 0 on completion, 0 after a
        /// non-zero device status or for type "4", and otherwise the current SeqNo.
        /// ProcessAckorResponse writes the acknowledgement type and drops the messagesSent row, and
        /// then the transfer and chunk rows go.
        /// </summary>
        private void StopOTAProcess(bool isAborted, string acknowledgementType, string boxId)
        {           
            log.Info("StopOTAProcess with acknowledgement......" + acknowledgementType);
            IPAddress deviceIP;
            int devicePortNumber;
            int sequenceNumber;
            DataAccess oDataAccess = new DataAccess();
            DataRow rowOfOTACommand = otaCommandsSent.Rows.Find(boxId);
            dtOtaFileContent.DefaultView.RowFilter = "BoxID=" + boxId.ToString();
            if (rowOfOTACommand != null)
            {              
                OTAProcessing otaProcessing = new OTAProcessing();
                IPAddress.TryParse(rowOfOTACommand["DeviceIP"].ToString(), out deviceIP);
                devicePortNumber = Convert.ToInt32(rowOfOTACommand["PortNumber"].ToString());
                sequenceNumber = Convert.ToInt32(rowOfOTACommand["SeqNo"].ToString());
                if (isAborted)
                {
                    log.InfoFormat("Terminating the OTA Process for Box ID : {0} ACK Type : {1} by sending message to DCL......", boxId, acknowledgementType);
                    SendMessageToDCL sendMessageToDCL = new SendMessageToDCL();
                    sendMessageToDCL.deviceID = boxId;
                    sendMessageToDCL.deviceIP = deviceIP;
                    sendMessageToDCL.devicePortNumber = devicePortNumber;
                    sendMessageToDCL.commandToDevice = "OTA";
                    // Rows.Count-1 of the filtered view is the box's last loaded chunk. The label
                    // and last argument follow the pattern of SendOTAMessageToDCL, but the
                    // positions here are counted from the number of loaded rows for the box
                    // instead of Max(SeqNo)+1.
                    sendMessageToDCL.SendMessageToDCLQueue(log, dtOtaFileContent.DefaultView.ToTable().Rows[dtOtaFileContent.DefaultView.ToTable().Rows.Count - 1]["Content"].ToString(), Convert.ToInt32(sequenceNumber + 1), true, sequenceNumber, (sequenceNumber == 0 ? "Start Packet" : ((sequenceNumber == (dtOtaFileContent.DefaultView.ToTable().Rows.Count - 2)) ? "End" : ((sequenceNumber == (dtOtaFileContent.DefaultView.ToTable().Rows.Count - 3)) ? "CRC" : ((sequenceNumber == (dtOtaFileContent.DefaultView.ToTable().Rows.Count - 1)) ? "Abort" : "Data Chunk")))), ((sequenceNumber == 0 || sequenceNumber == (dtOtaFileContent.DefaultView.ToTable().Rows.Count - 2) || sequenceNumber == (dtOtaFileContent.DefaultView.ToTable().Rows.Count - 3) || sequenceNumber == (dtOtaFileContent.DefaultView.ToTable().Rows.Count - 1)) ? 0 : sequenceNumber));
                    sendMessageToDCL.Dispose();
                    sendMessageToDCL = null;
                    log.Info("Aborted the firmware upgrade process for the device  : " + boxId);
                    log.Info("Terminating the OTA Process Seq No......" + sequenceNumber);
                    // When the last matched reply held one of these six non-zero codes, 0 is
                    // stored and the field is cleared for the next transfer.
                    if (OTAResponseError != null && (OTAResponseError.Equals("04 00") || OTAResponseError.Equals("01 00") || OTAResponseError.Equals("02 00") || OTAResponseError.Equals("08 00") || OTAResponseError.Equals("00 01") || OTAResponseError.Equals("80 00")))
                    {
                        log.InfoFormat("OTAResponseError" + OTAResponseError);
                        oDataAccess.GetOTASeqNo(boxId, "0", "U");
                        OTAResponseError = null;
                    }
                    else {
                        // Otherwise the current SeqNo is stored, except for type "4", which stores
                        // 0.
                        oDataAccess.GetOTASeqNo(boxId, acknowledgementType == "4" ? "0" : Convert.ToString(sequenceNumber), "U");
                    }

                }
                else
                {
                    log.Info("Completed the upgrade of the device  : " + boxId);
                    oDataAccess.GetOTASeqNo(boxId, "0", "U");
                }
                // isOTA true makes ProcessAckorResponse write the acknowledgement type to the
                // database even when it is not "0". It also removes the messagesSent row, so the
                // Find below usually returns null.
                ProcessAckorResponse(boxId, acknowledgementType, true);
                log.InfoFormat("Acknowledgement for OTA(Box ID=" + boxId + "Acknowledged=" + acknowledgementType.ToString());
                log.InfoFormat("Remove the OTA Information for specified Box Id if the OTA Process is Aborted or Completed");
                otaCommandsSent.Rows.Remove(rowOfOTACommand);
                otaCommandsSent.AcceptChanges();
                DataRow oMessageSentRow = messagesSent.Rows.Find(boxId);
                if (oMessageSentRow != null)
                {
                    messagesSent.Rows.Remove(oMessageSentRow);
                    messagesSent.AcceptChanges();
                }
                // Rebuilds the chunk table without this box and restores the AutoID key, as
                // ProcessIncomingNotification does.
                dtOtaFileContent.DefaultView.RowFilter = "BoxID not in(" + boxId.ToString() + ")";
                dtOtaFileContent = dtOtaFileContent.DefaultView.ToTable();
                dtOtaFileContent.DefaultView.RowFilter = string.Empty;
                dtOtaFileContent.Constraints.Add("Pk_Messages", dtOtaFileContent.Columns["AutoID"], true);
                dtOtaFileContent.AcceptChanges();
            }
            else
            {
                log.Info("StopOTAProcess otaCommandsSent is null : ");
            }            
        }

        /// <summary>
        /// Every second, looks for transfers whose ExpectedDateTime (UTC) has passed. Beyond SeqNo
        /// 0, a late reply triggers a retry through SendOTAMessageToDCL. At SeqNo 0 it waits two
        /// more minutes and then aborts with type "3". Rows whose ExpectedDateTime is still empty
        /// have not been stamped by a send and are skipped.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void otaProcessor_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (otaProcessor != null)
            {
                otaProcessor.Stop();
            }
            try
            {
                try
                {
                    int otaSequence ;
                    // Select() returns an array snapshot of the rows, so StopOTAProcess can remove
                    // rows from otaCommandsSent during the loop without breaking the enumeration.
                    foreach (DataRow rowOfOTACommand in otaCommandsSent.Select())
                    {
                        if (rowOfOTACommand["ExpectedDateTime"] != null && rowOfOTACommand["ExpectedDateTime"].ToString() != string.Empty)
                        {
                            // The stored string was written in UTC by UpdateOTAProcessTable, so it
                            // is compared with UTC now using the same pattern and the current
                            // culture's AM/PM designators.
                            if (DateTime.ParseExact(rowOfOTACommand["ExpectedDateTime"].ToString(), "dd/MM/yyyy hh:mm:ss tt", CultureInfo.CurrentCulture) <= System.DateTime.Now.ToUniversalTime())
                            {
                                otaSequence = Convert.ToInt32(rowOfOTACommand["SeqNo"].ToString());
                                log.Info("BoxID = " + rowOfOTACommand["BoxID"].ToString() + " - ExpectedDateTime = " + System.DateTime.ParseExact(rowOfOTACommand["ExpectedDateTime"].ToString(), "dd/MM/yyyy hh:mm:ss tt", CultureInfo.CurrentUICulture) + " - Now =" + System.DateTime.Now.ToUniversalTime() + " - otaSequence = " + otaSequence.ToString());
                                if (otaSequence > 0)
                                {
                                    SendOTAMessageToDCL(true, rowOfOTACommand["BoxID"].ToString());
                                }
                                else
                                {
                                    // Example: with ExpectedDateTime 10:00:20 AM, a tick at
                                    // 10:01:00 does nothing and the first tick at or after
                                    // 10:02:20 aborts.
                                    if (DateTime.ParseExact(rowOfOTACommand["ExpectedDateTime"].ToString(), "dd/MM/yyyy hh:mm:ss tt", CultureInfo.CurrentCulture).AddMinutes(2) <= System.DateTime.Now.ToUniversalTime())
                                    {
                                        log.Info("Aborting the OTA process for Boxid - " + rowOfOTACommand["BoxID"].ToString() + " due to Start Packet not initiated after 2 min...");
                                        StopOTAProcess(true, "3", rowOfOTACommand["BoxID"].ToString());
                                    }
                                }
                                
                            }
                        }

                        
                    }
                }
                catch (Exception ex) { log.Error("Error in OTA processing : " + ex.Message); }
            }
            finally
            {
                if (otaProcessor != null)
                {
                    otaProcessor.Start();
                }
            }
        }

        /// <summary>
        /// Decides whether a new command may go to the box. With no pending row it allows; with a
        /// pending row whose ExpectedDateTime has passed, it expires that row through
        /// ProcessAckorResponse (type "0") and allows; otherwise it refuses. Example: a command
        /// sent at 10:00:00 AM waits until 10:00:30, so a second one at 10:00:20 is refused and one
        /// at 10:00:31 is accepted. An allowed non-OTA command is recorded here; OTA commands are
        /// recorded after their chunks are built.
        /// </summary>
        private bool CheckExisisting(SendMessageToDCL sendMessage)
        {
            bool sendMessageToDCLQueue = false;
            try
            {
                // A command without a DeviceID makes ToString throw NullReferenceException, which
                // the catch below rethrows to ProcessIncomingNotification.
                DataRow rowOfMessageSent = messagesSent.Rows.Find(sendMessage.CommandInformation["DeviceID"].ToString());
                if (rowOfMessageSent != null)
                {
                    if (DateTime.ParseExact(rowOfMessageSent["ExpectedDateTime"].ToString(), "dd/MM/yyyy hh:mm:ss tt", CultureInfo.CurrentCulture) <= System.DateTime.Now.ToUniversalTime())
                    {
                        log.InfoFormat("Going to make the command expired(Box ID={0}, Message={1})", rowOfMessageSent["BoxID"].ToString(), sendMessage.CommandInformation["Message"].ToString());
                        ProcessAckorResponse(rowOfMessageSent["BoxID"].ToString(), "0",false);
                        sendMessageToDCLQueue = true;
                    }
                    else
                    {
                        sendMessageToDCLQueue = false;
                    }
                }
                else
                {
                    sendMessageToDCLQueue = true;
                }
                if (sendMessageToDCLQueue && !sendMessage.CommandInformation["Message"].ToString().Equals("OTA"))
                {
                    AddMessageToList(sendMessage);
                    sendMessageToDCLQueue = true;
                }
                else if (sendMessageToDCLQueue && (sendMessage.CommandInformation["Message"].ToString().Equals("OTA")))
                {
                    sendMessageToDCLQueue = true;
                }
            }
            catch
            {
                throw;
            }
            return sendMessageToDCLQueue;
        }

        /// <summary>
        /// Adds SentDateTime (UTC, dd/MM/yyyy hh:mm:ss tt) to the command information and records
        /// the command in messagesSent. ExpectedDateTime is 2400 seconds later for OTA and 30
        /// seconds later otherwise, so 10:00:00 AM becomes 10:40:00 AM or 10:00:30 AM. Rows.Add
        /// throws ConstraintException if the box already has a row, so callers must clear it first.
        /// </summary>
        private void AddMessageToList(SendMessageToDCL sendMessage)
        {
            sendMessage.CommandInformation.Add("SentDateTime", System.DateTime.Now.ToUniversalTime().ToString("dd/MM/yyyy hh:mm:ss tt"));
            DataRow oMessageSentRow = messagesSent.NewRow();
            oMessageSentRow["BoxID"] = sendMessage.CommandInformation["DeviceID"].ToString();
            oMessageSentRow["UserID"] = 0;
            oMessageSentRow["IP"] = sendMessage.CommandInformation["IP"].ToString();
            oMessageSentRow["Port"] = sendMessage.CommandInformation["Port"].ToString();
            oMessageSentRow["SentDateTime"] = sendMessage.CommandInformation["SentDateTime"].ToString();
            oMessageSentRow["ExpectedDateTime"] = DateTime.ParseExact(sendMessage.CommandInformation["SentDateTime"].ToString(), "dd/MM/yyyy hh:mm:ss tt", CultureInfo.CurrentCulture).AddSeconds(sendMessage.CommandInformation["Message"].ToString().Equals("OTA") ? 2400 : 30).ToString("dd/MM/yyyy hh:mm:ss tt");
            oMessageSentRow["Command"] = sendMessage.CommandInformation["Message"].ToString();
            messagesSent.Rows.Add(oMessageSentRow);
            // Starts an expire timer for the command: 30 seconds for ordinary commands, 2400
            // seconds for "T", and none for OTA, whose lateness is handled by otaProcessor_Elapsed
            // and the database start time.
            if (!sendMessage.CommandInformation["Message"].ToString().Equals("T") && !sendMessage.CommandInformation["Message"].ToString().Equals("OTA"))
            {
                System.Timers.Timer expireTimer = new System.Timers.Timer(30000); //This timer is to excute whether the command is ack
                expireTimer.Elapsed += new ElapsedEventHandler(expireTimer_Elapsed);
                expireTimer.Enabled = true;
                expireTimer.Start();
            }
            else if (!sendMessage.CommandInformation["Message"].ToString().Equals("OTA"))
            {
                System.Timers.Timer expireTimer = new System.Timers.Timer(2400000); //This timer is to excute whether the command is ack
                expireTimer.Elapsed += new ElapsedEventHandler(expireTimer_Elapsed);
                expireTimer.Enabled = true;
                expireTimer.Start();
            }
        }

        /// <summary>
        /// Stops and disposes the timer that fired, so each timer runs once. It then expires at
        /// most one row of messagesSent: the first whose ExpectedDateTime has passed, through
        /// ProcessAckorResponse with type "0" and isOTA true for OTA rows. The break is needed
        /// because ProcessAckorResponse removes the row, which shifts the indexes of the loop;
        /// other overdue rows wait for their own timer or for CheckExisisting.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void expireTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            System.Timers.Timer expireTimer = sender as System.Timers.Timer;
            expireTimer.Stop();

            for (int messageCount = 0; messageCount < messagesSent.Rows.Count; messageCount++)
            {
                DataRow rowOfMessageSent = messagesSent.Rows[messageCount];
                if (rowOfMessageSent != null)

                {
                    DataAccess dataAccess = new DataAccess();
                    if (DateTime.ParseExact(rowOfMessageSent["ExpectedDateTime"].ToString(), "dd/MM/yyyy hh:mm:ss tt", CultureInfo.CurrentCulture) <= System.DateTime.Now.ToUniversalTime() && !rowOfMessageSent["Command"].ToString().Equals("OTA"))
                    {
                        ProcessAckorResponse(rowOfMessageSent["BoxID"].ToString(), "0",false);
                        break;
                    }
                    else if (DateTime.ParseExact(rowOfMessageSent["ExpectedDateTime"].ToString(), "dd/MM/yyyy hh:mm:ss tt", CultureInfo.CurrentCulture) <= System.DateTime.Now.ToUniversalTime() && rowOfMessageSent["Command"].ToString().Equals("OTA"))
                    {
                        ProcessAckorResponse(rowOfMessageSent["BoxID"].ToString(), "0",true);
                        break;
                    }
                }
            }
            expireTimer.Dispose();
        }

        /// <summary>
        /// Completes one asynchronous receive and processes the message by priority. Highest
        /// carries an OTA reply and goes to CheckOTAAckOrResponse without parsing; Lowest marks an
        /// invalid packet that is only logged; any other priority is parsed and stored, with High
        /// passed on as the first flag of LogMessagesInDatabase. The finally block disposes the
        /// helpers and, unless canStop is set, calls BeginReceive on the same queue for the next
        /// message.
        /// </summary>
        private void packetQueue_ReceiveCompleted(object sender, System.Messaging.ReceiveCompletedEventArgs e)
        {
            // Activity is recorded before anything else, so even messages that fail later count
            // for the heartbeat.
            lastMessageDateTime = System.DateTime.Now; 
            MessageQueue messageQueue = (MessageQueue)sender;
            log.Info("packetQueue_ReceiveCompleted: " + lastMessageDateTime);
            ParsePacketInformation parser = new ParsePacketInformation();
            DataAccess dataAccess = new DataAccess();
            if (qmessageCountLimit > 0)
            {
                int messageCount = 0;
                try { log.InfoFormat("Number of messages in the Message Queue : " + messageCount); }
                catch (MessageQueueException ex) 
                { 
                    if (ex.MessageQueueErrorCode == MessageQueueErrorCode.IOTimeout) 
                    { 
                        log.InfoFormat("Error in getting the Message Count : " + ex.Message); 
                    } 
                }
            }

            string msg = string.Empty;
            string boxId = string.Empty;
            string seqNo = string.Empty;
            try
            {
                // EndReceive must be given this event's AsyncResult; a MessageQueueException here
                // is mailed, and the finally block still re-arms the queue.
                Message m = messageQueue.EndReceive(e.AsyncResult);
                if (IsDetLog == 1) 
                {
                    log.Info("Ends receiving of the message: " + m.Body.ToString());
                }
                string messageRecieved = Convert.ToString(m.Body.ToString());
                // Highest-priority bodies are not in the packet format, so they get an empty table
                // instead of a parse.
                Hashtable ht = m.Priority == MessagePriority.Highest ? new Hashtable() : parser.GetDataInPacket(messageRecieved);
                if (m.Priority == MessagePriority.Highest)
                {
                    log.InfoFormat("Check OTA ACK or Response");
                    CheckOTAAckOrResponse(m.Body.ToString());
                }
                else if (m.Priority != MessagePriority.Lowest)
                {
                    // The parsed table must contain msg, boxID and seqN; a missing key makes
                    // ToString throw, and the catch below mails the error with whatever was read
                    // so far.
                    msg = ht["msg"].ToString();
                    boxId = ht["boxID"].ToString();
                    seqNo = ht["seqN"].ToString();

                    log.InfoFormat("CommSession( boxID = {0}, userID = 0, ProtocolType = {1})", new object[] { ht["boxID"].ToString(), protocolName });
                    log.InfoFormat("{0}.ProcessMessage( BoxID = {1}, SeqNo = {2}, Type = {3} )", new object[] { protocolName, ht["boxID"].ToString(), ht["seqN"].ToString(), ht["msg"].ToString() });

                    bool isAck = false;
                    // These message types answer a pending command. ProcessAckorResponse with type
                    // "1" removes the box's messagesSent row and returns its SentDateTime, or the
                    // current UTC time when nothing is pending; the value goes into the table as
                    // SentDateTime for LogMessagesInDatabase, together with isAck.
                    if
                    (
                        ht["msg"].Equals("Acknowledgement-020")
                        || ht["msg"].Equals("Position Update-018")
                        || ht["msg"].Equals("Send Box Setup-021")
                        || ht["msg"].Equals("Send Box Status-022")
                        || ht["msg"].Equals("SendGeoZoneIDs-028")
                        || ht["msg"].Equals("Send Fuel Level Parameter-040")
                        || ht["msg"].Equals("Send Extended BoxSetup-055")
                        || ht["msg"].Equals("Send Device Sleep And Wakeup Time-054")
                        || ht["msg"].Equals("Send External Module-056")
                        || ht["msg"].Equals("Send EEPROM-053")
                        || ht["msg"].Equals("Send Backup Battery Settings-073")
                        || ht["msg"].Equals("Send All External Sensor Status-074")
                        || ht["msg"].Equals("Send Driver ID and Status-075")
                        || ht["msg"].Equals("Send MDT Message to Server-077")
                        || ht["msg"].Equals("Device ACK to Server for Incoming Message-099")
                        || ht["msg"].Equals("Send Default Dial Number-095")
                        || ht["msg"].Equals("Send Harsh Thresholds-097")
                        || ht["msg"].Equals("Send Live Track Parameters-104")
                        || ht["msg"].Equals("Send Keep Alive Interval-105")
                        || ht["msg"].Equals("Send All Speed Band Parameter-114")
                        || ht["msg"].Equals("Murphy Critical Parameters-175")
                    )
                    { ht.Add("SentDateTime", ProcessAckorResponse(ht["boxID"].ToString(), "1",false)); isAck = true; log.InfoFormat("Response(BoxID={0}, SeqNo = {1}, Message={2}, ACK={3})", new object[] { ht["boxID"] != null ? ht["boxID"].ToString() : "0", ht["seqN"] != null ? ht["seqN"].ToString() : "0", ht["msg"] != null ? ht["msg"].ToString() : "0", isAck }); }
                    
                    log.InfoFormat("<!--------------------CYRIVIO Start-------------------------->");
                    log.InfoFormat("<!ParsePacket : " + (parser == null ? "True" : "False") + ">");
                        // An empty result means the packet was stored; any other text is the
                        // error, and the branches below act on it.
                        string message = parser.LogMessagesInDatabase(m.Priority == MessagePriority.High, ht, log, isAck);
                        log.InfoFormat("<!---------------------CYRIVIO End-------------------------->");
                        // A stored MDT message (077) gets a reply command built here and pushed
                        // through ProcessIncomingNotification as if it had come over WCF. Param
                        // must hold a '|' followed by at least two ';'-separated parts, and the
                        // box's CommAddressValue must be IP:port.
                        if (ht["msg"].Equals("Send MDT Message to Server-077") && message == string.Empty)
                        {
                            string commandToQueueDevice = null;
                            DateTime seqTime = System.DateTime.Now;
                            DateTime now = seqTime.ToUniversalTime();
                            string mdtMsg = ht["Param"].ToString();
                            // Split('|')[1] throws when Param has no '|'; that exception reaches
                            // the outer catch, not the inner one around the database call.
                            string[] parameters = mdtMsg.Split('|')[1].Split(';');
                            mdtMsg = string.Empty;
                            if (parameters.Length >= 2)
                            {

                                // The reply Param is part0,002,part1 followed by the UTC day,
                                // month, two-digit year, hour, minute and second, all without zero
                                // padding, so 9 seconds is written as 9.
                                mdtMsg = parameters[0] + ",002," + parameters[1] + "," + now.Day + "," + now.Month + "," + now.Year.ToString().Substring(2, 2) + "," + now.Hour + "," + now.Minute + "," + now.Second;

                                log.InfoFormat("Getting Command Information from DB");
                                DataTable dtCommandInfo = new DataTable();
                                try
                                {
                                    dtCommandInfo = dataAccess.FrameCommand(ht["boxID"].ToString());
                                    if (dtCommandInfo.Rows.Count > 0)
                                    {
                                        string commAddress = dtCommandInfo.Rows[0]["CommAddressValue"].ToString();
                                        string[] comAdrArr = commAddress.Split(':');

                                        commandToQueueDevice = "IP=" + comAdrArr[0] + ";Port=" + comAdrArr[1] + ";Message=*;DeviceID=" + dtCommandInfo.Rows[0]["BoxID"] + (string.IsNullOrEmpty(mdtMsg) ? "" : ";Param=" + mdtMsg) + ";DCLID=" + dtCommandInfo.Rows[0]["SystemInstalled"].ToString() + ";UserID=1";

                                        log.InfoFormat("Invoking the command 'Server ACK to MDT for Outgoing message' for the MDT Msg recieved from Device");
                                        // Runs synchronously on this queue thread and waits for
                                        // the instance lock, so handling of this message continues
                                        // only after the reply command has been processed.
                                        ProcessIncomingNotification(commandToQueueDevice);
                                    }
                                    else
                                    {
                                        log.InfoFormat("No Command Information for sending the MDT Message ACK from Server to Device");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    log.ErrorFormat("Error in getting Communication Info from DB for sending the MDT Message ACK from Server to Device : " + ex.Message);
                                }
                            }
                            else
                            {
                                log.InfoFormat("No Parameter Information for sending the MDT Message ACK from Server to Device");
                            }
                        }
                        // A result ending with the deadlock-victim text means the database write
                        // can be tried again, so the whole message is sent back to the main queue
                        // to be processed once more.
                        if (message.EndsWith("deadlock victim. Rerun the transaction."))
                        {

                            log.InfoFormat("Resending the message to Queue on error while updating the message into the Database(BoxID={0}, SeqNo = {1}, Message={2}, ACK={3})", ht["boxID"].ToString(), ht["seqN"].ToString(), ht["msg"].ToString(), isAck);
                            packetQueue.Send(m);
                        }
                        else if (!message.Contains("Data Integrity Violation")
                            && message != string.Empty)
                        {
                            // Any other non-empty error except a data integrity violation marks a
                            // bad packet: its raw text goes to the error packet log, the per-box
                            // counter is updated, and a mail is sent for each such packet until
                            // CheckBoxErrorPacketsCount marks the box as mailed.
                            log.InfoFormat("Log the Error Packets in the SLS Error Packet Log file(BoxID={0}, SeqNo = {1}, Message={2}, ACK={3})", ht["boxID"].ToString(), ht["seqN"].ToString(), ht["msg"].ToString(), isAck);
                            errorPacketsLog.Error("<string>" + messageRecieved + "</string>");

                            CheckBoxErrorPacketsCount(boxId);
                            // Convert.ToInt64 requires a numeric box id. A row exists here because
                            // CheckBoxErrorPacketsCount has just created or kept one.
                            DataRow notificationsDatarow = notificationsSent.Rows.Find(Convert.ToInt64(boxId));
                            if (notificationsDatarow != null)
                            {
                                // IsEmailSent holds 0 or 1 as text, as written by
                                // CheckBoxErrorPacketsCount.
                                if (Convert.ToInt32(notificationsDatarow["IsEmailSent"]) == 0)
                                {
                                    SendEmailOnError((boxId == string.Empty ? "" : "Box ID : " + boxId + ", SeqN : " + seqNo + ", Message : " + msg + ", ") + "Error in updating the Message in the Database : " + message);
                                }
                            }
                        }
                        else
                        {
                            // An empty result or a data integrity violation counts as handled and
                            // is only logged.
                            log.InfoFormat("Logged in Database(BoxID={0}, SeqNo = {1}, Message={2}, ACK={3})", ht["boxID"].ToString(), ht["seqN"].ToString(), ht["msg"].ToString(), isAck);
                            log.InfoFormat("Deleting message boxId={0} origDateTime={1} msgType={2}",ht["boxID"].ToString(),(ht["origTime"] == null?DateTime.Now.ToUniversalTime().ToString("dd/MM/yyyy-h.mm.ss.tt"):ht["origTime"].ToString()),ht["msg"].ToString());
                        }
                        log.InfoFormat("EndSession( BoxID={0}, UserId=0)", ht["boxID"].ToString());
                }
                else if (m.Priority == MessagePriority.Lowest)
                {
                    // An invalid packet is passed to LogInvalidData and logged with the message
                    // Label next to the processing time.
                    log.InfoFormat("CommSession( Invalid Message = {0})", messageRecieved);
                    parser.LogInvalidData(messageRecieved, ht, log);
                    log.InfoFormat("Invalid Packet: Queued Time Vs Processed Time ==> {0} Vs {1} ", m.Label, System.DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss tt"));
                    log.Info("EndSession( Invalid Message )");
                }
            }
            catch (MessageQueueException ex)
            {
                log.ErrorFormat("Error in Processing : {0}", ex.Message);
                SendEmailOnError("Message Queue Exception : " + ex.Message);
                if (ex.MessageQueueErrorCode == MessageQueueErrorCode.IOTimeout) { }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Receiving Messages - Error in Processing : {0}", ex.Message);
                SendEmailOnError((boxId == string.Empty ? "" : "Box ID : " + boxId + ", SeqN : " + seqNo + ", Message : " + msg + ", ") + "Error in Receiving Messages  : " + ex.Message);
            }
            finally
            {
                parser.Dispose();
                dataAccess.Dispose();
                // Re-arming in finally keeps this queue being read after failures too; without it,
                // this queue would deliver nothing more.
                if (!canStop)
                {
                    messageQueue.BeginReceive();
                    log.Info("messageQueue.BeginReceive");
                }
            }
        }
        /// <summary>
        /// Processes messages from the second queue exactly as packetQueue_ReceiveCompleted does,
        /// including priority dispatch, the acknowledgement list, the MDT reply and the error
        /// paths; it also logs the queue name. A change to message handling in one of the three
        /// handlers has to be repeated in the other two to keep the queues consistent.
        /// </summary>
        private void tkPacketQueue_ReceiveCompleted(object sender, System.Messaging.ReceiveCompletedEventArgs e)
        {
            lastMessageDateTime = System.DateTime.Now;
            MessageQueue messageQueue = (MessageQueue)sender;
            log.Info("Teltonika packetQueue_ReceiveCompleted: " + lastMessageDateTime);
            log.Info("Teltonika packetQueue_ReceiveCompleted QueueName: " + messageQueue.QueueName);

            ParsePacketInformation parser = new ParsePacketInformation();
            DataAccess dataAccess = new DataAccess();
            if (qmessageCountLimit > 0)
            {
                int messageCount = 0;
                try { log.InfoFormat("Number of messages in the Message Queue : " + messageCount); }
                catch (MessageQueueException ex)
                {
                    if (ex.MessageQueueErrorCode == MessageQueueErrorCode.IOTimeout)
                    {
                        log.InfoFormat("Error in getting the Message Count : " + ex.Message);
                    }
                }
            }

            string msg = string.Empty;
            string boxId = string.Empty;
            string seqNo = string.Empty;
            try
            {
                Message m = messageQueue.EndReceive(e.AsyncResult);
                if (IsDetLog == 1)
                {
                    log.Info("Ends receiving of the message: " + m.Body.ToString());
                }
                string messageRecieved = Convert.ToString(m.Body.ToString());
                Hashtable ht = m.Priority == MessagePriority.Highest ? new Hashtable() : parser.GetDataInPacket(messageRecieved);
                if (m.Priority == MessagePriority.Highest)
                {
                    log.InfoFormat("Check OTA ACK or Response");
                    CheckOTAAckOrResponse(m.Body.ToString());
                }
                else if (m.Priority != MessagePriority.Lowest)
                {
                    msg = ht["msg"].ToString();
                    boxId = ht["boxID"].ToString();
                    seqNo = ht["seqN"].ToString();

                    log.InfoFormat("CommSession( boxID = {0}, userID = 0, ProtocolType = {1})", new object[] { ht["boxID"].ToString(), protocolName });
                    log.InfoFormat("{0}.ProcessMessage( BoxID = {1}, SeqNo = {2}, Type = {3} )", new object[] { protocolName, ht["boxID"].ToString(), ht["seqN"].ToString(), ht["msg"].ToString() });

                    bool isAck = false;
                    // Same acknowledgement list as the main handler; a type added there must also
                    // be added here, or pending commands for boxes on this queue would only clear
                    // by expiry.
                    if
                    (
                        ht["msg"].Equals("Acknowledgement-020")
                        || ht["msg"].Equals("Position Update-018")
                        || ht["msg"].Equals("Send Box Setup-021")
                        || ht["msg"].Equals("Send Box Status-022")
                        || ht["msg"].Equals("SendGeoZoneIDs-028")
                        || ht["msg"].Equals("Send Fuel Level Parameter-040")
                        || ht["msg"].Equals("Send Extended BoxSetup-055")
                        || ht["msg"].Equals("Send Device Sleep And Wakeup Time-054")
                        || ht["msg"].Equals("Send External Module-056")
                        || ht["msg"].Equals("Send EEPROM-053")
                        || ht["msg"].Equals("Send Backup Battery Settings-073")
                        || ht["msg"].Equals("Send All External Sensor Status-074")
                        || ht["msg"].Equals("Send Driver ID and Status-075")
                        || ht["msg"].Equals("Send MDT Message to Server-077")
                        || ht["msg"].Equals("Device ACK to Server for Incoming Message-099")
                        || ht["msg"].Equals("Send Default Dial Number-095")
                        || ht["msg"].Equals("Send Harsh Thresholds-097")
                        || ht["msg"].Equals("Send Live Track Parameters-104")
                        || ht["msg"].Equals("Send Keep Alive Interval-105")
                        || ht["msg"].Equals("Send All Speed Band Parameter-114")
                        || ht["msg"].Equals("Murphy Critical Parameters-175")
                    )
                    { ht.Add("SentDateTime", ProcessAckorResponse(ht["boxID"].ToString(), "1",false)); isAck = true; log.InfoFormat("Response(BoxID={0}, SeqNo = {1}, Message={2}, ACK={3})", new object[] { ht["boxID"] != null ? ht["boxID"].ToString() : "0", ht["seqN"] != null ? ht["seqN"].ToString() : "0", ht["msg"] != null ? ht["msg"].ToString() : "0", isAck }); }

                    log.InfoFormat("<!--------------------Teltonika Start-------------------------->");
                    log.InfoFormat("<!ParsePacket : " + (parser == null ? "True" : "False") + ">");
                    string message = parser.LogMessagesInDatabase(m.Priority == MessagePriority.High, ht, log, isAck);
                    log.InfoFormat("<!---------------------Teltonika End-------------------------->");
                    if (ht["msg"].Equals("Send MDT Message to Server-077") && message == string.Empty)
                    {
                        string commandToQueueDevice = null;
                        DateTime seqTime = System.DateTime.Now;
                        DateTime now = seqTime.ToUniversalTime();
                        string mdtMsg = ht["Param"].ToString();
                        string[] parameters = mdtMsg.Split('|')[1].Split(';');
                        mdtMsg = string.Empty;
                        if (parameters.Length >= 2)
                        {

                            mdtMsg = parameters[0] + ",002," + parameters[1] + "," + now.Day + "," + now.Month + "," + now.Year.ToString().Substring(2, 2) + "," + now.Hour + "," + now.Minute + "," + now.Second;

                            log.InfoFormat("Getting Command Information from DB");
                            DataTable dtCommandInfo = new DataTable();
                            try
                            {
                                dtCommandInfo = dataAccess.FrameCommand(ht["boxID"].ToString());
                                if (dtCommandInfo.Rows.Count > 0)
                                {
                                    string commAddress = dtCommandInfo.Rows[0]["CommAddressValue"].ToString();
                                    string[] comAdrArr = commAddress.Split(':');

                                    commandToQueueDevice = "IP=" + comAdrArr[0] + ";Port=" + comAdrArr[1] + ";Message=*;DeviceID=" + dtCommandInfo.Rows[0]["BoxID"] + (string.IsNullOrEmpty(mdtMsg) ? "" : ";Param=" + mdtMsg) + ";DCLID=" + dtCommandInfo.Rows[0]["SystemInstalled"].ToString() + ";UserID=1";

                                    log.InfoFormat("Invoking the command 'Server ACK to MDT for Outgoing message' for the MDT Msg recieved from Device");
                                    ProcessIncomingNotification(commandToQueueDevice);
                                }
                                else
                                {
                                    log.InfoFormat("No Command Information for sending the MDT Message ACK from Server to Device");
                                }
                            }
                            catch (Exception ex)
                            {
                                log.ErrorFormat("Error in getting Communication Info from DB for sending the MDT Message ACK from Server to Device : " + ex.Message);
                            }
                        }
                        else
                        {
                            log.InfoFormat("No Parameter Information for sending the MDT Message ACK from Server to Device");
                        }
                    }
                    // A deadlock result is sent to packetQueue, so its retry is read by the main
                    // queue's handler.
                    if (message.EndsWith("deadlock victim. Rerun the transaction."))
                    {

                        log.InfoFormat("Resending the message to Queue on error while updating the message into the Database(BoxID={0}, SeqNo = {1}, Message={2}, ACK={3})", ht["boxID"].ToString(), ht["seqN"].ToString(), ht["msg"].ToString(), isAck);
                        packetQueue.Send(m);
                    }
                    else if (!message.Contains("Data Integrity Violation")
                        && message != string.Empty)
                    {
                        log.InfoFormat("Log the Error Packets in the SLS Error Packet Log file(BoxID={0}, SeqNo = {1}, Message={2}, ACK={3})", ht["boxID"].ToString(), ht["seqN"].ToString(), ht["msg"].ToString(), isAck);
                        errorPacketsLog.Error("<string>" + messageRecieved + "</string>");

                        CheckBoxErrorPacketsCount(boxId);
                        DataRow notificationsDatarow = notificationsSent.Rows.Find(Convert.ToInt64(boxId));
                        if (notificationsDatarow != null)
                        {
                            if (Convert.ToInt32(notificationsDatarow["IsEmailSent"]) == 0)
                            {
                                SendEmailOnError((boxId == string.Empty ? "" : "Box ID : " + boxId + ", SeqN : " + seqNo + ", Message : " + msg + ", ") + "Error in updating the Message in the Database : " + message);
                            }
                        }
                    }
                    else
                    {
                        log.InfoFormat("Logged in Database(BoxID={0}, SeqNo = {1}, Message={2}, ACK={3})", ht["boxID"].ToString(), ht["seqN"].ToString(), ht["msg"].ToString(), isAck);
                        log.InfoFormat("Deleting message boxId={0} origDateTime={1} msgType={2}", ht["boxID"].ToString(), (ht["origTime"] == null ? DateTime.Now.ToUniversalTime().ToString("dd/MM/yyyy-h.mm.ss.tt") : ht["origTime"].ToString()), ht["msg"].ToString());
                    }
                    log.InfoFormat("EndSession( BoxID={0}, UserId=0)", ht["boxID"].ToString());
                }
                else if (m.Priority == MessagePriority.Lowest)
                {
                    log.InfoFormat("CommSession( Invalid Message = {0})", messageRecieved);
                    parser.LogInvalidData(messageRecieved, ht, log);
                    log.InfoFormat("Invalid Packet: Queued Time Vs Processed Time ==> {0} Vs {1} ", m.Label, System.DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss tt"));
                    log.Info("EndSession( Invalid Message )");
                }
            }
            catch (MessageQueueException ex)
            {
                log.ErrorFormat("Error in Processing : {0}", ex.Message);
                SendEmailOnError("Message Queue Exception : " + ex.Message);
                if (ex.MessageQueueErrorCode == MessageQueueErrorCode.IOTimeout) { }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Receiving Messages - Error in Processing : {0}", ex.Message);
                SendEmailOnError((boxId == string.Empty ? "" : "Box ID : " + boxId + ", SeqN : " + seqNo + ", Message : " + msg + ", ") + "Error in Receiving Messages  : " + ex.Message);
            }
            finally
            {
                parser.Dispose();
                dataAccess.Dispose();
                if (!canStop)
                {
                    // Re-arms the queue that raised this event, taken from the sender.
                    messageQueue.BeginReceive();
                    log.Info("messageQueue.BeginReceive");
                }
            }
        }
        /// <summary>
        /// Processes messages from the third queue the same way as the other two handlers; unlike
        /// them, it logs every message body whatever EnableDetailLog is set to.
        /// </summary>
        private void rtPacketQueue_ReceiveCompleted(object sender, System.Messaging.ReceiveCompletedEventArgs e)
        {
            lastMessageDateTime = System.DateTime.Now;
            MessageQueue messageQueue = (MessageQueue)sender;
            log.Info("Ruptella packetQueue_ReceiveCompleted: " + lastMessageDateTime);
            log.Info("Ruptella packetQueue_ReceiveCompleted QueueName: " + messageQueue.QueueName);

            ParsePacketInformation parser = new ParsePacketInformation();
            DataAccess dataAccess = new DataAccess();
            if (qmessageCountLimit > 0)
            {
                int messageCount = 0;
                try { log.InfoFormat("Number of messages in the Message Queue : " + messageCount); }
                catch (MessageQueueException ex)
                {
                    if (ex.MessageQueueErrorCode == MessageQueueErrorCode.IOTimeout)
                    {
                        log.InfoFormat("Error in getting the Message Count : " + ex.Message);
                    }
                }
            }

            string msg = string.Empty;
            string boxId = string.Empty;
            string seqNo = string.Empty;
            try
            {
                Message m = messageQueue.EndReceive(e.AsyncResult);
                // Logged without the EnableDetailLog check used by the other two handlers.
                log.Info("Ends receiving of the Ruptella message: " + m.Body.ToString());
                string messageRecieved = Convert.ToString(m.Body.ToString());
                Hashtable ht = m.Priority == MessagePriority.Highest ? new Hashtable() : parser.GetDataInPacket(messageRecieved);
                if (m.Priority == MessagePriority.Highest)
                {
                    log.InfoFormat("Check OTA ACK or Response");
                    CheckOTAAckOrResponse(m.Body.ToString());
                }
                else if (m.Priority != MessagePriority.Lowest)
                {
                    msg = ht["msg"].ToString();
                    boxId = ht["boxID"].ToString();
                    seqNo = ht["seqN"].ToString();

                    log.InfoFormat("CommSession( boxID = {0}, userID = 0, ProtocolType = {1})", new object[] { ht["boxID"].ToString(), protocolName });
                    log.InfoFormat("{0}.ProcessMessage( BoxID = {1}, SeqNo = {2}, Type = {3} )", new object[] { protocolName, ht["boxID"].ToString(), ht["seqN"].ToString(), ht["msg"].ToString() });

                    bool isAck = false;
                    // Same acknowledgement list as the other handlers, and it needs the same
                    // upkeep.
                    if
                    (
                        ht["msg"].Equals("Acknowledgement-020")
                        || ht["msg"].Equals("Position Update-018")
                        || ht["msg"].Equals("Send Box Setup-021")
                        || ht["msg"].Equals("Send Box Status-022")
                        || ht["msg"].Equals("SendGeoZoneIDs-028")
                        || ht["msg"].Equals("Send Fuel Level Parameter-040")
                        || ht["msg"].Equals("Send Extended BoxSetup-055")
                        || ht["msg"].Equals("Send Device Sleep And Wakeup Time-054")
                        || ht["msg"].Equals("Send External Module-056")
                        || ht["msg"].Equals("Send EEPROM-053")
                        || ht["msg"].Equals("Send Backup Battery Settings-073")
                        || ht["msg"].Equals("Send All External Sensor Status-074")
                        || ht["msg"].Equals("Send Driver ID and Status-075")
                        || ht["msg"].Equals("Send MDT Message to Server-077")
                        || ht["msg"].Equals("Device ACK to Server for Incoming Message-099")
                        || ht["msg"].Equals("Send Default Dial Number-095")
                        || ht["msg"].Equals("Send Harsh Thresholds-097")
                        || ht["msg"].Equals("Send Live Track Parameters-104")
                        || ht["msg"].Equals("Send Keep Alive Interval-105")
                        || ht["msg"].Equals("Send All Speed Band Parameter-114")
                        || ht["msg"].Equals("Murphy Critical Parameters-175")
                    )
                    { ht.Add("SentDateTime", ProcessAckorResponse(ht["boxID"].ToString(), "1",false)); isAck = true; log.InfoFormat("Response(BoxID={0}, SeqNo = {1}, Message={2}, ACK={3})", new object[] { ht["boxID"] != null ? ht["boxID"].ToString() : "0", ht["seqN"] != null ? ht["seqN"].ToString() : "0", ht["msg"] != null ? ht["msg"].ToString() : "0", isAck }); }

                    log.InfoFormat("<!--------------------Ruptella Start-------------------------->");
                    log.InfoFormat("<!ParsePacket : " + (parser == null ? "True" : "False") + ">");
                    string message = parser.LogMessagesInDatabase(m.Priority == MessagePriority.High, ht, log, isAck);
                    log.InfoFormat("<!---------------------Ruptella End-------------------------->");
                    if (ht["msg"].Equals("Send MDT Message to Server-077") && message == string.Empty)
                    {
                        string commandToQueueDevice = null;
                        DateTime seqTime = System.DateTime.Now;
                        DateTime now = seqTime.ToUniversalTime();
                        string mdtMsg = ht["Param"].ToString();
                        string[] parameters = mdtMsg.Split('|')[1].Split(';');
                        mdtMsg = string.Empty;
                        if (parameters.Length >= 2)
                        {

                            mdtMsg = parameters[0] + ",002," + parameters[1] + "," + now.Day + "," + now.Month + "," + now.Year.ToString().Substring(2, 2) + "," + now.Hour + "," + now.Minute + "," + now.Second;

                            log.InfoFormat("Getting Command Information from DB");
                            DataTable dtCommandInfo = new DataTable();
                            try
                            {
                                dtCommandInfo = dataAccess.FrameCommand(ht["boxID"].ToString());
                                if (dtCommandInfo.Rows.Count > 0)
                                {
                                    string commAddress = dtCommandInfo.Rows[0]["CommAddressValue"].ToString();
                                    string[] comAdrArr = commAddress.Split(':');

                                    commandToQueueDevice = "IP=" + comAdrArr[0] + ";Port=" + comAdrArr[1] + ";Message=*;DeviceID=" + dtCommandInfo.Rows[0]["BoxID"] + (string.IsNullOrEmpty(mdtMsg) ? "" : ";Param=" + mdtMsg) + ";DCLID=" + dtCommandInfo.Rows[0]["SystemInstalled"].ToString() + ";UserID=1";

                                    log.InfoFormat("Invoking the command 'Server ACK to MDT for Outgoing message' for the MDT Msg recieved from Device");
                                    ProcessIncomingNotification(commandToQueueDevice);
                                }
                                else
                                {
                                    log.InfoFormat("No Command Information for sending the MDT Message ACK from Server to Device");
                                }
                            }
                            catch (Exception ex)
                            {
                                log.ErrorFormat("Error in getting Communication Info from DB for sending the MDT Message ACK from Server to Device : " + ex.Message);
                            }
                        }
                        else
                        {
                            log.InfoFormat("No Parameter Information for sending the MDT Message ACK from Server to Device");
                        }
                    }
                    if (message.EndsWith("deadlock victim. Rerun the transaction."))
                    {

                        log.InfoFormat("Resending the message to Queue on error while updating the message into the Database(BoxID={0}, SeqNo = {1}, Message={2}, ACK={3})", ht["boxID"].ToString(), ht["seqN"].ToString(), ht["msg"].ToString(), isAck);
                        // As in the second handler, the deadlock retry goes to the main queue.
                        packetQueue.Send(m);
                    }
                    else if (!message.Contains("Data Integrity Violation")
                        && message != string.Empty)
                    {
                        log.InfoFormat("Log the Error Packets in the SLS Error Packet Log file(BoxID={0}, SeqNo = {1}, Message={2}, ACK={3})", ht["boxID"].ToString(), ht["seqN"].ToString(), ht["msg"].ToString(), isAck);
                        errorPacketsLog.Error("<string>" + messageRecieved + "</string>");

                        CheckBoxErrorPacketsCount(boxId);
                        DataRow notificationsDatarow = notificationsSent.Rows.Find(Convert.ToInt64(boxId));
                        if (notificationsDatarow != null)
                        {
                            if (Convert.ToInt32(notificationsDatarow["IsEmailSent"]) == 0)
                            {
                                SendEmailOnError((boxId == string.Empty ? "" : "Box ID : " + boxId + ", SeqN : " + seqNo + ", Message : " + msg + ", ") + "Error in updating the Message in the Database : " + message);
                            }
                        }
                    }
                    else
                    {
                        log.InfoFormat("Logged in Database(BoxID={0}, SeqNo = {1}, Message={2}, ACK={3})", ht["boxID"].ToString(), ht["seqN"].ToString(), ht["msg"].ToString(), isAck);
                        log.InfoFormat("Deleting message boxId={0} origDateTime={1} msgType={2}", ht["boxID"].ToString(), (ht["origTime"] == null ? DateTime.Now.ToUniversalTime().ToString("dd/MM/yyyy-h.mm.ss.tt") : ht["origTime"].ToString()), ht["msg"].ToString());
                    }
                    log.InfoFormat("EndSession( BoxID={0}, UserId=0)", ht["boxID"].ToString());
                }
                else if (m.Priority == MessagePriority.Lowest)
                {
                    log.InfoFormat("CommSession( Invalid Message = {0})", messageRecieved);
                    parser.LogInvalidData(messageRecieved, ht, log);
                    log.InfoFormat("Invalid Packet: Queued Time Vs Processed Time ==> {0} Vs {1} ", m.Label, System.DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss tt"));
                    log.Info("EndSession( Invalid Message )");
                }
            }
            catch (MessageQueueException ex)
            {
                log.ErrorFormat("Error in Processing : {0}", ex.Message);
                SendEmailOnError("Message Queue Exception : " + ex.Message);
                if (ex.MessageQueueErrorCode == MessageQueueErrorCode.IOTimeout) { }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Receiving Messages - Error in Processing : {0}", ex.Message);
                SendEmailOnError((boxId == string.Empty ? "" : "Box ID : " + boxId + ", SeqN : " + seqNo + ", Message : " + msg + ", ") + "Error in Receiving Messages  : " + ex.Message);
            }
            finally
            {
                parser.Dispose();
                dataAccess.Dispose();
                if (!canStop)
                {
                    // Re-arming here keeps the third queue read after every message, successful or
                    // not.
                    messageQueue.BeginReceive();
                    log.Info("messageQueue.BeginReceive");
                }
            }
        }

        /// <summary>
        /// Clears the pending command of a box and returns when it was sent. The box id must be
        /// numeric because it is converted with Convert.ToInt32 for the key lookup; otherwise
        /// FormatException is rethrown to the caller. With no pending row the result is the current
        /// UTC time and nothing changes. With a row, the result is its SentDateTime, and the
        /// database is updated only for type "0" or OTA, so type "1" from the queue handlers only
        /// removes the row.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private DateTime ProcessAckorResponse(string deviceID, string acknowledgementType,bool isOTA)
        {
            DateTime sentDateTimeFromSLS = System.DateTime.Now.ToUniversalTime();
            log.InfoFormat("Sent Date Time for No Ack: " + sentDateTimeFromSLS);
            
             DataAccess dataAccess = null;
            try
            {
                if (messagesSent.Rows.Count > 0)
                {
                    DataRow rowOfMessageSent = messagesSent.Rows.Find(Convert.ToInt32(deviceID));
                    if (rowOfMessageSent != null)
                    {
                        // SentDateTime is parsed with the same pattern and culture that
                        // AddMessageToList used to write it.
                        sentDateTimeFromSLS = DateTime.ParseExact(rowOfMessageSent["SentDateTime"].ToString(), "dd/MM/yyyy hh:mm:ss tt", CultureInfo.CurrentCulture);
                        log.InfoFormat("Sent Date Time for Ack: " + sentDateTimeFromSLS);
                        if (acknowledgementType.Equals("0") || isOTA)
                        {
                            log.InfoFormat("Updating the ACK or Expiry in the Database......");
                            dataAccess = new DataAccess();
                            dataAccess.UpdateMessageACKOrExpiry(rowOfMessageSent["BoxID"].ToString(), sentDateTimeFromSLS, acknowledgementType);
                            dataAccess.Dispose();
                        }
                        log.InfoFormat((acknowledgementType.Equals("0") ? "Expired : " : "Acknowledged : ") + "Device : " + rowOfMessageSent["BoxID"].ToString() + " Command  : " + rowOfMessageSent["Command"].ToString() + " Sent on :" + rowOfMessageSent["SentDateTime"].ToString());
                        // Removal has its own guard, so a failure here is only logged and the sent
                        // time is still returned.
                        try{
                            log.InfoFormat("Step 1 : Total Row Count : " + (messagesSent != null && messagesSent.Rows !=null? messagesSent.Rows.Count.ToString() : string.Empty) + " BoxId : " + (rowOfMessageSent !=null? rowOfMessageSent["BoxID"].ToString() : string.Empty) + " IsRowFind : " + (messagesSent != null && messagesSent.Rows != null && messagesSent.Rows.Find(Convert.ToInt32(deviceID)) != null? "True" : "False"));
                            messagesSent.Rows.Remove(rowOfMessageSent);
                            log.InfoFormat("Step 2 : Row Removed : Success");
                            messagesSent.AcceptChanges();
                            log.InfoFormat("Step 3 : Row removed and accept changes : Success");
                        }
                         catch(Exception ex){ log.InfoFormat("Step 4 : Ack / Response Exception : " + ex.Message.ToString()); }
                        log.InfoFormat("No error in getting ACK. Process ACK is cleared");
                    }
                }
            }
            catch { throw; }
            return sentDateTimeFromSLS;
        }

        /// <summary>
        /// Decides whether a queue length deserves a mail, using bands above qmessageCountLimit:
        /// [limit, limit+100), [limit+100, limit+200), [limit+200, limit+300), [limit+300,
        /// limit+800) and limit+800 upward. A mail goes out when messageCount falls in a band and
        /// qmessageCount is below that band's lower bound. Example with a limit of 1000: a count of
        /// 1150 is in the second band and mails if qmessageCount is under 1100.
        /// </summary>
        private void TriggerMessageCountEmail(int messageCount)
        {
            bool triggerEmail = false;
            if (messageCount >= qmessageCountLimit && messageCount < qmessageCountLimit + 100 && qmessageCount < qmessageCountLimit)
            {
                triggerEmail = true;
            }
            else if (messageCount >= qmessageCountLimit + 100 && messageCount < qmessageCountLimit + 200 && qmessageCount < (qmessageCountLimit + 100))
            {
                triggerEmail = true;
            }
            else if (messageCount >= qmessageCountLimit + 200 && messageCount < qmessageCountLimit + 300 && qmessageCount < (qmessageCountLimit + 200))
            {
                triggerEmail = true;
            }
            else if (messageCount >= qmessageCountLimit + 300 && messageCount < qmessageCountLimit + 800 && qmessageCount < (qmessageCountLimit + 300))
            {
                triggerEmail = true;
            }
            else if (messageCount >= qmessageCountLimit + 800 && qmessageCount < (qmessageCountLimit + 800))
            {
                triggerEmail = true;
            }
            else
            {
                triggerEmail = false;
            }
            if (triggerEmail)
            {
                StringBuilder stfc = new StringBuilder(GetFileContent("\\ServiceStoppedTemplate.txt"));
                stfc.Replace("<#User#>", "All");
                stfc.Replace("<#Message#>", "Number of messages in MSMQ in the System " + System.Net.Dns.GetHostName() + " has reached " + messageCount + ".");
                TriggerMail(stfc.ToString(), "CYRIVIO | SLS Service - PoC | Message Queue Count", ConfigurationManager.AppSettings["EmailList"], null);
            }
        }

        /// <summary>
        /// Counts error packets per box in one-minute windows. The first error creates a row with
        /// count 1 and a window ending one minute later. Inside the window each error adds one
        /// while the count is at most errorPacketsLimit; the first error that finds the count above
        /// the limit mails once and sets IsEmailSent. Example with a limit of 3: errors one to four
        /// raise the count to 4, and the fifth mails. A window that ends without a mail is replaced
        /// by a fresh row; a row with IsEmailSent 1 is left as it is.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void CheckBoxErrorPacketsCount(string boxId)
        {
            DateTime dateTime = System.DateTime.Now;
            bool sendNotification = false;
            DataRow row = notificationsSent.Rows.Find(Convert.ToInt64(boxId));
            if (row != null)
            {
                if (Convert.ToInt32(row["IsEmailSent"]) == 0)
                {
                    // Times are written with DateTime.ToString and read back with
                    // Convert.ToDateTime, both in the current culture, so the round trip relies on
                    // that culture staying the same.
                    if (dateTime > Convert.ToDateTime(row["ExpectedDateTime"]))
                    {
                        notificationsSent.Rows.Remove(row);
                        sendNotification = true;
                    }
                    else
                    {
                        if (Convert.ToInt32(row["NotificationCount"]) > errorPacketsLimit)
                        {
                            StringBuilder stfc = new StringBuilder(GetFileContent("\\ServiceStoppedTemplate.txt"));
                            stfc.Replace("<#User#>", "All");
                            stfc.Replace("<#Message#>", "Error Packets Count for the Box Id : " + boxId + " in the System " + System.Net.Dns.GetHostName() + " has been reached " + errorPacketsLimit + ".");
                            TriggerMail(stfc.ToString(), "CYRIVIO | SLS Service - PoC | Error Packets Count", ConfigurationManager.AppSettings["EmailList"], null);
                            row.BeginEdit();
                            row["IsEmailSent"] = 1;
                            row.EndEdit();
                        }
                        else
                        {
                            row.BeginEdit();
                            row["NotificationCount"] = Convert.ToInt32(row["NotificationCount"]) + 1;
                            row.EndEdit();
                        }
                    }
                }
            }
            else
            {
                sendNotification = true;
            }
            if (sendNotification)
            {
                DataRow newRow = notificationsSent.NewRow();
                newRow["BoxID"] = boxId;
                newRow["NotificationCount"] = 1;
                newRow["IsEmailSent"] = 0;
                newRow["DateTime"] = dateTime.ToString();
                newRow["ExpectedDateTime"] = dateTime.AddMinutes(1).ToString();
                notificationsSent.Rows.Add(newRow);
            }
        }

        /// <summary>
        /// Closes the WCF host first, so no further commands are accepted, then mails the stop
        /// notice with the host name and local time.
        /// </summary>
        protected override void OnStop()
        {
            StopSLSListener();
            StringBuilder stfc = new StringBuilder(GetFileContent("\\ServiceStoppedTemplate.txt"));
            stfc.Replace("<#User#>", "All");
            stfc.Replace("<#Message#>", "The SLS Service in the System " + System.Net.Dns.GetHostName() + " has been stopped at " + DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss tt") + ".");
            try
            { TriggerMail(stfc.ToString(), "CYRIVIO | SLS Service - PoC | Info | Service Stopped", ConfigurationManager.AppSettings["EmailList"], null); }
            catch (Exception ex)
            { log.Info("SLS Service - PoC Service Stopped mail not triggered due to " + ex.Message.ToString()); }
        }

        /// <summary>
        /// Setting serviceHost to null after closing keeps a later StartSLSListener from closing
        /// the same host again.
        /// </summary>
        private void StopSLSListener()
        {
            if (serviceHost != null)
            { serviceHost.Close(); }
            serviceHost = null;
        }

        /// <summary>
        /// Disposes the component container created in InitializeComponent, then lets ServiceBase
        /// release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the component container and sets ServiceName to Service1, the name this
        /// ServiceBase instance reports.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
