/*
 * Keeps a configured set of Windows services running, restarts a second set once a day, and
 * watches the length of a private MSMQ queue, reporting by SMTP mail. OnStart reads its intervals
 * and the queue limit from appSettings and enables three timers: timer1 starts any listed service
 * that isn't running, timer2 compares the clock with the restart time each minute, and timer4
 * counts queue messages. Each handler stops its own timer while working and restarts it in
 * finally, so one timer's ticks never overlap, though different timers can run at the same time.
 * Errors and queue alerts are mailed from template files with <#User#> and <#Message#>
 * placeholders. qmessageCount carries the previous queue count between timer4 ticks, so alerts
 * fire only when the count rises into a new band.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Threading;
using System.Net;
using System.Net.Mail;
using log4net;
using System.Text;
using System.IO;
using System.Messaging;

namespace CYRIVIO_Monitoring_Service
{
    public class Techno_Monitoring_Service : ServiceBase
    {
        /// <summary>
        /// Drives MonitorServices(false) at the TimeInterval period. Its Elapsed handler is
        /// attached in InitializeComponent, while the handlers for timer2 and timer4 are attached
        /// in OnStart.
        /// </summary>
        private System.Timers.Timer timer1;
        private System.Timers.Timer timer2;
        private System.Timers.Timer timer3;
        private System.Timers.Timer timer4;
        private bool isStart = false;

        /// <summary>
        /// Queue-length alert threshold read from MessageQueueLimit in OnStart. The alert bands in
        /// TriggerMessageCountEmail lie 100, 200, 300 and 800 above it.
        /// </summary>
        private int qmessageCountLimit = 0;
        /// <summary>
        /// Queue count seen on the previous timer4 tick, 0 before the first one. It is written only
        /// after a successful read, so a failed read keeps the older value.
        /// </summary>
        private int qmessageCount = 0;

        private static readonly ILog log = LogManager.GetLogger(typeof(Techno_Monitoring_Service).Name);
        private System.ComponentModel.IContainer components = null;

        protected static readonly ILog logging = LogManager.GetLogger
        (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);


        public Techno_Monitoring_Service()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                isStart = false;
                // All four settings are parsed before any timer is enabled. A missing key
                // (ToString on null throws) or a non-numeric value therefore lands in the catch
                // with every timer still off and no start mail sent.
                long timeToCheck = Convert.ToInt64(ConfigurationManager.AppSettings["TimeInterval"].ToString());
                long timeIntervalForMSMQ = Convert.ToInt64(ConfigurationManager.AppSettings["IntervalForMSMQ"].ToString());
                long timeIntervalForRestart = Convert.ToInt64(ConfigurationManager.AppSettings["TimeIntervalForRestart"].ToString());

                qmessageCountLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MessageQueueLimit"].ToString());

                ///** Timer1
                timer1.Enabled = true;
                // The settings are in seconds and Interval is in milliseconds: TimeInterval=30
                // gives 30 * 1000 = 30000 ms between checks.
                timer1.Interval = timeToCheck * 1000;


                ///** Timer2
                timer2.Enabled = true;
                // Fixed one-minute tick, so the HH:mm comparison in timer2_Elapsed is made about
                // once per minute.
                timer2.Interval = 60000;
                timer2.Elapsed += new System.Timers.ElapsedEventHandler(this.timer2_Elapsed);

                ///** Timer4
                timer4.Enabled = true;
                timer4.Interval = timeIntervalForMSMQ * 1000;
                timer4.Elapsed += new System.Timers.ElapsedEventHandler(this.timer4_Elapsed);

                // GetFileContent returns an empty string when the template can't be read; the
                // Replace calls then find nothing and the mail goes out with an empty body.
                StringBuilder sbStart = new StringBuilder(GetFileContent(@"\ServiceStoppedTemplate.txt"));
                sbStart.Replace("<#User#>", "All");
                sbStart.Replace("<#Message#>", "The DALVEVEL Watcher Service in the system '" + Dns.GetHostName() + "' has been started at "
                                               + DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss tt") + ".");
                // TriggerMail logs its own failures, so a mail problem never reaches the catch
                // below.
                TriggerMail(sbStart.ToString(), "DALVEVEL | DALVEVEL Watcher Service | Info | Service Started",
                            ConfigurationManager.AppSettings["EmailList"], null);
            }

            catch (Exception ex)
            {
                // Only the message is logged and OnStart returns normally, so the service reports
                // as started even if its timers were never enabled.
                log.Error("Error in Starting the Service : " + ex.Message);
            }

        }

        /// <summary>
        /// The timers are stopped and disposed before the stop mail so no new ticks begin; a
        /// handler already running on a pool thread is not waited for.
        /// </summary>
        protected override void OnStop()
        {
            timer1.Enabled = false;
            timer1.Stop();
            timer1.Dispose();

            timer2.Enabled = false;
            timer2.Stop();
            timer2.Dispose();

            timer3.Enabled = false;
            timer3.Stop();
            timer3.Dispose();

            timer4.Enabled = false;
            timer4.Stop();
            timer4.Dispose();

            StringBuilder sbStop = new StringBuilder(GetFileContent(@"\ServiceStoppedTemplate.txt"));
            sbStop.Replace("<#User#>", "All");
            sbStop.Replace("<#Message#>", "The DALVEVEL Watcher Service in the system '" + Dns.GetHostName() + "' has been stopped at "
                                           + DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss tt") + ".");
            TriggerMail(sbStop.ToString(), "DALVEVEL | DALVEVEL Watcher Service | Info | Service Stopped",
                        ConfigurationManager.AppSettings["EmailList"], null);

            log.Info("DALVEVEL Watcher Service has been Stopped");
        }

        #region Timer Methods

        private void timer1_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Stopping first keeps a slow pass from overlapping the next Elapsed, which
            // System.Timers.Timer would otherwise raise on another pool thread. The finally block
            // re-arms the timer, so the next check comes one full interval after this one ends.
            timer1.Stop();

            try
            {
                /** Monitor Services */
                this.MonitorServices(false);
            }
            catch (Exception)
            { }
            finally
            {
                timer1.Start();
            }
        }

        private void timer2_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            timer2.Stop();

            try
            {
                // A missing RestartTime makes ToString throw; the empty catch swallows it and the
                // check simply repeats next minute.
                string configuredTime = ConfigurationManager.AppSettings["RestartTime"].ToString();
                string presentTime = DateTime.Now.ToString("HH:mm");

                // This is an exact string match in 24-hour form: RestartTime "03:00" matches any
                // tick from 03:00:00 to 03:00:59. The timer is stopped during the restart and
                // ticks are at least 60 s apart, so there is at most one match a day.
                if (configuredTime == presentTime)
                {
                    /** Monitor Restart Services */
                    this.MonitorRestartServices(true);
                    // This runs after every listed service was asked to stop, so the restart is a
                    // stop of the whole list followed by a start of the whole list. A failure to
                    // stop is mailed but does not prevent the start pass.
                    this.MonitorRestartServices(false);
                }
            }
            catch (Exception)
            { }
            finally
            {
                timer2.Start();
            }
        }

        private void timer3_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            timer3.Stop();

            try
            {
                this.MonitorServices(true);
                this.MonitorServices(false);
            }
            catch (Exception)
            { }
            finally
            {
                timer3.Start();
            }
        }

        private void timer4_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Stopped during the read so that a slow or timing-out queue call cannot let reads
            // pile up.
            timer4.Stop();

            try
            {
                int messageCount = 0;

                // Direct format name for a private queue on the configured machine: QueuingSystem
                // "host1" and QueueName "orders" give FormatName:DIRECT=OS:host1\private$\orders.
                MessageQueue mqRead = new MessageQueue(@"FormatName:DIRECT=OS:" + ConfigurationManager.AppSettings["QueuingSystem"] + "\\private$\\" + ConfigurationManager.AppSettings["QueueName"]);
                mqRead.MessageReadPropertyFilter.SetAll();
                mqRead.Formatter = new XmlMessageFormatter(new Type[] { typeof(string) });

                // GetAllMessages returns a snapshot array without removing anything from the
                // queue; only its Length is used.
                Message[] mss = mqRead.GetAllMessages();
                mqRead.Dispose();
                messageCount = mss.Length;

                log.InfoFormat("Number of messages in the Message Queue : " + messageCount);

                // Called before qmessageCount is updated, so the alert check compares this count
                // with the previous tick's count.
                TriggerMessageCountEmail(messageCount);

                qmessageCount = messageCount;
            }
            catch (MessageQueueException msqe)
            {
                // IOTimeout is logged as information, other errors as errors; the next tick tries
                // again.
                if (msqe.MessageQueueErrorCode == MessageQueueErrorCode.IOTimeout)
                {
                    log.InfoFormat("Error in getting the Message Count : " + msqe.Message);
                }
                else
                {
                    log.Error("Error in getting the Message Count : " + msqe.Message);
                }
            }
            catch (Exception ex)
            {
                log.Error("Error in getting the Message Count : " + ex.Message);
            }
            finally
            {
                timer4.Start();
            }
        }

        #endregion


        #region Service Monitoring Methods

        /// <summary>
        /// With IsStop false, starts each listed service that is not running; with IsStop true,
        /// stops each listed service. ServicesName holds names joined by '$': "SvcA$SvcB" gives
        /// SvcA and then SvcB, both on ServiceMachineName. Each name gets its own try, so one
        /// failure is logged and mailed and the loop goes on.
        /// </summary>
        public void MonitorServices(bool IsStop)
        {
            if (ConfigurationManager.AppSettings["ServicesName"].ToString() != string.Empty)
            {
                // This initial instance gives the finally block something to dispose if the
                // constructor throws on the first name.
                ServiceController sct = new ServiceController();
                string dbservices = ConfigurationManager.AppSettings["ServicesName"].ToString();
                string dbservicemachine = ConfigurationManager.AppSettings["ServiceMachineName"].ToString();

                string[] strServiceArray = dbservices.Split('$');

                foreach (string strService in strServiceArray)
                {
                    try
                    {
                        sct = new ServiceController(strService, dbservicemachine);

                        if (!IsStop)
                        {
                            // A service that can't be queried is skipped with no log or mail,
                            // because CheckServiceAvailableOrNot turns that error into false.
                            if (CheckServiceAvailableOrNot(sct))
                            {
                                if (sct.Status != ServiceControllerStatus.Running)
                                {
                                    sct.Start();
                                    // Waits as long as the service control manager gives a
                                    // service to start, 30 seconds; past that the catch mails.
                                    sct.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                                    log.Info(strService + " Service is started by DALVEVEL Watcher Service");
                                }
                            }
                        }
                        else
                        {
                            if (CheckServiceAvailableOrNot(sct))
                            {
                                // Stop is called whatever the current status. If the service can't
                                // be stopped, for example because it is not running, the exception
                                // goes to the catch, which logs and mails it.
                                sct.Stop();
                                sct.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                                log.Info(strService + " Service is stopped by DALVEVEL Watcher Service");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (!IsStop)
                        {
                            log.Error("Error in starting " + strService + " Service : " + ex.Message);
                            SendErrorMessage("Error in starting " + strService + " Service : " + ex.Message);
                        }
                        else
                        {
                            log.Error("Error in Stopping " + strService + " Service : " + ex.Message);
                            SendErrorMessage("Error in Stopping " + strService + " Service : " + ex.Message);
                        }
                    }
                    finally
                    {
                        sct.Dispose();
                    }
                }

            }

        }

        /// <summary>
        /// Runs the same start/stop pass as MonitorServices over the RestartServicesName list.
        /// timer2_Elapsed calls it with true and then false to restart that list at RestartTime.
        /// </summary>
        public void MonitorRestartServices(bool IsStop)
        {
            if (ConfigurationManager.AppSettings["RestartServicesName"].ToString() != string.Empty)
            {
                ServiceController sct = new ServiceController();
                string dbservices = ConfigurationManager.AppSettings["RestartServicesName"].ToString();
                string dbservicemachine = ConfigurationManager.AppSettings["ServiceMachineName"].ToString();

                string[] strServiceArray = dbservices.Split('$');

                foreach (string strService in strServiceArray)
                {
                    try
                    {
                        sct = new ServiceController(strService, dbservicemachine);

                        if (!IsStop)
                        {
                            if (CheckServiceAvailableOrNot(sct))
                            {
                                if (sct.Status != ServiceControllerStatus.Running)
                                {
                                    sct.Start();
                                    sct.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                                    log.Info(strService + " Service is started by DALVEVEL Watcher Service");
                                }
                            }
                        }
                        else
                        {
                            if (CheckServiceAvailableOrNot(sct))
                            {
                                sct.Stop();
                                sct.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                                log.Info(strService + " Service is stopped by DALVEVEL Watcher Service");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (!IsStop)
                        {
                            log.Error("Error in starting " + strService + " Service : " + ex.Message);
                            SendErrorMessage("Error in starting " + strService + " Service : " + ex.Message);
                        }
                        else
                        {
                            log.Error("Error in Stopping " + strService + " Service : " + ex.Message);
                            SendErrorMessage("Error in Stopping " + strService + " Service : " + ex.Message);
                        }
                    }
                    finally
                    {
                        sct.Dispose();
                    }
                }

            }

        }


        /// <summary>
        /// Puts the host name and errorMessage into Service_Error_Template.txt and mails the result
        /// to EmailList. Each failing service in a pass sends its own mail.
        /// </summary>
        public void SendErrorMessage(string errorMessage)
        {

            StringBuilder sbError = new StringBuilder();

            sbError = new StringBuilder(GetFileContent(@"\Service_Error_Template.txt"));
            sbError.Replace("<#User#>", "All");
            sbError.Replace("<#Message#>", "Error in DALVEVEL Watcher Service in the system " + Dns.GetHostName() + " : " + errorMessage);
            TriggerMail(sbError.ToString(), "DALVEVEL Watcher Service Error", ConfigurationManager.AppSettings["EmailList"], null);

        }

        /// <summary>
        /// Reads fileName appended as given, leading backslash included, to the application base
        /// directory. Any failure, such as a missing file, is logged and yields an empty string,
        /// which callers still use as the mail body.
        /// </summary>
        public string GetFileContent(string fileName)
        {
            try
            {
                FileStream fs = new FileStream(AppDomain.CurrentDomain.BaseDirectory + fileName, FileMode.Open, FileAccess.Read);
                StreamReader sr = new StreamReader(fs);

                string tempContent = sr.ReadToEnd();

                sr.Close();
                sr.Dispose();
                sr = null;

                fs.Close();
                fs.Dispose();
                fs = null;

                return tempContent;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Error in reading file : " + fileName + " - " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Reading Status makes the controller query the service control manager. The value is read
        /// only to see whether that query throws, which marks a service that does not exist or
        /// cannot be reached.
        /// </summary>
        private bool CheckServiceAvailableOrNot(ServiceController scCheck)
        {
            try
            {
                string staus = scCheck.Status.ToString();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        #region Method to Send Mails

        /// <summary>
        /// Builds a new SmtpClient on each call from ExchangeServer, PortForEmail and the login
        /// settings, then sends an HTML mail from DefaultFromAddress. toAddresses may hold several
        /// comma-separated addresses, because MailAddressCollection.Add parses a list. Any error,
        /// including a missing setting or a failed send, is logged and swallowed, so callers never
        /// see it.
        /// </summary>
        public void TriggerMail(string bodyContent, string subject, string toAddresses, System.Net.Mail.Attachment attachment)
        {
            try
            {
                SmtpClient SmtpServer = new SmtpClient(ConfigurationManager.AppSettings["ExchangeServer"],
                    Convert.ToInt32(ConfigurationManager.AppSettings["PortForEmail"].ToString()));
                SmtpServer.Credentials = new NetworkCredential(ConfigurationManager.AppSettings["LoginCredentialUserName"].ToString(),
                    ConfigurationManager.AppSettings["LoginCredentialPassword"].ToString());

                MailMessage mail = new MailMessage();
                mail.Body = bodyContent;
                mail.IsBodyHtml = true;
                mail.Subject = subject;
                mail.From = new System.Net.Mail.MailAddress(ConfigurationManager.AppSettings["DefaultFromAddress"].ToString());
                mail.To.Add(toAddresses);

                if (attachment != null)
                {
                    mail.Attachments.Add(attachment);
                }

                // Send is synchronous, so the calling timer handler waits for the SMTP exchange to
                // finish.
                SmtpServer.Send(mail);
                mail.Dispose();
                SmtpServer.Dispose();
            }
            catch (Exception ex)
            {
                log.Error("Error in sending Mail in DALVEVEL Watcher Service: " + ex.Message);
            }
        }

        /// <summary>
        /// Mails only when the count has risen into a new band above qmessageCountLimit (L): [L,
        /// L+100), [L+100, L+200), [L+200, L+300), [L+300, L+800) and L+800 upward. Each branch
        /// also needs the previous count to be below that band's lower edge, so staying in a band
        /// or falling into one sends no mail.
        /// </summary>
        private void TriggerMessageCountEmail(int messageCount)
        {
            bool isSendEmail = false;
            StringBuilder sbQCountMail;

            // With L = 500: going from 450 to 520 mails, but a next count of 560 does not, since
            // 520 is not below 500. A jump from 450 to 750 mails once, for the [700, 800) band. A
            // drop from 900 to 650 does not mail, and counts under 500 never mail.
            if ((messageCount >= qmessageCountLimit) && (messageCount < qmessageCountLimit + 100) && (qmessageCount < qmessageCountLimit))
            {
                isSendEmail = true;
            }
            else if ((messageCount >= qmessageCountLimit + 100) && (messageCount < qmessageCountLimit + 200) && (qmessageCount < qmessageCountLimit + 100))
            {
                isSendEmail = true;
            }
            else if ((messageCount >= qmessageCountLimit + 200) && (messageCount < qmessageCountLimit + 300) && (qmessageCount < qmessageCountLimit + 200))
            {
                isSendEmail = true;
            }
            else if ((messageCount >= qmessageCountLimit + 300) && (messageCount < qmessageCountLimit + 800) && (qmessageCount < qmessageCountLimit + 300))
            {
                isSendEmail = true;
            }
            else if ((messageCount >= qmessageCountLimit + 800) && (qmessageCount < qmessageCountLimit + 800))
            {
                isSendEmail = true;
            }
            else
            {
                isSendEmail = false;
            }

            if (isSendEmail)
            {
                // Uses the same template as the start and stop mails, filled with the host name
                // and the count.
                sbQCountMail = new StringBuilder(GetFileContent(@"\ServiceStoppedTemplate.txt"));
                sbQCountMail.Replace("<#User#>", "All");

                sbQCountMail.Replace("<#Message#>", "Number of messages in MSMQ in the System " + Dns.GetHostName() + " has reached "
                                               + messageCount + ".");

                TriggerMail(sbQCountMail.ToString(), "DALVEVEL | Watcher Service | Message Queue Count", ConfigurationManager.AppSettings["EmailList"], null);
            }
                
        }



        #endregion

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.timer1 = new System.Timers.Timer();
            this.timer2 = new System.Timers.Timer();
            this.timer3 = new System.Timers.Timer();
            this.timer4 = new System.Timers.Timer();
            ((System.ComponentModel.ISupportInitialize)(this.timer1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.timer2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.timer3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.timer4)).BeginInit();
            // 
            // timer1
            // 
            this.timer1.Interval = 5000;
            this.timer1.Elapsed += new System.Timers.ElapsedEventHandler(this.timer1_Elapsed);
            // 
            // timer2
            // 
            this.timer2.Interval = 5000;

            // 
            // timer3
            // 
            this.timer3.Interval = 5000;

            // 
            // timer4
            // 
            this.timer4.Interval = 1000;
            // 
            // Techno_Monitoring_Service
            // 
            this.ServiceName = "Techno_Watcher";
            ((System.ComponentModel.ISupportInitialize)(this.timer1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.timer2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.timer3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.timer4)).EndInit();

        }

        /// <summary>
        /// The timers are not disposed here; OnStop disposes them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

    }
}
