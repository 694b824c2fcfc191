/*
 * Runs as a .NET service that polls the database on several System.Timers timers and sends what it
 * finds as SMTP mail, as HTTP GET requests to an SMS gateway, and as mobile push messages. OnStart
 * loads the gateway error codes, the field replacement table, the shared SMTP client and the SMS
 * request templates, then starts the timers and runs the RFID, organisation and vehicle checks
 * once right away. OnStop stops the timers and mails a stop notice. Every handler except the
 * two-hour refresh stops its own timer, runs one check under the instance lock and restarts the
 * timer in finally. The checks share the SMTP client, the message and template fields, the SMS
 * templates and the repeat counter that limits error mails. Per row, a failure is logged, mailed
 * and, for many queued notification rows, written back as a status before the next row is handled.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Net.Mail;
using System.ServiceProcess;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using Microsoft.Practices.EnterpriseLibrary.Data;
using log4net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;

namespace IxvaLor
{

    partial class RENNEDOR_Notification_Service : ServiceBase
    {
        /// <summary>
        /// Each System.Timers.Timer raises Elapsed on a thread-pool thread. The shared fields below,
        /// such as message, client and emailMessageTemplate, are used from all of them, so each
        /// check takes the instance lock and the checks run one at a time.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger("ServiceLog");
        /// <summary>
        /// Two named log4net loggers. log takes the progress lines written by WriteLog and the send
        /// failures of TriggerMail. Errorlog takes the error lines from the catch blocks, each
        /// prefixed with the name of the enclosing method, which a StackFrame built inside that
        /// catch supplies.
        /// </summary>
        private static readonly ILog Errorlog = LogManager.GetLogger("ErrorLog");

        /// <summary>
        /// Polls the queued email, SMS and push notifications and the maintenance-service mails.
        /// Its handler stops it for each run and restarts it afterwards, so the gap between runs is
        /// counted from the end of one run, not from its start.
        /// </summary>
        private System.Timers.Timer notificationChecker;
        /// <summary>
        /// Drives CheckOrgExpiry. Its interval is given in hours in configuration and converted to
        /// milliseconds in the constructor.
        /// </summary>
        private System.Timers.Timer orgExpiryNotification;
        /// <summary>
        /// Drives CheckVehExpiry. That check also sends the vehicle SMS rows, so those rows follow
        /// this interval too.
        /// </summary>
        private System.Timers.Timer VehExpiryNotification;
        /// <summary>
        /// Drives the device reporting check. Its interval comes from NotificationTime and is
        /// already in milliseconds.
        /// </summary>
        private System.Timers.Timer VehStatusNotification;
        /// <summary>
        /// Created only when EnableSMSBasedQuery is 1 and null otherwise. Every use of this field
        /// is guarded by the same setting.
        /// </summary>
        private System.Timers.Timer SMSBasedQuery;
        /// <summary>
        /// Created only when EnableRFIDSMS is 1 and null otherwise. Code that starts or stops it
        /// tests that setting first.
        /// </summary>
        private System.Timers.Timer RFIDStudentSMS;
        /// <summary>
        /// Refresh timer: its handler calls Start on the other timers, and it is the only timer
        /// whose handler never stops it.
        /// </summary>
        private System.Timers.Timer StartService;

        /// <summary>
        /// Last error text given to SendEmailOnError, and how many times in a row that same text
        /// has arrived. tmpErrorMsg starts as null, so the first error of any text resets
        /// errorcount to 1 before the limit is checked.
        /// </summary>
        private string tmpErrorMsg;
        private int errorcount = 1;
        /// <summary>
        /// Filled from FieldReplacements.xml in OnStart, before any timer starts.
        /// ReplaceFieldsWithData reads its first table as marker and column pairs.
        /// </summary>
        private DataSet fieldReplacer;
        /// <summary>
        /// Shared SMTP client created in OnStart from the ExchangeServer, PortForEmail and
        /// LoginCredential settings. The checks send through it, while TriggerMail and
        /// TriggerTripMail each build their own client.
        /// </summary>
        private SmtpClient client;
        /// <summary>
        /// Mail that the current check is building. It is replaced for each row, and the code that
        /// mails SMS send notices declares a local of the same name, so that code does not touch
        /// this field.
        /// </summary>
        private MailMessage message;
        /// <summary>
        /// Shared builder for the start, no-communication, error and stop mails. It is filled from
        /// a template file and then passed to TriggerMail. Several methods declare a local of the
        /// same name, which hides this field inside them.
        /// </summary>
        private StringBuilder emailMessageTemplate;

        // SMS Code below
        private char[] specialCharacters = new char[] { '{', '}', '\\', '[', '~', ']', '|', '^' };
        /// <summary>
        /// Request URL template built from the first settings row, containing &lt;#Destination#&gt;
        /// and &lt;#SMSMessage#&gt; markers. It starts empty, so a copy taken before SetSMSSettings
        /// runs, or after that method fails, is an empty string.
        /// </summary>
        private StringBuilder smsServiceRequest = new StringBuilder();
        /// <summary>
        /// Built from the second settings row. That is the same row the international template
        /// uses, so both builders hold identical text after SetSMSSettings.
        /// </summary>
        private StringBuilder OrgSMSServiceRequest = new StringBuilder();
        private StringBuilder internationalSMSServiceRequest = new StringBuilder();
        /// <summary>
        /// Maps the first word of an SMS gateway reply to a readable error text. AddErrorCodes
        /// fills it in OnStart. Any first word that is not a key counts as success.
        /// </summary>
        private Hashtable errorCodes = new Hashtable();
        /// <summary>
        /// Set by the catch blocks of notificationChecker_Elapsed. Each catch overwrites
        /// errorMessage, so only the last one recorded in a run is mailed when that handler
        /// finishes.
        /// </summary>
        private bool isError = false;
        private string errorMessage = string.Empty;

        /// <summary>
        /// Creates every timer and attaches its handler but starts none; OnStart starts them.
        /// Intervals are read from appSettings only here, so changing them takes effect after the
        /// service is restarted.
        /// </summary>
        public RENNEDOR_Notification_Service()
        {
            // Written before anything else in the constructor, so the entry appears even when a
            // later step, such as a bad interval setting, throws.
            WriteLog("Service In");

            InitializeComponent();

            notificationChecker = new System.Timers.Timer();
            notificationChecker.Interval = 10000; // 10 seconds
            // Handlers are attached once here. OnStart, StartService_Elapsed and the handlers only
            // call Start and Stop, so a handler is never attached twice.
            notificationChecker.Elapsed += new System.Timers.ElapsedEventHandler(this.notificationChecker_Elapsed);

            orgExpiryNotification = new System.Timers.Timer();
            // Converts hours to milliseconds: a setting of 24 gives 24 × 3,600,000 = 86,400,000
            // ms, and 0.5 gives 1,800,000 ms. A missing setting converts to 0. Timer.Interval
            // rejects values that are not positive with an ArgumentException, so the constructor
            // then throws.
            orgExpiryNotification.Interval = (Convert.ToDouble(ConfigurationManager.AppSettings["OrgExpiryCheckingDurationInHours"]) * 3600000);
            orgExpiryNotification.Elapsed += new System.Timers.ElapsedEventHandler(this.orgExpiryNotification_Elapsed);

            VehExpiryNotification = new System.Timers.Timer();
            // Uses the same hours-to-milliseconds conversion as above, so the same rule holds: the
            // setting must be present and greater than zero.
            VehExpiryNotification.Interval = (Convert.ToDouble(ConfigurationManager.AppSettings["VehExpiryCheckingDurationInHours"]) * 3600000);
            VehExpiryNotification.Elapsed += new System.Timers.ElapsedEventHandler(this.VehExpiryNotification_Elapsed);

            VehStatusNotification = new System.Timers.Timer();
            // Taken as milliseconds directly, unlike the two hour-based settings: 3600000 here
            // means one hour.
            VehStatusNotification.Interval = Convert.ToDouble(ConfigurationManager.AppSettings["NotificationTime"]);
            VehStatusNotification.Elapsed += new System.Timers.ElapsedEventHandler(this.VehStatusNotification_Elapsed);

            StartService = new System.Timers.Timer();
            StartService.Interval = 7200000;  // 2 hours
            StartService.Elapsed += new System.Timers.ElapsedEventHandler(this.StartService_Elapsed);

            // Convert.ToInt32 turns a missing setting into 0, so the timer is built only for the
            // value 1. A value that is not numeric throws FormatException here and the constructor
            // fails.
            if (Convert.ToInt32(ConfigurationManager.AppSettings["EnableSMSBasedQuery"]) == 1)
            {
                WriteLog("RENNEDOR_Notification_Service EnableSMSBasedQuery");
                SMSBasedQuery = new System.Timers.Timer();
                SMSBasedQuery.Interval = Convert.ToDouble(ConfigurationManager.AppSettings["SMSBasedQueryTime"]);
                SMSBasedQuery.Elapsed += new System.Timers.ElapsedEventHandler(this.SMSBasedQuery_Elapsed);
            }

            // Same pattern for the RFID timer. ConfigurationManager caches the section, so the
            // repeated tests of EnableRFIDSMS elsewhere see the value read here and agree on
            // whether the field was created.
            if (Convert.ToInt32(ConfigurationManager.AppSettings["EnableRFIDSMS"]) == 1)
            {
                WriteLog("RENNEDOR_Notification_Service EnableRFIDSMS");
                RFIDStudentSMS = new System.Timers.Timer();
                RFIDStudentSMS.Interval = Convert.ToDouble(ConfigurationManager.AppSettings["RFIDSMSTriggerTime"]); 
                RFIDStudentSMS.Elapsed += new System.Timers.ElapsedEventHandler(this.RFIDStudentSMS_Elapsed);
            }
        }

        /// <summary>
        /// The order of setup matters. Error codes, field replacements, the SMTP client and the SMS
        /// templates must exist before the first timer starts, because every check reads them. The
        /// RFID, organisation and vehicle checks also run once here on the calling thread, so
        /// OnStart returns only after their queries and sends finish.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                WriteLog("Start In");

                // Builds the gateway code table before any reply can be parsed. Until this runs,
                // the field initialiser leaves the table empty.
                AddErrorCodes();

                fieldReplacer = new DataSet();
                // The replacement file must be in the service's base directory. If it is missing,
                // ReadXml throws, the outer catch logs the error, and none of the timers below are
                // started.
                fieldReplacer.ReadXml(AppDomain.CurrentDomain.BaseDirectory + "\\FieldReplacements.xml");
                
                // Convert.ToInt32 and the ToString calls throw on a missing or non-numeric
                // setting. Such a failure lands in the outer catch and ends startup before any
                // timer starts.
                client = new SmtpClient(ConfigurationManager.AppSettings["ExchangeServer"].ToString(), Convert.ToInt32(ConfigurationManager.AppSettings["PortForEmail"].ToString()));
                client.Credentials = new NetworkCredential(ConfigurationManager.AppSettings["LoginCredentialUserName"].ToString(), ConfigurationManager.AppSettings["LoginCredentialPassword"].ToString());
                
                // SMS setup has its own try, so a failure there only loses the SMS templates and
                // the timers still start. SetSMSSettings catches internally as well, so this catch
                // sees only what escapes that method's own handler.
                try
                {
                    SetSMSSettings();

                }
                catch (Exception e)
                {
                    var stackFrame = new StackFrame();
                    var methodBase = stackFrame.GetMethod();
                    Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in setting SMS : {0}", e.Message);
                    SendEmailOnError("Error in setting SMS : " + e.Message);
                }

                // The RFID timer is started before its first immediate run, so a tick can come due
                // while CheckRFIDStudentSMS is still running. That tick's handler then waits on
                // the instance lock until this run finishes.
                if (Convert.ToInt32(ConfigurationManager.AppSettings["EnableRFIDSMS"]) == 1)
                {
                    RFIDStudentSMS.Start();
                    CheckRFIDStudentSMS();
                    WriteLog("RFID Student SMS Timer has been Started.");
                }
                // Unlike the RFID, organisation and vehicle checks, the SMS query check gets no
                // immediate run. Its first run waits a full SMSBasedQueryTime interval.
                if (Convert.ToInt32(ConfigurationManager.AppSettings["EnableSMSBasedQuery"]) == 1)
                {
                    SMSBasedQuery.Start();
                    WriteLog("SMSBasedQuery Start.");
                }
                // The refresh timer starts first. Its handler only calls Start on the other
                // timers.
                StartService.Start();
                WriteLog("notificationChecker Start.");
                // The first poll of queued notifications comes one interval after this call, with
                // no immediate run.
                notificationChecker.Start();
                WriteLog("orgExpiryNotification Start.");
                // Started and then run at once, so each service start adds one extra run of the
                // organisation expiry check.
                orgExpiryNotification.Start();
                CheckOrgExpiry();
                WriteLog("VehExpiryNotification Start.");
                VehExpiryNotification.Start();
                // Same for vehicle expiry. The call also sends the vehicle SMS rows, so those go
                // out at startup too.
                CheckVehExpiry();
                WriteLog("VehStatusNotification Start.");
                // The reporting-status check has no immediate run. Its first run comes after one
                // NotificationTime interval.
                VehStatusNotification.Start();
                WriteLog("Notification Service has been Started.");

                // Reuses the stopped-service template for the start notice. Each Replace changes
                // every match of its marker. The time format gives day, abbreviated month,
                // four-digit year and a 12-hour clock with an AM or PM designator. A missing
                // template file gives an empty body.
                emailMessageTemplate = new StringBuilder(GetFileContent("\\ServiceStoppedTemplate.txt"));
                emailMessageTemplate.Replace("<#User#>", "All");
                emailMessageTemplate.Replace("<#Message#>", "The Notification Service in the System '" + Dns.GetHostName() + "' has been started at " + System.DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss tt") + ".");
                // TriggerMail opens its own SMTP connection and handles its own failures, so a
                // mail error here never reaches the outer catch.
                TriggerMail(emailMessageTemplate.ToString(), "CYRIVIO | Notification Service | Info | Service Started", ConfigurationManager.AppSettings["EmailList"], null);
            }
            catch (Exception e)
            {
                // Any startup failure is only written to the error log, with no error mail.
                // OnStart still returns normally, so the service counts as running even when no
                // timer was started.
                var stackFrame = new StackFrame();
                var methodBase = stackFrame.GetMethod();
                Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in starting the notification service : {0}", e.Message);
            }
        }

        /// <summary>
        /// Static, so it can run in the constructor before instance setup. The compiler fills
        /// lineNumber with the source line of each call, so every entry reads "LN:", that line, " -
        /// " and the text. The caller name is filled in too, but it is not written.
        /// </summary>
        public static void WriteLog(string message, [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0, [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            log.Info("LN:" + Convert.ToString(lineNumber) + " - " + message);
        }

        /// <summary>
        /// Start on a timer that is already running leaves its schedule unchanged, so this only
        /// revives timers that are stopped. An Elapsed handler stops its own timer while it runs.
        /// This refresh can therefore restart a timer whose run has not finished yet; its next
        /// tick then waits for the instance lock until that run ends.
        /// </summary>
        private void StartService_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                WriteLog("Refresh The Service");
                // RFIDStudentSMS exists only when EnableRFIDSMS is 1, so the same test guards it
                // here. The SMS query timer is not refreshed by this handler.
                if (Convert.ToInt32(ConfigurationManager.AppSettings["EnableRFIDSMS"]) == 1)
                {
                    RFIDStudentSMS.Start();
                }
                notificationChecker.Start();
                orgExpiryNotification.Start();
                VehExpiryNotification.Start();
                VehStatusNotification.Start();
            }
            catch (Exception ex)
            {
                var stackFrame = new StackFrame();
                var methodBase = stackFrame.GetMethod();
                Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in re-start the notification service : {0}", ex.Message);
            }
            finally
            {
                // Restarting in finally keeps the refresh cycle going even if one of the Start
                // calls above throws.
                StartService.Start();
            }
        }

        /// <summary>
        /// Synchronized takes the instance lock for the whole run. That is the same lock used by
        /// the lock(this) blocks in the senders and by the other synchronized methods. Monitor
        /// locks are reentrant, so the nested lock(this) blocks do not stop this thread. The
        /// channels go out in the order SMS, email, push.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void CheckRFIDStudentSMS()
        {
            try
            {
                // Reads tables 3, 4 and 5 of the vehicle expiry result, so that call must return
                // at least six tables. A missing table throws here, before any channel is sent,
                // and the catch below reports it.
                DataSet ds = new DataAccess().GetVehExpiryDetails();
                DataTable RFIDSMSDataTable = ds.Tables[3];
                DataTable RFIDEmailDataTable = ds.Tables[4];
                DataTable RFIDPushDataTable = ds.Tables[5];

                // Each sender is skipped when its table has no rows. Failures inside a row are
                // caught by that sender, so a later channel still runs.
                if (RFIDSMSDataTable.Rows.Count > 0)
                {
                    SendRFIDSMSNotifications(RFIDSMSDataTable);
                }

                if (RFIDEmailDataTable.Rows.Count > 0)
                {
                    SendRFIDEmailNotifications(RFIDEmailDataTable);
                }

                if (RFIDPushDataTable.Rows.Count > 0)
                {
                    SendRFIDPushNotifications(RFIDPushDataTable);
                }
            }
            catch (Exception e)
            {
                var stackFrame = new StackFrame();
                var methodBase = stackFrame.GetMethod();
                Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in starting the notification service : {0}", e.Message);
            }
        }

        /// <summary>
        /// Sends one gateway request per row under the instance lock, using the request template
        /// from the row's SMSsettings column. Once any reply has been read, it passes VehId and
        /// false to UpdateRFIDStudentSMSDetails. Rows with no mobile number or no SMSsettings are
        /// only logged.
        /// </summary>
        private void SendRFIDSMSNotifications(DataTable VehNotificationTable)
        {
            try
            {
                if (VehNotificationTable.Rows.Count > 0)
                {
                    foreach (DataRow VehDetails in VehNotificationTable.Rows)
                    {
                        // Taken per row. When called from the synchronized CheckRFIDStudentSMS,
                        // the thread already holds this lock, so the block only re-enters it.
                        lock (this)
                        {
                            try
                            {
                                //check for GPS coordinates and get address if present in the message
                                var MessageTemplate = VehDetails["MessageTemplate"].ToString();
                                var msgType = VehDetails["MsgType"].ToString();
                                // Rows of type "6" carry a <#coord:...#> marker that is turned
                                // into a resolved address before the text is sent.
                                if (msgType == "6")
                                {
                                    // Captures lazily everything between "<#coord:" and the first
                                    // "#>". For "Bus at <#coord:12.97,77.59#>" the capture is
                                    // "12.97,77.59". When there is no marker, the capture is an
                                    // empty string.
                                    string coordinates = System.Text.RegularExpressions.Regex.Match(MessageTemplate, "<#coord:(.+?)#>").Groups[1].Value;
                                    // Removing the captured text leaves the literal "<#coord:#>",
                                    // which is replaced below. String.Replace also removes any
                                    // other copy of the same text elsewhere in the message. An
                                    // empty capture makes Replace throw ArgumentException, which
                                    // the row's catch reports.
                                    MessageTemplate = MessageTemplate.Replace(coordinates, "");
                                    string[] coords = coordinates.ToString().Split(',');
                                    AddressResolver objAddressResolver = new AddressResolver();
                                    // The first two comma-separated parts are passed in order.
                                    // Fewer than two parts throws IndexOutOfRangeException and a
                                    // non-number throws FormatException; both are caught for the
                                    // row. Parts after the second are ignored.
                                    string address = objAddressResolver.GetAddress(Convert.ToDouble(coords[0]), Convert.ToDouble(coords[1]));
                                    // A null or empty result from the resolver becomes the text
                                    // "Unknown Location".
                                    MessageTemplate = MessageTemplate.Replace("<#coord:#>", String.IsNullOrEmpty(address) ? "Unknown Location" : address.ToString());

                                }

                                // Starting copy of the shared template. Both branches below
                                // replace it with the row's SMSsettings value, so that value must
                                // contain the <#Destination#> and <#SMSMessage#> markers itself.
                                StringBuilder smsServiceRequestMessage = new StringBuilder(smsServiceRequest.ToString());
                                // DBNull and blank numbers take different else branches below, but
                                // in both cases the row is only logged, with no request and no
                                // update.
                                if (VehDetails["MobileNo"] != DBNull.Value)
                                {
                                    if (!VehDetails["MobileNo"].ToString().Trim().Equals(string.Empty) && !string.IsNullOrEmpty(VehDetails["SMSsettings"].ToString()))
                                    {
                                        if (!VehDetails["MobileNo"].ToString().StartsWith("91"))
                                        {
                                            smsServiceRequestMessage = new StringBuilder(VehDetails["SMSsettings"].ToString());
                                        }
                                        else
                                        {
                                            smsServiceRequestMessage = new StringBuilder(VehDetails["SMSsettings"].ToString());
                                        }
                                        // The number is inserted as it stands. The message is
                                        // percent-encoded by Uri.EscapeDataString, so spaces, '&'
                                        // and '#' cannot split the query string: "Bus left"
                                        // becomes "Bus%20left".
                                        smsServiceRequestMessage.Replace("<#Destination#>", VehDetails["MobileNo"].ToString());
                                        smsServiceRequestMessage.Replace("<#SMSMessage#>", Uri.EscapeDataString(MessageTemplate.ToString()));


                                        WriteLog("/*********************Start***************************/");
                                        WriteLog("SMS Message  : " + smsServiceRequestMessage.ToString());
                                        WriteLog("/*********************END***************************/");
                                        try
                                        {
                                            // Counts the plain, unencoded characters and does not
                                            // use GetLength, so special characters are not counted
                                            // twice. 160 characters send concat=0 and 161 send
                                            // concat=1. The flag goes at the end of the URL.
                                            int length = MessageTemplate.Length;
                                            WriteLog("Message Length : " + length.ToString());
                                            if (length > 160)
                                            {
                                                WriteLog("Concating");
                                                smsServiceRequestMessage.Append("&concat=1");
                                            }
                                            else
                                            {
                                                smsServiceRequestMessage.Append("&concat=0");
                                            }

                                            // now send the SMS to the service
                                            HttpWebRequest smsRequest = (HttpWebRequest)WebRequest.Create(smsServiceRequestMessage.ToString());
                                            // A plain GET: the credentials, number and text all
                                            // travel in the query string built above.
                                            smsRequest.Method = "GET";
                                            // Convert.ToBoolean accepts only "true" or "false" in
                                            // any case, and a missing setting converts to false.
                                            // The proxy is also stored in
                                            // WebRequest.DefaultWebProxy, which applies to the
                                            // whole process.
                                            if (Convert.ToBoolean(ConfigurationManager.AppSettings["RequiresProxy"]))
                                            {
                                                WebProxy proxy = new WebProxy(ConfigurationManager.AppSettings["ProxyIP"], Convert.ToInt32(ConfigurationManager.AppSettings["ProxyPort"]));
                                                proxy.Credentials = new NetworkCredential(ConfigurationManager.AppSettings["ProxyUserName"], ConfigurationManager.AppSettings["ProxyPassword"]);
                                                smsRequest.Proxy = proxy;
                                                WebRequest.DefaultWebProxy = proxy;
                                            }
                                            // For HTTP error statuses and network failures,
                                            // GetResponse throws WebException. Those cases skip
                                            // the update below and go to this row's catch, so only
                                            // a reply that was actually received reaches the
                                            // status check.
                                            HttpWebResponse smsResponse = (HttpWebResponse)smsRequest.GetResponse();
                                            System.IO.StreamReader str = new System.IO.StreamReader(smsResponse.GetResponseStream());
                                            string smsResponseContent = str.ReadToEnd();
                                            string status = smsResponse.StatusDescription;
                                            str.Close();
                                            str.Dispose();
                                            smsResponse.Close();

                                            // Runs for every reply that was read, before its
                                            // status or body are examined, so replies that report
                                            // a gateway error have still gone through this update.
                                            new DataAccess().UpdateRFIDStudentSMSDetails(VehDetails["VehId"].ToString(), false);
                                            
                                            smsRequest = null;
                                            smsResponse = null;

                                            // StatusDescription is the HTTP reason phrase,
                                            // upper-cased so "OK" matches in any case. A success
                                            // with any other phrase passes neither branch, and
                                            // nothing more is logged for the row.
                                            if (status.ToUpper().Equals("OK"))
                                            {
                                                // The first space-separated word of the body is
                                                // looked up. A body starting with 0x213 maps to
                                                // "Invalid Destination number" and takes the error
                                                // branch. Any other first word, including the empty
                                                // word of an empty body, counts as success.
                                                string[] result = smsResponseContent.Split(' ');
                                                if (!errorCodes.ContainsKey(result[0]))
                                                {
                                                   WriteLog("SMS Response : " + smsResponseContent);
                                                    if (!VehDetails["MobileNo"].ToString().StartsWith("91"))
                                                    {
                                                       
                                                    }
                                                }
                                                else
                                                {
                                                    // The gateway text goes to the error log and to
                                                    // SendEmailOnError, which mails the same text at
                                                    // most three times in a row.
                                                    var stackFrame = new StackFrame();
                                                    var methodBase = stackFrame.GetMethod();
                                                    Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the SMS Student RFID : {0}", errorCodes[result[0]].ToString());
                                                    SendEmailOnError("Error in sending the SMS for Student RFID Punches : " + errorCodes[result[0]].ToString());
                                                }
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            // Catches request, network and update failures for
                                            // this row only. No status is written on this path,
                                            // and the loop moves on to the next row.
                                            var stackFrame = new StackFrame();
                                            var methodBase = stackFrame.GetMethod();
                                            Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the SMS for Student RFID IN/OUT Punches: {0}", e.Message);
                                            SendEmailOnError("Error in sending the SMS for Student RFID related Punches: " + e.Message);
                                        }
                                    }
                                    else
                                    {
                                        // A blank number or empty SMSsettings is logged by
                                        // DisplayName only, with no error mail and no update.
                                        var stackFrame = new StackFrame();
                                        var methodBase = stackFrame.GetMethod();
                                        Errorlog.ErrorFormat("<" + methodBase.Name + "> - No Mobile Information found for SMS RFID IN/OUT Student Punches : {0}", VehDetails["DisplayName"].ToString());
                                    }
                                }
                                else
                                {
                                    // A DBNull number gets the same handling as a blank one.
                                    var stackFrame = new StackFrame();
                                    var methodBase = stackFrame.GetMethod();
                                    Errorlog.ErrorFormat("<" + methodBase.Name + "> - No Mobile Information found  for SMS RFID Student Punches : {0}", VehDetails["DisplayName"].ToString());
                                }
                            }
                            catch (Exception e)
                            {
                                // Row-level catch for failures before the request, such as a
                                // missing column or a bad coordinate marker. The loop continues
                                // with the next row.
                                var stackFrame = new StackFrame();
                                var methodBase = stackFrame.GetMethod();
                                Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the notification for Student RFID Punches : {0}", e.Message);
                                SendEmailOnError("Error in sending the notification for Student RFID Punches : " + e.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Reached only by failures outside the per-row handler, such as enumerating the
                // table itself.
                var stackFrame = new StackFrame();
                var methodBase = stackFrame.GetMethod();
                Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in starting the notification service : {0}", e.Message);
            }
        }

        /// <summary>
        /// Sends one HTML mail per row through the shared SMTP client. Recipients come from
        /// VehNotificationList and the subject from SMSsub. After a successful send, a present
        /// VehId is passed to UpdateRFIDStudentSMSDetails with false, the same call the SMS path
        /// makes.
        /// </summary>
        private void SendRFIDEmailNotifications(DataTable VehNotificationTable)
        {
            foreach (DataRow VehDetails in VehNotificationTable.Rows)
            {
                // Rows missing the template or the recipients are skipped silently. This test sits
                // outside the lock and the try, so a table lacking either column throws out of the
                // method into CheckRFIDStudentSMS's catch.
                if (VehDetails["MessageTemplate"] != DBNull.Value && VehDetails["VehNotificationList"] != DBNull.Value)
                {
                    lock (this)
                    {
                        try
                        {
                            // The shared message field is replaced for each row. While this thread
                            // holds the lock, only it uses the field.
                            message = new MailMessage();
                            message.IsBodyHtml = true;
                            message.From = new MailAddress(ConfigurationManager.AppSettings["DefaultFromAddress"].ToString());
                            // MailAddressCollection.Add(string) accepts several addresses
                            // separated by commas. An invalid or empty list throws, and the row's
                            // catch reports it before any send.
                            message.To.Add(VehDetails["VehNotificationList"].ToString());

                            message.Subject = VehDetails["SMSsub"].ToString();

                            var msgType = VehDetails["MsgType"].ToString();
                            var MessageTemplate = VehDetails["MessageTemplate"].ToString();

                            // Same coordinate substitution as the SMS path. Because IsBodyHtml is
                            // set, the resolved address is rendered as part of the HTML body.
                            if (msgType == "6")
                            {
                                string coordinates = System.Text.RegularExpressions.Regex.Match(MessageTemplate, "<#coord:(.+?)#>").Groups[1].Value;
                                MessageTemplate = MessageTemplate.Replace(coordinates, "");
                                string[] coords = coordinates.ToString().Split(',');
                                AddressResolver objAddressResolver = new AddressResolver();
                                string address = objAddressResolver.GetAddress(Convert.ToDouble(coords[0]), Convert.ToDouble(coords[1]));
                                MessageTemplate = MessageTemplate.Replace("<#coord:#>", String.IsNullOrEmpty(address) ? "Unknown Location" : address.ToString());

                            }

                            message.Body = MessageTemplate.ToString();

                            WriteLog("/***********************Student RFID Email Notification**********************************/");
                            WriteLog("From : " + message.From.ToString());
                            WriteLog("To : " + message.To.ToString());
                            WriteLog("Subject : " + message.Subject);
                            WriteLog("Message : \n " + message.Body);
                            WriteLog("/**********************************END********************************************/");

                            // The status update below runs only after a Send that did not throw. A
                            // failed send goes to the catch with no update.
                            client.Send(message);
                            
                            // The update needs a non-empty VehId. Rows without one are still
                            // mailed but never passed to the update.
                            if (VehDetails["VehId"] != DBNull.Value && VehDetails["VehId"].ToString() != string.Empty)
                            {
                                new DataAccess().UpdateRFIDStudentSMSDetails(VehDetails["VehId"].ToString(), false);
                            }

                        }
                        catch (Exception e)
                        {
                            var stackFrame = new StackFrame();
                            var methodBase = stackFrame.GetMethod();
                            Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the Email for RFID SMS 1: {0}", e.Message);
                            SendEmailOnError("Error in sending the Email for RFID SMS 2 : " + e.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pushes each row's message to one device. VehNotificationList holds the device token,
        /// IntDevOS selects the platform (1 for Android, 2 for iOS) and SMSsub gives the title.
        /// Whatever the platform value, a present VehId is then passed with the final text and
        /// false to UpdateRFIDPushStudentSMSDetails.
        /// </summary>
        private void SendRFIDPushNotifications(DataTable VehNotificationTable)
        {
            foreach (DataRow VehDetails in VehNotificationTable.Rows)
            {
                if (VehDetails["MessageTemplate"] != DBNull.Value && VehDetails["VehNotificationList"] != DBNull.Value)
                {
                    lock (this)
                    {
                        try
                        {


                            var DevGCMKey = VehDetails["VehNotificationList"].ToString();
                            var MessageTemplate = VehDetails["MessageTemplate"].ToString();
                            var Title = VehDetails["SMSsub"].ToString();
                            // The pushed body is the template prefixed with "Parent Notification:
                            // ". The coordinate substitution below works on this prefixed text,
                            // while MessageTemplate keeps the raw value.
                            var MessageDetails = "Parent Notification: " + VehDetails["MessageTemplate"].ToString();
                            var msgType = VehDetails["MsgType"].ToString();
                            
                            //Check for GPS coordinates and convert it to address
                            if (msgType == "6")
                            {
                                // Same marker handling as the SMS and email senders, applied to
                                // the prefixed text. A type "6" row without a marker fails here
                                // and nothing is pushed for it.
                                string coordinates = System.Text.RegularExpressions.Regex.Match(MessageDetails, "<#coord:(.+?)#>").Groups[1].Value;
                                MessageDetails = MessageDetails.Replace(coordinates, "");
                                string[] coords = coordinates.ToString().Split(',');
                                AddressResolver objAddressResolver = new AddressResolver();
                                string address = objAddressResolver.GetAddress(Convert.ToDouble(coords[0]), Convert.ToDouble(coords[1]));
                                MessageDetails = MessageDetails.Replace("<#coord:#>", String.IsNullOrEmpty(address) ? "Unknown Location" : address.ToString());

                            }

                           
                            string gcmResult = string.Empty;
                            // An empty IntDevOS means 0, so no push is sent, but the status update
                            // still runs. A non-numeric value throws FormatException and the row
                            // fails before any push.
                            int devOs = string.IsNullOrEmpty(VehDetails["IntDevOS"].ToString()) ? 0 : Convert.ToInt32(VehDetails["IntDevOS"].ToString());

                            if (devOs == 1)
                            {

                                string GoogleKey = ConfigurationManager.AppSettings["GooglePushNotificationAPIKey"];
                                // Android request body: one registration id, a notification whose
                                // title also serves as its tag, the message as body, and priority
                                // 10.
                                string postData = "{\"registration_ids\": [ \"" + DevGCMKey + "\" ],\"notification\": {\"title\": \"" + Title + "\",\"tag\": \"" + Title + "\",\"body\": \"" + MessageDetails + "\"},\"priority\":10}";
                                WriteLog("/***********************Android Push Notification**************************************/");
                                PushNotifications pushNot = new PushNotifications();
                                // The key comes from the GooglePushNotificationAPIKey setting. The
                                // returned text is stored in gcmResult but not examined, so the
                                // status call below follows whatever the push returned.
                                gcmResult = pushNot.SendGCMNotification(GoogleKey, postData, "application/json");
                                var to = DevGCMKey;
                                WriteLog("To : " + DevGCMKey.ToString());
                                WriteLog("Message : " + MessageDetails.ToString());
                                WriteLog("/***********************End of Android Push Notification*******************************/");
                            }

                            else if (devOs == 2)
                            {

                                // iOS settings are read for each row. IsiOSPushRelease and
                                // IsDisableCertificateCheck must be "true" or "false" for
                                // Convert.ToBoolean, and a missing one converts to false.
                                string Release = ConfigurationManager.AppSettings["IsiOSPushRelease"];
                                string CertificateFileName = ConfigurationManager.AppSettings["CertificateFileName"];
                                string CertificatePassword = ConfigurationManager.AppSettings["CertificatePassword"];
                                string DisableCertificateCheck = ConfigurationManager.AppSettings["IsDisableCertificateCheck"];

                                WriteLog("/***********************iOS Push Notification*******************************************/");
                                // post to APNS for iOS device
                                iOSPushNotification iospush = new iOSPushNotification();
                                // The token is read from VehNotificationList directly, the same
                                // value already held in DevGCMKey.
                                iospush.SendiOSNotification(VehDetails["VehNotificationList"].ToString(), MessageDetails, Convert.ToBoolean(Release), CertificateFileName, CertificatePassword, Convert.ToBoolean(DisableCertificateCheck));
                                var to = DevGCMKey;
                                WriteLog("To : " + VehDetails["VehNotificationList"].ToString());
                                WriteLog("Message :" + MessageDetails.ToString());
                                WriteLog("/***********************End of iOS Push Notification***********************************/");

                            }

                            // Stores MessageDetails after the address substitution, so the
                            // recorded text matches what was pushed.
                            if (VehDetails["VehId"] != DBNull.Value && VehDetails["VehId"].ToString() != string.Empty)
                            {
                                new DataAccess().UpdateRFIDPushStudentSMSDetails(VehDetails["VehId"].ToString(), MessageDetails, false);
                            }


                        }

                        catch (Exception e)
                        {
                            var stackFrame = new StackFrame();
                            var methodBase = stackFrame.GetMethod();
                            Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the Push Notification for RFID Details 1: {0}", e.Message);
                            SendEmailOnError("Error in sending the Push Notification for RFID Details 2 : " + e.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same push pattern for alarm rows. DevGCMKey is the Android token, DevOs the platform
        /// code, PushMessageTemplate the body and SMSsub the title. After either branch, or
        /// neither, a present AlarmId is passed to UpdateAlarmPushNotification.
        /// </summary>
        private void SendPushNotifications(DataTable TiltTable)
        {
            WriteLog("SendPushNotifications IN.");
            foreach (DataRow VehDetails in TiltTable.Rows)
            {
                // Rows lacking a template or an Android token are skipped entirely, even if the
                // iOS token column holds a value.
                if (VehDetails["PushMessageTemplate"] != DBNull.Value && VehDetails["DevGCMKey"] != DBNull.Value)
                {
                    lock (this)
                    {
                        try
                        {

                            var DevGCMKey = VehDetails["DevGCMKey"].ToString();
                            var MessageTemplate = VehDetails["PushMessageTemplate"].ToString();
                            var Title = VehDetails["SMSsub"].ToString();
                            var MessageDetails = VehDetails["PushMessageTemplate"].ToString();
                            string gcmResult = string.Empty;
                            int devOs = string.IsNullOrEmpty(VehDetails["DevOs"].ToString()) ? 0 : Convert.ToInt32(VehDetails["DevOs"].ToString());

                            if (devOs == 1)
                            {

                                // Reads its API key from a different setting than the RFID push
                                // path. No coordinate substitution is done for these rows.
                                string GoogleKey = ConfigurationManager.AppSettings["iWayGooglePushNotificationAPIKey"];
                                string postData = "{\"registration_ids\": [ \"" + DevGCMKey + "\" ],\"notification\": {\"title\": \"" + Title + "\",\"tag\": \"" + Title + "\",\"body\": \"" + MessageDetails + "\"},\"priority\":10}";
                                WriteLog("/***********************Android Alarm Push Notification**************************************/");
                                PushNotifications pushNot = new PushNotifications();
                                gcmResult = pushNot.SendGCMNotification(GoogleKey, postData, "application/json");
                                var to = DevGCMKey;
                                WriteLog("To : " + DevGCMKey.ToString());
                                WriteLog("/***********************End of Android Alarm Push Notification*******************************/");
                            }

                            else if (devOs == 2)
                            {

                                string Release = ConfigurationManager.AppSettings["IsiOSPushRelease"];
                                string CertificateFileName = ConfigurationManager.AppSettings["CertificateFileName"];
                                string CertificatePassword = ConfigurationManager.AppSettings["CertificatePassword"];
                                string DisableCertificateCheck = ConfigurationManager.AppSettings["IsDisableCertificateCheck"];

                                WriteLog("/***********************iOS Alarm Push Notification*******************************************/");
                                // post to APNS for iOS device
                                iOSPushNotification iospush = new iOSPushNotification();
                                // The iOS token here comes from VehNotificationList, not from
                                // DevGCMKey.
                                iospush.SendiOSNotification(VehDetails["VehNotificationList"].ToString(), MessageDetails, Convert.ToBoolean(Release), CertificateFileName, CertificatePassword, Convert.ToBoolean(DisableCertificateCheck));
                                var to = DevGCMKey;
                                WriteLog("To : " + VehDetails["VehNotificationList"].ToString());
                                WriteLog("Message : " + MessageDetails.ToString());
                                WriteLog("/***********************End of iOS Alarm Push Notification***********************************/");
                            }

                            // Runs whether or not a push was sent, so an unknown DevOs value still
                            // leads to the alarm update.
                            if (VehDetails["AlarmId"] != DBNull.Value && VehDetails["AlarmId"].ToString() != string.Empty)
                            {
                                new DataAccess().UpdateAlarmPushNotification(VehDetails["AlarmId"].ToString());
                            }


                        }

                        catch (Exception e)
                        {
                            var stackFrame = new StackFrame();
                            var methodBase = stackFrame.GetMethod();
                            Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the Push Notification for Alarm Details 1: {0}", e.Message);
                            SendEmailOnError("Error in sending the Push Notification for Alarm Details 2 : " + e.Message);
                        }
                    }
                }
            }
            WriteLog("SendPushNotifications OUT.");
        }

        /// <summary>
        /// Sends one push built from plain strings; notificationChecker_Elapsed calls it for its
        /// two push tables. Nothing is sent when the message or device id is empty.
        /// Convert.ToString turns DBNull into an empty string, so null columns end up here as empty
        /// values and are skipped.
        /// </summary>
        private void PushNotifications(string Title, string MessageDetails, string DevRegID, string DevOs)
        {
            if (MessageDetails != string.Empty && DevRegID != string.Empty)
            {
                lock (this)
                {
                    try
                    {
                        string gcmResult = string.Empty;

                        // "A" after trimming selects Android. Any other value, including an empty
                        // one, goes to the iOS branch, so devOs is 1 or 2 here and never 0.
                        int devOs = DevOs.Trim() == "A" ? 1 : 2;

                        if (devOs == 1)
                        {

                            string GoogleKey = ConfigurationManager.AppSettings["GooglePushNotificationAPIKey"];
                            // Each value passes through HttpUtility.JavaScriptStringEncode, which
                            // escapes quotes, backslashes and control characters, so a title such
                            // as He said "hi" stays inside its JSON string as He said \"hi\".
                            string postData = "{\"registration_ids\": [ \"" + HttpUtility.JavaScriptStringEncode(DevRegID) + "\" ],\"notification\": {\"title\": \"" + HttpUtility.JavaScriptStringEncode(Title) + "\",\"tag\": \"" + HttpUtility.JavaScriptStringEncode(Title) + "\",\"body\": \"" + HttpUtility.JavaScriptStringEncode(MessageDetails) + "\"},\"priority\":10}";
                            WriteLog("/***********************Android Alarm Push Notification**************************************/");
                            PushNotifications pushNot = new PushNotifications();
                            gcmResult = pushNot.SendGCMNotification(GoogleKey, postData, "application/json");
                            var to = DevRegID;
                            WriteLog("To : " + DevRegID.ToString());
                            WriteLog("/***********************End of Android Alarm Push Notification*******************************/");
                        }

                        else if (devOs == 2)
                        {

                            string Release = ConfigurationManager.AppSettings["IsiOSPushRelease"];
                            string CertificateFileName = ConfigurationManager.AppSettings["CertificateFileName"];
                            string CertificatePassword = ConfigurationManager.AppSettings["CertificatePassword"];
                            string DisableCertificateCheck = ConfigurationManager.AppSettings["IsDisableCertificateCheck"];

                            WriteLog("/***********************iOS Alarm Push Notification*******************************************/");
                            // post to APNS for iOS device
                            iOSPushNotification iospush = new iOSPushNotification();
                            // iOS receives the device id and message only. The title is used only
                            // in the Android body.
                            iospush.SendiOSNotification(DevRegID, MessageDetails, Convert.ToBoolean(Release), CertificateFileName, CertificatePassword, Convert.ToBoolean(DisableCertificateCheck));
                            WriteLog("To : " + DevRegID);
                            WriteLog("Message : " + MessageDetails.ToString());
                            WriteLog("/***********************End of iOS Alarm Push Notification***********************************/");
                        }
                    }

                    catch (Exception e)
                    {
                        // Only logged, with no error mail and nothing thrown. The caller's loop
                        // therefore goes on, and for driver pushes it still records the row as
                        // sent.
                        var stackFrame = new StackFrame();
                        var methodBase = stackFrame.GetMethod();
                        Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the Push Notification for Alarm 1: {0}", e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Makes three passes over the vehicle expiry result: expiry mails from table 0, SMS-status
        /// mails from table 2, then the SMS rows of table 1 through SendSMSVehNotifications. Each
        /// mail row has its own catch. Tables 0 and 2 are read first, so a result with fewer than
        /// three tables ends the run before any mail is sent.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void CheckVehExpiry()
        {
            try
            {
                DataSet ds = new DataAccess().GetVehExpiryDetails();
                DataTable vehExpiryTable = ds.Tables[0];
                DataTable vehSMSExpiryTable = ds.Tables[2];

                for (int iCtr = 0; iCtr < vehExpiryTable.Rows.Count; iCtr++)
                {
                    // A row needs both the expiry body and the recipient list. Otherwise it is
                    // skipped without logging.
                    if (vehExpiryTable.Rows[iCtr]["VehExpiryList"] != DBNull.Value && vehExpiryTable.Rows[iCtr]["VehNotificationList"] != DBNull.Value)
                    {
                        try
                        {
                            message = new MailMessage();
                            message.Body = vehExpiryTable.Rows[iCtr]["VehExpiryList"].ToString();
                            message.IsBodyHtml = true;
                            message.From = new MailAddress(ConfigurationManager.AppSettings["DefaultFromAddress"].ToString());
                            message.To.Add(vehExpiryTable.Rows[iCtr]["VehNotificationList"].ToString());
                            // A non-empty VehId marks the row as vehicle-related and selects the
                            // vehicle subject. Rows without one get the driver subject and are
                            // never passed to UpdateVehExpiredDetails.
                            if (vehExpiryTable.Rows[iCtr]["VehId"] != DBNull.Value && vehExpiryTable.Rows[iCtr]["VehId"].ToString() != string.Empty)
                            {
                                message.Subject = "CYRIVIO | Vehicle Related Expiry Notification";
                            }
                            else
                            {
                                message.Subject = "CYRIVIO | Driver Related Expiry Notification";
                            }
                            WriteLog("/********************START*************************************/");
                            WriteLog("From : " + message.From.ToString());
                            WriteLog("To : " + message.To.ToString());
                            WriteLog("Subject : " + message.Subject);
                            WriteLog("Message : \n " + message.Body);
                            WriteLog("/********************END*************************************/");
                            client.Send(message);

                            if (vehExpiryTable.Rows[iCtr]["VehId"] != DBNull.Value && vehExpiryTable.Rows[iCtr]["VehId"].ToString() != string.Empty)
                            {
                                // Passes true here, after the mail. The SMS pass in
                                // SendSMSVehNotifications passes false for its rows.
                                new DataAccess().UpdateVehExpiredDetails(vehExpiryTable.Rows[iCtr]["VehId"].ToString(), true);
                            }
                        }
                        catch (Exception e)
                        {
                            var stackFrame = new StackFrame();
                            var methodBase = stackFrame.GetMethod();
                            Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the Email for Vehicle Expiry : {0}", e.Message);
                            SendEmailOnError("Error in sending the Email for Vehicle Expiry : " + e.Message);
                        }
                    }
                }

                for (int iCtr = 0; iCtr < vehSMSExpiryTable.Rows.Count; iCtr++)
                {
                    // SMS-status rows are mailed with their own SMSsub subject, and no update
                    // follows the send.
                    if (vehSMSExpiryTable.Rows[iCtr]["VehicleSMSStatus"] != DBNull.Value && vehSMSExpiryTable.Rows[iCtr]["VehNotificationList"] != DBNull.Value)
                    {
                        try
                        {
                            message = new MailMessage();
                            message.Body = vehSMSExpiryTable.Rows[iCtr]["VehicleSMSStatus"].ToString();
                            message.IsBodyHtml = true;
                            message.From = new MailAddress(ConfigurationManager.AppSettings["DefaultFromAddress"].ToString());
                            message.To.Add(vehSMSExpiryTable.Rows[iCtr]["VehNotificationList"].ToString());
                            message.Subject = vehSMSExpiryTable.Rows[iCtr]["SMSsub"].ToString();
                            WriteLog("/************************START*******************************/");
                            WriteLog("From : " + message.From.ToString());
                            WriteLog("To : " + message.To.ToString());
                            WriteLog("Subject : " + message.Subject);
                            WriteLog("Message : \n " + message.Body);
                            WriteLog("/************************END*******************************/");
                            client.Send(message);
                        }
                        catch (Exception e)
                        {
                            var stackFrame = new StackFrame();
                            var methodBase = stackFrame.GetMethod();
                            Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the Email for Vehicle SMS Expiry : {0}", e.Message);
                            SendEmailOnError("Error in sending the Email for Vehicle SMS Expiry : " + e.Message);
                        }
                    }
                }

                // SMS rows go last, so every mail of this run is attempted before any gateway
                // request.
                if (ds.Tables[1].Rows.Count > 0)
                {
                    SendSMSVehNotifications(ds.Tables[1]);
                }
            }
            catch (Exception e)
            {
                // Catches failures outside the row loops, such as a failed query or a missing
                // table, and reports them once for the whole run.
                var stackFrame = new StackFrame();
                var methodBase = stackFrame.GetMethod();
                Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in Checking Veh Expiry : {0}", e.Message);
                SendEmailOnError("Error in Checking Veh Expiry : " + e.Message);
            }
        }

        /// <summary>
        /// Same gateway request flow as the RFID SMS sender, but without coordinate handling. Once
        /// a reply has been read, it passes VehId and false to UpdateVehExpiredDetails.
        /// </summary>
        private void SendSMSVehNotifications(DataTable VehNotificationTable)
        {
            if (VehNotificationTable.Rows.Count > 0)
            {
                foreach (DataRow VehDetails in VehNotificationTable.Rows)
                {
                    // Re-enters the instance lock already held by the synchronized CheckVehExpiry.
                    lock (this)
                    {
                        try
                        {
                            // The template is sent exactly as stored. No field replacement is
                            // applied here, unlike in the queued-notification path.
                            string MessageTemplate = VehDetails["MessageTemplate"].ToString();
                            StringBuilder smsServiceRequestMessage = new StringBuilder(smsServiceRequest.ToString());
                            if (VehDetails["MobileNo"] != DBNull.Value)
                            {
                                if (!VehDetails["MobileNo"].ToString().Trim().Equals(string.Empty) && !string.IsNullOrEmpty(VehDetails["SMSsettings"].ToString()))
                                {
                                    if (!VehDetails["MobileNo"].ToString().StartsWith("91"))
                                    {
                                        smsServiceRequestMessage = new StringBuilder(VehDetails["SMSsettings"].ToString());
                                    }
                                    else
                                    {
                                        smsServiceRequestMessage = new StringBuilder(VehDetails["SMSsettings"].ToString());
                                    }
                                    smsServiceRequestMessage.Replace("<#Destination#>", VehDetails["MobileNo"].ToString());
                                    // Only the message is percent-encoded. The number from the row
                                    // is inserted as it stands.
                                    smsServiceRequestMessage.Replace("<#SMSMessage#>", Uri.EscapeDataString(MessageTemplate.ToString()));
                                    WriteLog("/*********************START**********************************/");
                                    WriteLog("SMS Message  : " + smsServiceRequestMessage.ToString());
                                    WriteLog("/*********************END**********************************/");
                                    try
                                    {
                                        // A plain character count: a 200-character text appends
                                        // concat=1, and a 160-character text appends concat=0.
                                        int length = MessageTemplate.Length;
                                        WriteLog("Message Length : " + length.ToString());
                                        if (length > 160)
                                        {
                                            WriteLog("Concating");
                                            smsServiceRequestMessage.Append("&concat=1");
                                        }
                                        else
                                        {
                                            smsServiceRequestMessage.Append("&concat=0");
                                        }

                                        // now send the SMS to the service
                                        HttpWebRequest smsRequest = (HttpWebRequest)WebRequest.Create(smsServiceRequestMessage.ToString());
                                        smsRequest.Method = "GET";
                                        if (Convert.ToBoolean(ConfigurationManager.AppSettings["RequiresProxy"]))
                                        {
                                            WebProxy proxy = new WebProxy(ConfigurationManager.AppSettings["ProxyIP"], Convert.ToInt32(ConfigurationManager.AppSettings["ProxyPort"]));
                                            proxy.Credentials = new NetworkCredential(ConfigurationManager.AppSettings["ProxyUserName"], ConfigurationManager.AppSettings["ProxyPassword"]);
                                            smsRequest.Proxy = proxy;
                                            WebRequest.DefaultWebProxy = proxy;
                                        }
                                        // Error statuses throw here, so the update below runs only
                                        // for replies that were actually received.
                                        HttpWebResponse smsResponse = (HttpWebResponse)smsRequest.GetResponse();
                                        System.IO.StreamReader str = new System.IO.StreamReader(smsResponse.GetResponseStream());
                                        string smsResponseContent = str.ReadToEnd();
                                        string status = smsResponse.StatusDescription;
                                        str.Close();
                                        str.Dispose();
                                        smsResponse.Close();

                                        // Runs before the reply body is checked, so a reply
                                        // carrying a gateway error code has still gone through
                                        // this update.
                                        new DataAccess().UpdateVehExpiredDetails(VehDetails["VehId"].ToString(), false);

                                        smsRequest = null;
                                        smsResponse = null;

                                        if (status.ToUpper().Equals("OK"))
                                        {
                                            string[] result = smsResponseContent.Split(' ');
                                            // A first word found in errorCodes takes the error
                                            // branch. Any other first word counts as success and
                                            // is only logged.
                                            if (!errorCodes.ContainsKey(result[0]))
                                            {
                                                WriteLog("SMS Response : " + smsResponseContent);
                                                if (!VehDetails["MobileNo"].ToString().StartsWith("91"))
                                                {

                                                }
                                            }
                                            else
                                            {
                                                // The gateway text is logged and mailed through the
                                                // repeat-limited error mail.
                                                var stackFrame = new StackFrame();
                                                var methodBase = stackFrame.GetMethod();
                                                Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the SMS for Vehicle Related Expiry : {0}", errorCodes[result[0]].ToString());
                                                SendEmailOnError("Error in sending the SMS for Vehicle Related Expiry : " + errorCodes[result[0]].ToString());
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // Network or request failure: logged and mailed, with no
                                        // update for the row.
                                        var stackFrame = new StackFrame();
                                        var methodBase = stackFrame.GetMethod();
                                        Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the SMS for Vehicle Related Expiry: {0}", e.Message);
                                        SendEmailOnError("Error in sending the SMS for Vehicle Related Expiry : " + e.Message);
                                    }
                                }
                                else
                                {
                                    var stackFrame = new StackFrame();
                                    var methodBase = stackFrame.GetMethod();
                                    // A blank number or empty SMSsettings is only logged, by
                                    // DisplayName.
                                    Errorlog.ErrorFormat("<" + methodBase.Name + "> - No Mobile Information found for Vehicle Related Expiry : {0}", VehDetails["DisplayName"].ToString());
                                }
                            }
                            else
                            {
                                var stackFrame = new StackFrame();
                                var methodBase = stackFrame.GetMethod();
                                Errorlog.ErrorFormat("<" + methodBase.Name + "> - No Mobile Information found for Vehicle Related Expiry : {0}", VehDetails["DisplayName"].ToString());
                            }
                        }
                        catch (Exception e)
                        {
                            // Row-level catch, so one broken row does not stop the others.
                            var stackFrame = new StackFrame();
                            var methodBase = stackFrame.GetMethod();
                            Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the notification for Vehicle Related Expiry : {0}", e.Message);
                            SendEmailOnError("Error in sending the notification for Vehicle Related Expiry : " + e.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stops its own timer for the run and restarts it in finally, so the next interval counts
        /// from when this run ends. With a 24-hour interval and a 10-minute run, the next run
        /// starts about 24 h 10 min after this one began.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void VehExpiryNotification_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            WriteLog("VehExpiryNotification Stop.");
            VehExpiryNotification.Stop();
            try
            {
                // CheckVehExpiry catches its own errors, so this catch sees only what escapes that
                // method's handlers.
                CheckVehExpiry();
            }
            catch (Exception ex)
            {
                var stackFrame = new StackFrame();
                var methodBase = stackFrame.GetMethod();
                Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in checking Veh Expiry: {0}", ex.Message);
                SendEmailOnError("Error in checking Veh Expiry : " + ex.Message);
            }
            finally
            {
                WriteLog("VehExpiryNotification Start.");
                VehExpiryNotification.Start();
            }
        }

        /// <summary>
        /// Same stop, run and restart cycle for the SMS query check. CheckSendSMSBasedQuery is not
        /// synchronized itself; it relies on the lock this handler holds, plus its own lock for
        /// each row.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void SMSBasedQuery_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            WriteLog("SMSBasedQuery Stop.");
            // Stopping first also prevents an auto-reset tick from queuing another run while this
            // one is still in progress.
            SMSBasedQuery.Stop();
            try
            {
                CheckSendSMSBasedQuery();
            }
            catch (Exception ex)
            {
                var stackFrame = new StackFrame();
                var methodBase = stackFrame.GetMethod();
                Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in checking SMS based Query : {0}", ex.Message);
                SendEmailOnError("Error in checking SMS based Query : " + ex.Message);
            }
            finally
            {
                WriteLog("SMSBasedQuery Start.");
                SMSBasedQuery.Start();
            }
        }

        /// <summary>
        /// Same cycle for the RFID check, which is synchronized as well; the thread already holds
        /// the lock and simply re-enters it.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void RFIDStudentSMS_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            WriteLog("RFIDStudentSMS Stop.");
            RFIDStudentSMS.Stop();
            try
            {
                CheckRFIDStudentSMS();
            }
            catch (Exception ex)
            {
                var stackFrame = new StackFrame();
                var methodBase = stackFrame.GetMethod();
                Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in checking RFID Student SMS: {0}", ex.Message);
                SendEmailOnError("Error in checking RFID Student SMS: " + ex.Message);
            }
            finally
            {
                WriteLog("RFIDStudentSMS Start.");
                RFIDStudentSMS.Start();
            }
        }

        /// <summary>
        /// Handles replies to SMS-based queries. Each row's template is filled from the row by
        /// ReplaceFieldsWithData and sent through the gateway. Success is reported through
        /// UpdateNotificaitonsSent_SMSBasedQuery with SMSBasedQueryID. Failures go through
        /// UpdateNotificaitonsSent with MessageInID and userID, so the result must carry all three
        /// columns.
        /// </summary>
        private void CheckSendSMSBasedQuery()
        {
            try
            {
                DataSet ds = new DataAccess().GetSMSBasedQueryDetails();
                DataTable pendingNotificationTable = ds.Tables[0];
                // A single DataAccess instance serves every status call in the loop.
                DataAccess dataAccess= new DataAccess();


                if (pendingNotificationTable.Rows.Count > 0)
                {
                    bool vehNotFound = pendingNotificationTable.Columns["FleetName"] == null ? false : true;

                    foreach (DataRow notificationDetail in pendingNotificationTable.Rows)
                    {
                        lock (this)
                        {
                            string deviceID = string.Empty;
                            string vehicleDisplayName = string.Empty;
                            try
                            {
                                StringBuilder emailMessageTemplate = new StringBuilder();
                                // A local builder that hides the shared field of the same name.
                                // ReplaceFieldsWithData returns a new builder filled from this
                                // row's columns.
                                emailMessageTemplate = ReplaceFieldsWithData(notificationDetail["MessageTemplate"].ToString(), notificationDetail);

                                StringBuilder smsServiceRequestMessage = new StringBuilder(smsServiceRequest.ToString());
                                if (notificationDetail["MobileNo"] != DBNull.Value)
                                {
                                    if (!notificationDetail["MobileNo"].ToString().Trim().Equals(string.Empty) && !string.IsNullOrEmpty(notificationDetail["SMSsettings"].ToString()))
                                    {
                                        if (!notificationDetail["MobileNo"].ToString().StartsWith("91"))
                                        {
                                            smsServiceRequestMessage = new StringBuilder(notificationDetail["SMSsettings"].ToString());
                                        }
                                        else
                                        {
                                            smsServiceRequestMessage = new StringBuilder(notificationDetail["SMSsettings"].ToString());
                                        }
                                        smsServiceRequestMessage.Replace("<#Destination#>", notificationDetail["MobileNo"].ToString());
                                        // The filled text is percent-encoded into the request,
                                        // while the length check below measures the unencoded
                                        // text.
                                        smsServiceRequestMessage.Replace("<#SMSMessage#>", Uri.EscapeDataString(emailMessageTemplate.ToString()));
                                        WriteLog("/******************************************************************************/");
                                        WriteLog("SMS Message  : " + smsServiceRequestMessage.ToString());
                                        WriteLog("/******************************************************************************/");
                                        try
                                        {
                                            // Uses GetLength, which adds one for each occurrence
                                            // of a special character. A 158-character text with
                                            // two '{' counts as 160 and sends concat=0; a
                                            // 159-character text with two '{' counts as 161 and
                                            // sends concat=1.
                                            int length = GetLength(emailMessageTemplate);
                                            WriteLog("Message Length : " + length.ToString());
                                            if (length > 160)
                                            {
                                                WriteLog("Concating");
                                                smsServiceRequestMessage.Append("&concat=1");
                                            }
                                            else
                                            {
                                                smsServiceRequestMessage.Append("&concat=0");
                                            }
                                            WriteLog("Sending the SMS Message");
                                            HttpWebRequest smsRequest = (HttpWebRequest)WebRequest.Create(smsServiceRequestMessage.ToString());
                                            smsRequest.Method = "GET";
                                            if (Convert.ToBoolean(ConfigurationManager.AppSettings["RequiresProxy"]))
                                            {
                                                WebProxy proxy = new WebProxy(ConfigurationManager.AppSettings["ProxyIP"], Convert.ToInt32(ConfigurationManager.AppSettings["ProxyPort"]));
                                                proxy.Credentials = new NetworkCredential(ConfigurationManager.AppSettings["ProxyUserName"], ConfigurationManager.AppSettings["ProxyPassword"]);
                                                smsRequest.Proxy = proxy;
                                                WebRequest.DefaultWebProxy = proxy;
                                            }
                                            WriteLog("Getting the SMS Response");
                                            HttpWebResponse smsResponse = (HttpWebResponse)smsRequest.GetResponse();
                                            System.IO.StreamReader str = new System.IO.StreamReader(smsResponse.GetResponseStream());
                                            string smsResponseContent = str.ReadToEnd();
                                            string status = smsResponse.StatusDescription;
                                            str.Close();
                                            str.Dispose();
                                            smsResponse.Close();
                                            smsRequest = null;
                                            smsResponse = null;

                                            if (status.ToUpper().Equals("OK"))
                                            {
                                                string[] result = smsResponseContent.Split(' ');
                                                if (!errorCodes.ContainsKey(result[0]))
                                                {
                                                    // Reported as sent only after an OK status whose
                                                    // first word is not a gateway error code, with the
                                                    // flags false and true and no error text.
                                                    dataAccess.UpdateNotificaitonsSent_SMSBasedQuery(notificationDetail["SMSBasedQueryID"].ToString(), false, true, null);
                                            
                                                    WriteLog("SMS based Query Response: OK");
                                                    if (!notificationDetail["MobileNo"].ToString().StartsWith("91"))
                                                    {
                                                        // Numbers not starting with 91 also cause a notice
                                                        // mail to EmailList showing the number and the text.
                                                        // It uses a local MailMessage, so the shared message
                                                        // field is untouched.
                                                        MailMessage message = new MailMessage();
                                                        message.From = new MailAddress("info@notifications.example");
                                                        message.To.Add(ConfigurationManager.AppSettings["EmailList"]);
                                                        message.Body = "SMS Triggered to : " + notificationDetail["MobileNo"].ToString() + "<br />  Message : <br />" + emailMessageTemplate.ToString();
                                                        message.IsBodyHtml = true;
                                                        message.Subject = "CYRIVIO | International SMS Trigger Notification ";
                                                        // Sent through the shared client after the status
                                                        // was written. If this send throws, the catch below
                                                        // logs the failure as an SMS error even though the
                                                        // row was already recorded as sent.
                                                        client.Send(message);
                                                    }
                                                }
                                                else
                                                {
                                                    var stackFrame = new StackFrame();
                                                    var methodBase = stackFrame.GetMethod();
                                                    Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the SMS : {0}", errorCodes[result[0]].ToString());
                                                    // The gateway's error text becomes the stored
                                                    // reason, with the flags false and false.
                                                    dataAccess.UpdateNotificaitonsSent(notificationDetail["MessageInID"].ToString(), false, false, Convert.ToInt64(notificationDetail["userID"].ToString()),errorCodes[result[0]].ToString());
                                                    SendEmailOnError("Error in sending the SMS : " + errorCodes[result[0]].ToString());
                                                }
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            // Request failures write no status here and are only
                                            // logged and mailed.
                                            var stackFrame = new StackFrame();
                                            var methodBase = stackFrame.GetMethod();
                                            Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the SMS : {0}", e.Message);
                                            SendEmailOnError("Error in sending the SMS : " + e.Message);
                                        }
                                    }
                                    else
                                    {
                                        var stackFrame = new StackFrame();
                                        var methodBase = stackFrame.GetMethod();
                                        Errorlog.ErrorFormat("<" + methodBase.Name + "> - No Mobile Information found : {0}, {1}", notificationDetail["MessageInID"].ToString(), notificationDetail["DisplayName"].ToString());
                                        // A blank number or missing SMSsettings is stored as
                                        // failed with a fixed reason.
                                        dataAccess.UpdateNotificaitonsSent(notificationDetail["MessageInID"].ToString(), false, false, Convert.ToInt64(notificationDetail["userID"].ToString()), "No Mobile Information found !");
                                    }
                                }
                                else
                                {
                                    var stackFrame = new StackFrame();
                                    var methodBase = stackFrame.GetMethod();
                                    Errorlog.ErrorFormat("<" + methodBase.Name + "> - No Mobile Information found : {0}, {1}", notificationDetail["MessageInID"].ToString(), notificationDetail["DisplayName"].ToString());
                                    // A DBNull number gets the same failed status and fixed
                                    // reason.
                                    dataAccess.UpdateNotificaitonsSent(notificationDetail["MessageInID"].ToString(), false, false, Convert.ToInt64(notificationDetail["userID"].ToString()), "No Mobile Information found !");
                                }
                            }
                            catch (Exception e)
                            {
                                // Row-level failure. The status call here looks up MessageInID and
                                // userID again, so if one of those lookups is what failed, this
                                // catch throws too and the rest of the table is skipped, ending in
                                // the outer catch.
                                var stackFrame = new StackFrame();
                                var methodBase = stackFrame.GetMethod();
                                Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the notificaiton : {0}", e.Message);
                                dataAccess.UpdateNotificaitonsSent(notificationDetail["MessageInID"].ToString(), false, false, Convert.ToInt64(notificationDetail["userID"].ToString()), e.Message);
                                SendEmailOnError("Error in sending the notification : " + e.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Catches a failed query or a missing table and reports it once for the run.
                var stackFrame = new StackFrame();
                var methodBase = stackFrame.GetMethod();
                Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in Checking SMS based Query : {0}", e.Message);
                SendEmailOnError("Error in Checking SMS based Query : " + e.Message);
            }
        }

        /// <summary>
        /// Same stop, run and restart cycle for the reporting-status check, on the NotificationTime
        /// interval.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void VehStatusNotification_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            WriteLog("VehStatusNotification Stop.");
            VehStatusNotification.Stop();
            try
            {
                CheckVehReportingStatus();
            }
            catch (Exception ex)
            {
                var stackFrame = new StackFrame();
                var methodBase = stackFrame.GetMethod();
                Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in checking Vehicle Reporting Status : {0}", ex.Message);
                SendEmailOnError("Error in checking Vehicle Reporting Status : " + ex.Message);
            }
            finally
            {
                WriteLog("VehStatusNotification Start.");
                VehStatusNotification.Start();
            }
        }

        /// <summary>
        /// Runs two queries. With argument 0 it reads a count and, when that count is 0, mails a
        /// no-communication notice to EmailList. With argument 1 it mails the overall vehicle
        /// status to EmailList and passes table 1 to SendVehicleReportingToOrgAdmin.
        /// </summary>
        private void CheckVehReportingStatus()
        {
            try
            {
                DataTable countTable = new DataAccess().GetDeviceReportingStatus(0).Tables[0];
                // Both result tables need a first row. An empty table throws
                // IndexOutOfRangeException here or below, which the outer catch reports, and
                // everything after that point is skipped for this run. A DBNull count sends
                // nothing.
                if (countTable.Rows[0]["Count"] != DBNull.Value && Convert.ToInt32(countTable.Rows[0]["Count"].ToString()) == 0)
                {
                    try
                    {
                        // Fills the shared template field while the handler holds the lock, using
                        // the stopped-service template and its <#User#> and <#Message#> markers.
                        emailMessageTemplate = new StringBuilder(GetFileContent("\\ServiceStoppedTemplate.txt"));
                        emailMessageTemplate.Replace("<#User#>", "All");
                        emailMessageTemplate.Replace("<#Message#>", "The messages has not reached the database for last one hour in the system '" + Dns.GetHostName() + "'.");
                        TriggerMail(emailMessageTemplate.ToString(), "CYRIVIO | Info | No Communication from Devices", ConfigurationManager.AppSettings["EmailList"], null);
                    }
                    catch (Exception e)
                    {
                        var stackFrame = new StackFrame();
                        var methodBase = stackFrame.GetMethod();
                        Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the mail for Organization Message Status for last one hr : {0}", e.Message);
                        SendEmailOnError("Error in sending the Email for Organization Message Status for last one hour : " + e.Message);
                    }
                }

                DataSet ds = new DataAccess().GetDeviceReportingStatus(1);
                DataTable pendingNotificationTable = ds.Tables[0];
                // A DBNull status sends no summary mail, but the per-admin mails below still go
                // out.
                if (pendingNotificationTable.Rows[0]["VehicleStatus"] != DBNull.Value)
                {
                    try
                    {
                        message = new MailMessage();
                        message.Body = pendingNotificationTable.Rows[0]["VehicleStatus"].ToString();
                        message.IsBodyHtml = true;
                        message.From = new MailAddress(ConfigurationManager.AppSettings["DefaultFromAddress"].ToString());
                        message.To.Add(ConfigurationManager.AppSettings["EmailList"].ToString());
                        message.Subject = "CYRIVIO | Vehicle Reporting Status Notification";
                        WriteLog("/******************************************************************************/");
                        WriteLog("From : " + message.From.ToString());
                        WriteLog("To : " + message.To.ToString());
                        WriteLog("Subject : " + message.Subject);
                        WriteLog("Message : \n " + message.Body);
                        WriteLog("/******************************************************************************/");
                        client.Send(message);
                    }
                    catch (Exception e)
                    {
                        var stackFrame = new StackFrame();
                        var methodBase = stackFrame.GetMethod();
                        Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the Email for Vehicle Reporting Status : {0}", e.Message);
                        SendEmailOnError("Error in sending the Email for Vehicle Reporting Status : " + e.Message);
                    }
                }

                // Runs even when the summary mail failed, because that failure is caught inside
                // its own try.
                SendVehicleReportingToOrgAdmin(ds.Tables[1]);
            }
            catch (Exception e)
            {
                var stackFrame = new StackFrame();
                var methodBase = stackFrame.GetMethod();
                Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in checking Vehicle Reporting Status : {0}", e.Message);
                SendEmailOnError("Error in checking Vehicle Reporting Status :" + e.Message);
            }
        }

        /// <summary>
        /// Sends one mail per admin row. The VehicleReportingStatus template gets &lt;#User#&gt;
        /// and &lt;#VehicleStatus#&gt; from the row and goes to the row's Email, with EmailList in
        /// Bcc. Rows with an empty Displayname are skipped, and rows without an address are only
        /// logged.
        /// </summary>
        private void SendVehicleReportingToOrgAdmin(DataTable pendingNotificationTable)
        {
            if (pendingNotificationTable.Rows.Count > 0)
            {
                foreach (DataRow notificationDetail in pendingNotificationTable.Rows)
                {
                    if (notificationDetail["Displayname"] != DBNull.Value && notificationDetail["Displayname"].ToString() != string.Empty)
                    {
                        try
                        {
                            message = new MailMessage();
                            // The template file is read again for each row. If it is missing, the
                            // builder is empty and the mail goes out with an empty body.
                            StringBuilder emailMessageTemplate = new StringBuilder(GetFileContent("\\VehicleReportingStatus_Template.txt"));
                            emailMessageTemplate.Replace("<#User#>", notificationDetail["Displayname"].ToString());
                            emailMessageTemplate.Replace("<#VehicleStatus#>", notificationDetail["VehicleStatus"].ToString());
                            message.Body = emailMessageTemplate.ToString();
                            message.IsBodyHtml = true;
                            message.From = new MailAddress(ConfigurationManager.AppSettings["DefaultFromAddress"].ToString());
                            if (notificationDetail["Email"] != DBNull.Value && !notificationDetail["Email"].ToString().Trim().Equals(string.Empty))
                            {
                                message.To.Add(notificationDetail["Email"].ToString());
                                // Bcc.Add takes a comma-separated list, so EmailList may name
                                // several addresses.
                                message.Bcc.Add(ConfigurationManager.AppSettings["EmailList"].ToString());
                                string subjectString = "CYRIVIO | Non-Reporting Vehicles";
                                message.Subject = subjectString;
                                WriteLog("/******************************************************************************/");
                                WriteLog("From : " + message.From.ToString());
                                WriteLog("To :  " + message.To.ToString());
                                WriteLog("Subject : " + message.Subject);
                                WriteLog("Message : \n" + message.Body);
                                WriteLog("/******************************************************************************/");
                                try
                                {
                                    // A send failure is reported with its own text, separate from
                                    // the row-level catch below.
                                    client.Send(message);
                                }
                                catch (Exception e)
                                {
                                    var stackFrame = new StackFrame();
                                    var methodBase = stackFrame.GetMethod();
                                    Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the Email for vehicle reporting status notification to Org. Admins : {0}", e.Message);
                                    SendEmailOnError("Error in sending the Email for vehicle reporting status notification to Org. Admins : " + e.Message);
                                }
                            }
                            else
                            {
                                var stackFrame = new StackFrame();
                                var methodBase = stackFrame.GetMethod();
                                Errorlog.ErrorFormat("<" + methodBase.Name + "> - No Email Information found for vehicle reporting status notification : {0}", notificationDetail.ItemArray.ToString());
                            }
                        }
                        catch (Exception e)
                        {
                            var stackFrame = new StackFrame();
                            var methodBase = stackFrame.GetMethod();
                            Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the vehicle reporting status notification to Org. Admins : {0}", e.Message);
                            SendEmailOnError("Error in sending the vehicle reporting status notification to Org. Admins : " + e.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads organisation expiry data for the window given by the DueFrom and DueTo settings,
        /// each parsed as an integer; a missing setting converts to 0. The first row of table 0
        /// holds one combined body and recipient list. Each row of table 1 holds its own body and
        /// list.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void CheckOrgExpiry()
        {
            try
            {
                DataSet ds = new DataAccess().GetOrgExpiryDetails(Convert.ToInt32(ConfigurationManager.AppSettings["DueFrom"]), Convert.ToInt32(ConfigurationManager.AppSettings["DueTo"]));

                // Table 0 must have at least one row. When it is empty, the indexer throws and the
                // outer catch skips table 1 as well.
                if (ds.Tables[0].Rows[0]["OrgExpiryList"] != DBNull.Value)
                {
                    try
                    {
                        message = new MailMessage();
                        message.Body = ds.Tables[0].Rows[0]["OrgExpiryList"].ToString();
                        message.IsBodyHtml = true;
                        message.From = new MailAddress(ConfigurationManager.AppSettings["DefaultFromAddress"].ToString());
                        // OrgNotificationList is not checked for DBNull. DBNull becomes an empty
                        // string, which MailAddressCollection.Add rejects with an
                        // ArgumentException that this try catches.
                        message.To.Add(ds.Tables[0].Rows[0]["OrgNotificationList"].ToString());
                        message.Subject = "CYRIVIO | Organization License Expiry Notification";
                        WriteLog("/******************************************************************************/");
                        WriteLog("From : " + message.From.ToString());
                        WriteLog("To : " + message.To.ToString());
                        WriteLog("Subject : " + message.Subject);
                        WriteLog("Message : \n " + message.Body);
                        WriteLog("/******************************************************************************/");
                        client.Send(message);
                    }
                    catch (Exception e)
                    {
                        var stackFrame = new StackFrame();
                        var methodBase = stackFrame.GetMethod();
                        Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the Email for Org Expiry : {0}", e.Message);
                        SendEmailOnError("Error in sending the Email for Org Expiry : " + e.Message);
                    }
                }

                if (ds.Tables[1].Rows.Count > 0)
                {
                    // One try covers the whole loop, so the first row that fails to build or send
                    // stops the remaining rows for this run.
                    try
                    {
                        foreach (DataRow driverPasswordExpiryRow in ds.Tables[1].Rows)
                        {
                            message = new MailMessage();
                            // Convert.ToString turns DBNull into an empty string, so a null body
                            // sends an empty mail and a null list throws at To.Add.
                            message.Body = Convert.ToString(driverPasswordExpiryRow["EmailBody"]);
                            message.IsBodyHtml = true;
                            message.From = new MailAddress(ConfigurationManager.AppSettings["DefaultFromAddress"].ToString());
                            message.To.Add(Convert.ToString(driverPasswordExpiryRow["EmailList"]));
                            message.Subject = "CYRIVIO | Organization License Expiry Notification";
                            WriteLog("/******************************************************************************/");
                            WriteLog("From : " + message.From.ToString());
                            WriteLog("To : " + message.To.ToString());
                            WriteLog("Subject : " + message.Subject);
                            WriteLog("Message : \n " + message.Body);
                            WriteLog("/******************************************************************************/");
                            client.Send(message);
                        }
                    }
                    catch (Exception e)
                    {
                        var stackFrame = new StackFrame();
                        var methodBase = stackFrame.GetMethod();
                        Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the Email for Org Expiry : {0}", e.Message);
                        SendEmailOnError("Error in sending the Email for Org Expiry client : " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                var stackFrame = new StackFrame();
                var methodBase = stackFrame.GetMethod();
                Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in checking Org Expiry: {0}", e.Message);
                SendEmailOnError("Error in checking Org Expiry :" + e.Message);
            }
        }

        /// <summary>
        /// Same stop, run and restart cycle for the organisation expiry check, on its hour-based
        /// interval.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void orgExpiryNotification_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            WriteLog("orgExpiryNotification Stop.");
            orgExpiryNotification.Stop();
            try
            {
                CheckOrgExpiry();
            }
            catch (Exception ex)
            {
                var stackFrame = new StackFrame();
                var methodBase = stackFrame.GetMethod();
                Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in checking Org Expiry: {0}", ex.Message);
                SendEmailOnError("Error in checking Org Expiry :" + ex.Message);
            }
            finally
            {
                WriteLog("orgExpiryNotification Start.");
                orgExpiryNotification.Start();
            }
        }

        /// <summary>
        /// method to check email/SMS send failure and again trigger email on error.
        /// When email trigger/SMS send failed again and again it will overfill the mail box with message 
        /// so this methods check the error count also.
        /// </summary>
        /// <param name="errorMessage"></param>
        private void SendEmailOnError(string errorMessage)
        {
            // Example: the texts A, A, A, A in a row send mail on the first three calls and
            // nothing on the fourth. A following B resets the count to 1 and mails. A later A
            // mails again because tmpErrorMsg now holds B. One counter is shared by every check.
            if (tmpErrorMsg == errorMessage)
            {
                errorcount++;
            }
            else
            {
                tmpErrorMsg = errorMessage;
                errorcount = 1;
            }
            if (errorcount <= 3)
            {
                // If the error template cannot be read, GetFileContent calls this method again
                // with its own read error text. Repeated with the same text, the nested calls
                // count 1, 2, 3 and 4. The fourth call does not read the file, so the chain ends,
                // and the earlier levels each mail an empty body.
                emailMessageTemplate = new StringBuilder(GetFileContent("\\Service_Error_Template.txt"));
                emailMessageTemplate.Replace("<#User#>", "All");
                emailMessageTemplate.Replace("<#Message#>", "Error in Notification Service in the System " + Dns.GetHostName() + " : " + errorMessage);
                // TriggerMail handles its own send failures, so a failing mail server cannot feed
                // another error back into this method.
                TriggerMail(emailMessageTemplate.ToString(), "Notification Service Error", ConfigurationManager.AppSettings["EmailList"], null);
            }
        }

        /// <summary>
        /// Builds three request templates from the first two rows of the notification settings. Row
        /// 0 fills smsServiceRequest, and row 1 fills both the international and the organisation
        /// template. Each has the form
        /// ServiceUrlName?UnameKey=Unamevalue&amp;PasswordKey=PasswordValue&amp;SenderKey=SenderValue&amp;DestinationKey=&lt;#Destination#&gt;&amp;MessageKey=&lt;#SMSMessage#&gt;.
        /// Stored values are inserted as they stand, and the two markers are left for the senders
        /// to replace.
        /// </summary>
        private void SetSMSSettings()
        {
            try
            {
                // get us common information such as login details and service URL
                DataTable notificationSettingsTable = new DataAccess().GetNotificationSettings().Tables[0];

                // now set SMS settings
                DataRow settings = notificationSettingsTable.Rows[0];
                // A new builder on each call, so running this again replaces the template rather
                // than appending to it.
                smsServiceRequest = new StringBuilder();
                smsServiceRequest.Append(settings["ServiceUrlName"].ToString());
                smsServiceRequest.Append("?");
                smsServiceRequest.Append(settings["UnameKey"].ToString() + "=");
                smsServiceRequest.Append(settings["Unamevalue"].ToString() + "&");
                smsServiceRequest.Append(settings["PasswordKey"].ToString() + "=");
                smsServiceRequest.Append(settings["PasswordValue"].ToString() + "&");
                smsServiceRequest.Append(settings["SenderKey"].ToString() + "=");
                smsServiceRequest.Append(settings["SenderValue"].ToString() + "&");
                smsServiceRequest.Append(settings["DestinationKey"].ToString() + "=");
                smsServiceRequest.Append("<#Destination#>&");
                smsServiceRequest.Append(settings["MessageKey"].ToString() + "=");
                // Example: with service URL U, keys u, p, s, to and msg, and values user1, x and
                // S1, the template reads U?u=user1&p=x&s=S1&to=<#Destination#>&msg=<#SMSMessage#>.
                smsServiceRequest.Append("<#SMSMessage#>");

                // Only the service URL is logged here, not the assembled template.
                WriteLog("SMS Request String : " + settings["ServiceUrlName"].ToString());

                // International SMS 
                settings = notificationSettingsTable.Rows[1];
                // With only one settings row, reading row 1 throws. The catch reports it,
                // smsServiceRequest keeps the template from row 0, and the other two builders keep
                // their earlier content.
                internationalSMSServiceRequest = new StringBuilder();
                internationalSMSServiceRequest.Append(settings["ServiceUrlName"].ToString());
                internationalSMSServiceRequest.Append("?");
                internationalSMSServiceRequest.Append(settings["UnameKey"].ToString() + "=");
                internationalSMSServiceRequest.Append(settings["Unamevalue"].ToString() + "&");
                internationalSMSServiceRequest.Append(settings["PasswordKey"].ToString() + "=");
                internationalSMSServiceRequest.Append(settings["PasswordValue"].ToString() + "&");
                internationalSMSServiceRequest.Append(settings["SenderKey"].ToString() + "=");
                internationalSMSServiceRequest.Append(settings["SenderValue"].ToString() + "&");
                internationalSMSServiceRequest.Append(settings["DestinationKey"].ToString() + "=");
                internationalSMSServiceRequest.Append("<#Destination#>&");
                internationalSMSServiceRequest.Append(settings["MessageKey"].ToString() + "=");
                internationalSMSServiceRequest.Append("<#SMSMessage#>");

                WriteLog("International SMS Request String : " + settings["ServiceUrlName"].ToString());

                // OrgExpiry SMS 

                settings = notificationSettingsTable.Rows[1];
                // Reads row 1 again, so this template ends up identical to the international one.
                OrgSMSServiceRequest = new StringBuilder();
                OrgSMSServiceRequest.Append(settings["ServiceUrlName"].ToString());
                OrgSMSServiceRequest.Append("?");
                OrgSMSServiceRequest.Append(settings["UnameKey"].ToString() + "=");
                OrgSMSServiceRequest.Append(settings["Unamevalue"].ToString() + "&");
                OrgSMSServiceRequest.Append(settings["PasswordKey"].ToString() + "=");
                OrgSMSServiceRequest.Append(settings["PasswordValue"].ToString() + "&");
                OrgSMSServiceRequest.Append(settings["SenderKey"].ToString() + "=");
                OrgSMSServiceRequest.Append(settings["SenderValue"].ToString() + "&");
                OrgSMSServiceRequest.Append(settings["DestinationKey"].ToString() + "=");
                OrgSMSServiceRequest.Append("<#Destination#>&");
                OrgSMSServiceRequest.Append(settings["MessageKey"].ToString() + "=");
                OrgSMSServiceRequest.Append("<#SMSMessage#>");

                WriteLog("International SMS Request String : " + settings["ServiceUrlName"].ToString());
            }
            catch (Exception e)
            {
                var stackFrame = new StackFrame();
                var methodBase = stackFrame.GetMethod();
                Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in Set SMS Settings: {0}", e.Message);
                // Also mails the error, subject to the same three-in-a-row limit as every other
                // error mail.
                SendEmailOnError("Error in Set SMS Settings :" + e.Message);
            }
        }

        /// <summary>
        /// Replaces the table with a new Hashtable keyed by the exact first word of a gateway
        /// reply. Lookups are case-sensitive string matches, so 0x200 matches but 0X200 does not.
        /// Adding a duplicate key would throw ArgumentException inside OnStart and end startup
        /// there.
        /// </summary>
        private void AddErrorCodes()
        {
            errorCodes = new Hashtable();
            errorCodes.Add("0x200", "Invalid Username or Password");
            errorCodes.Add("0x201", "Account Suspended due to some reason.");
            errorCodes.Add("0x202", "Invalid Source Address/Sender Id. As per GSM standard the sender ID should be within 11 characters.");
            errorCodes.Add("0x203", "Message Length Exceeded(more than 160 chars) if concat is set to 0");
            errorCodes.Add("0x204", "Message Length Exceeded(more than 459 chars) if concat is set to 1");
            errorCodes.Add("0x205", "DLR URL is not set");
            errorCodes.Add("0x206", "Only the subscribed service type can be accessed so make sure that the service type you are trying to connect with.");
            errorCodes.Add("0x207", "Invalid Source IP. Kindly check if the IP is responding.");
            errorCodes.Add("0x208", "Account Deactivated/Expired.");
            errorCodes.Add("0x209", "Invalid Message Length (less than 160 chars) if concat is set to 1");
            errorCodes.Add("0x210", "Invalid Parameter values");
            errorCodes.Add("0x211", "Invalid Message Length (more than 280 chars)");
            errorCodes.Add("0x212", "Invalid Message Length");
            errorCodes.Add("0x213", "Invalid Destination number");
        }

        /// <summary>
        /// Each run handles five queues in order: table 0 email, table 1 SMS, table 2 general push,
        /// table 3 driver push with a status per row, and then a separate query for
        /// maintenance-service mails. Each step has its own catch that logs the error and records
        /// it in isError and errorMessage, so a failing step does not stop the next one.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void notificationChecker_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            WriteLog("notificationChecker Stop.");
            notificationChecker.Stop();
            try
            {
                DataAccess dataAccess = new DataAccess();
                // Starts empty, so a failed query leaves Tables.Count at 0 and the whole first
                // block is skipped. The maintenance query below still runs.
                DataSet pendingNotifications = new DataSet();

                try
                {
                    pendingNotifications = dataAccess.GetPendingNotifiations();
                }
                catch (Exception e1)
                {
                    var stackFrame = new StackFrame();
                    var methodBase = stackFrame.GetMethod();
                    isError = true;
                    errorMessage = "Error in getting pending notifications : " + e1.Message;
                    Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in getting pending notifications : {0}", e1.Message);
                }
                message = new MailMessage();

                if (null != pendingNotifications && pendingNotifications.Tables.Count > 0)
                {
                    // Email rows are sent only when table 0 has rows. SendEmailNotifications
                    // catches failures per row, so this catch sees only failures outside its rows.
                    if (null != pendingNotifications.Tables[0] && pendingNotifications.Tables[0].Rows.Count > 0)
                    {
                        try
                        {
                            SendEmailNotifications(pendingNotifications.Tables[0]);
                        }
                        catch (Exception e2)
                        {
                            var stackFrame = new StackFrame();
                            var methodBase = stackFrame.GetMethod();
                            isError = true;
                            errorMessage = "Error in sending email notifications : " + e2.Message;
                            Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending email notifications : {0}", e2.Message);
                        }
                    }
                    // Tables[1] is read outside any inner try. A result with a single table throws
                    // IndexOutOfRangeException into the outer catch, which skips the push and
                    // maintenance steps and the error mail for this run.
                    if (null != pendingNotifications.Tables[1] && pendingNotifications.Tables[1].Rows.Count > 0)
                    {
                        try
                        {
                            SendSMSNotifications(pendingNotifications.Tables[1]);
                        }
                        catch (Exception e3)
                        {
                            var stackFrame = new StackFrame();
                            var methodBase = stackFrame.GetMethod();
                            isError = true;
                            errorMessage = "Error in sending sms notifications : " + e3.Message;
                            Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending sms notifications : {0}", e3.Message);
                        }
                    }
                    try
                    {
                        // Tables[2] and Tables[3] are read inside their try blocks, so a missing
                        // table is recorded as an error and the run continues.
                        if (null != pendingNotifications.Tables[2])
                        {
                            if (pendingNotifications.Tables[2].Rows.Count > 0)
                            {
                                foreach (DataRow notificationDetail in pendingNotifications.Tables[2].Rows)
                                {
                                    // PushNotifications skips rows with an empty message or device
                                    // id and never throws. No status is written for table 2 rows
                                    // in this loop.
                                    PushNotifications(Convert.ToString(notificationDetail["Title"]), Convert.ToString(notificationDetail["MessageDetails"]), Convert.ToString(notificationDetail["DevRegID"]), Convert.ToString(notificationDetail["DevOS"]));
                                }
                            }
                        }
                    }
                    catch (Exception e4)
                    {
                        var stackFrame = new StackFrame();
                        var methodBase = stackFrame.GetMethod();
                        isError = true;
                        errorMessage = "Error in sending push notifications : " + e4.Message;
                        Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending push notifications : {0}", e4.Message);
                    }

                    try
                    {
                        if (null != pendingNotifications.Tables[3])
                        {
                            if (pendingNotifications.Tables[3].Rows.Count > 0)
                            {
                                foreach (DataRow notificationDetail in pendingNotifications.Tables[3].Rows)
                                {

                                    PushNotifications(Convert.ToString(notificationDetail["Title"]), Convert.ToString(notificationDetail["MessageDetails"]), Convert.ToString(notificationDetail["DevRegID"]), Convert.ToString(notificationDetail["DevOS"]));
                                    // Recorded as sent with true and true right after the push
                                    // call, whatever that call did, because PushNotifications only
                                    // logs its own failures.
                                    dataAccess.UpdateNotificaitonsSent(notificationDetail["MessageInID"].ToString(), true, true, Convert.ToInt64(notificationDetail["userID"].ToString()), null);
                                    //Update this back in the table to avoid rehit through the alarms module                                    
                                }
                            }
                        }
                    }
                    catch (Exception e4)
                    {
                        var stackFrame = new StackFrame();
                        var methodBase = stackFrame.GetMethod();
                        isError = true;
                        errorMessage = "Error in sending Driver push notifications : " + e4.Message;
                        Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending push notifications : {0}", e4.Message);
                    }
                }
                try
                {
                    pendingNotifications = new DataSet();
                    // Queried even when the pending query failed. The email, SMS and push steps do
                    // not affect this step.
                    pendingNotifications = dataAccess.GetPendingServiceNotifications();
                    if (null != pendingNotifications && pendingNotifications.Tables.Count > 0 && null != pendingNotifications.Tables[0] && pendingNotifications.Tables[0].Rows.Count > 0)
                    {
                        SendServiceEmailNotification(pendingNotifications.Tables[0]);
                    }
                }
                catch (Exception e1)
                {
                    var stackFrame = new StackFrame();
                    var methodBase = stackFrame.GetMethod();
                    isError = true;
                    errorMessage = "Error in sending email notifications for maintenance service : " + e1.Message;
                    Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending email notifications for maintenance service : {0}", e1.Message);
                }

                // At most one error mail per run, carrying the last recorded message. The flag is
                // cleared here so the next run starts clean.
                if (isError)
                {
                    SendEmailOnError(errorMessage);
                    isError = false;
                }
            }
            catch (Exception e5)
            {
                // Only logged, with no error mail. The finally block still restarts the timer.
                var stackFrame = new StackFrame();
                var methodBase = stackFrame.GetMethod();
                Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the notifications : {0}", e5.Message);
            }
            finally
            {
                WriteLog("notificationChecker Start.");
                // Restarting in finally keeps polling alive after any failure inside the run.
                notificationChecker.Start();
            }
        }

        /// <summary>
        /// Sends each queued SMS row after filling its template with ReplaceFieldsWithData, then
        /// writes the outcome through UpdateNotificaitonsSent with MessageInID and userID. A sent
        /// row gets false and true. A gateway error or a missing number gets false, false and a
        /// reason. Request failures after the URL is built are only logged and mailed, with no
        /// status written.
        /// </summary>
        private void SendSMSNotifications(DataTable pendingNotificationTable)
        {
            DataAccess dataAccess = new DataAccess();
            if (pendingNotificationTable.Rows.Count > 0)
            {
                WriteLog("SendSMSNotifications - Start : " + pendingNotificationTable.Rows.Count.ToString());
                bool vehNotFound = pendingNotificationTable.Columns["FleetName"] == null ? false : true;

                foreach (DataRow notificationDetail in pendingNotificationTable.Rows)
                {
                    lock (this)
                    {
                        string deviceID = string.Empty;
                        string vehicleDisplayName = string.Empty;
                        try
                        {
                            StringBuilder MessageTemplate = new StringBuilder();
                            // Markers listed in FieldReplacements.xml are filled from this row's
                            // columns before the text is sized and encoded.
                            MessageTemplate = ReplaceFieldsWithData(notificationDetail["MessageTemplate"].ToString(), notificationDetail);

                            StringBuilder smsServiceRequestMessage = new StringBuilder(smsServiceRequest.ToString());
                            if (notificationDetail["MobileNo"] != DBNull.Value)
                            {
                                if (!notificationDetail["MobileNo"].ToString().Trim().Equals(string.Empty) && !string.IsNullOrEmpty(notificationDetail["SMSsettings"].ToString()))
                                {

                                    if (!notificationDetail["MobileNo"].ToString().StartsWith("91"))
                                    {
                                        smsServiceRequestMessage = new StringBuilder(notificationDetail["SMSsettings"].ToString());
                                    }
                                    else
                                    {
                                        smsServiceRequestMessage = new StringBuilder(notificationDetail["SMSsettings"].ToString());
                                    }
                                    smsServiceRequestMessage.Replace("<#Destination#>", notificationDetail["MobileNo"].ToString());
                                    smsServiceRequestMessage.Replace("<#SMSMessage#>", Uri.EscapeDataString(MessageTemplate.ToString()));
                                    WriteLog("/******************************************************************************/");
                                    WriteLog("SMS Message  : " + smsServiceRequestMessage.ToString());
                                    WriteLog("/******************************************************************************/");
                                    try
                                    {
                                        // Special characters count twice. A 155-character text
                                        // with six '|' counts as 161 and sends concat=1, while the
                                        // same text without them counts as 155 and sends concat=0.
                                        int length = GetLength(MessageTemplate);
                                        WriteLog("Message Length : " + length.ToString());
                                        if (length > 160)
                                        {
                                            WriteLog("Concating");
                                            smsServiceRequestMessage.Append("&concat=1");
                                        }
                                        else
                                        {
                                            smsServiceRequestMessage.Append("&concat=0");
                                        }
                                        // now send the SMS to the service
                                        WriteLog("SMS Message 1  : " + smsServiceRequestMessage.ToString());
                                        WriteLog("Sending the SMS Message");
                                        HttpWebRequest smsRequest = (HttpWebRequest)WebRequest.Create(smsServiceRequestMessage.ToString());
                                        smsRequest.Method = "GET";
                                        if (Convert.ToBoolean(ConfigurationManager.AppSettings["RequiresProxy"]))
                                        {
                                            WebProxy proxy = new WebProxy(ConfigurationManager.AppSettings["ProxyIP"], Convert.ToInt32(ConfigurationManager.AppSettings["ProxyPort"]));
                                            proxy.Credentials = new NetworkCredential(ConfigurationManager.AppSettings["ProxyUserName"], ConfigurationManager.AppSettings["ProxyPassword"]);
                                            smsRequest.Proxy = proxy;
                                            WebRequest.DefaultWebProxy = proxy;
                                        }
                                        WriteLog("Getting the SMS Response");
                                        HttpWebResponse smsResponse = (HttpWebResponse)smsRequest.GetResponse();
                                        System.IO.StreamReader str = new System.IO.StreamReader(smsResponse.GetResponseStream());
                                        string smsResponseContent = str.ReadToEnd();
                                        string status = smsResponse.StatusDescription;
                                        str.Close();
                                        str.Dispose();
                                        smsResponse.Close();
                                        smsRequest = null;
                                        smsResponse = null;

                                       WriteLog("SMS response status 1  : " + status);

                                        if (status.ToUpper().Equals("OK"))
                                        {
                                            string[] result = smsResponseContent.Split(' ');
                                            if (!errorCodes.ContainsKey(result[0]))
                                            {
                                                // Written as sent only after an OK status whose
                                                // first word is not a gateway code.
                                                dataAccess.UpdateNotificaitonsSent(notificationDetail["MessageInID"].ToString(), false, true, Convert.ToInt64(notificationDetail["userID"].ToString()), null);
                                                WriteLog("SMS Response(1681) : " + smsResponseContent);
                                                // Numbers not starting with 91 also cause a notice
                                                // mail to EmailList, sent through a local
                                                // MailMessage that hides the shared field.
                                                if (!notificationDetail["MobileNo"].ToString().StartsWith("91"))
                                                {
                                                    MailMessage message = new MailMessage();
                                                    message.From = new MailAddress("info@notifications.example");
                                                    message.To.Add(ConfigurationManager.AppSettings["EmailList"]);
                                                    message.Body = "SMS Triggered to : " + notificationDetail["MobileNo"].ToString() + "<br />  Message : <br />" + MessageTemplate.ToString();
                                                    message.IsBodyHtml = true;
                                                    message.Subject = "CYRIVIO | International SMS Trigger Notification ";
                                                    client.Send(message);
                                                }
                                            }
                                            else
                                            {
                                                var stackFrame = new StackFrame();
                                                var methodBase = stackFrame.GetMethod();
                                                Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the SMS : {0}", errorCodes[result[0]].ToString());
                                                // The gateway text becomes the stored reason for the
                                                // failed row.
                                                dataAccess.UpdateNotificaitonsSent(notificationDetail["MessageInID"].ToString(), false, false, Convert.ToInt64(notificationDetail["userID"].ToString()), errorCodes[result[0]].ToString());
                                                SendEmailOnError("Error in sending the SMS : " + errorCodes[result[0]].ToString());
                                            }

                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // A network or request failure is logged and mailed, but
                                        // no status is written, so the row's stored state stays
                                        // unchanged.
                                        var stackFrame = new StackFrame();
                                        var methodBase = stackFrame.GetMethod();
                                        Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the SMS : {0}", e.Message);
                                        SendEmailOnError("Error in sending the SMS : " + e.Message);
                                    }
                                }
                                else
                                {
                                    var stackFrame = new StackFrame();
                                    var methodBase = stackFrame.GetMethod();
                                    Errorlog.ErrorFormat("<" + methodBase.Name + "> - No Mobile Information found : {0}, {1}", notificationDetail["MessageInID"].ToString(), notificationDetail["DisplayName"].ToString());
                                    // A blank number or empty SMSsettings is stored as failed with
                                    // a fixed reason.
                                    dataAccess.UpdateNotificaitonsSent(notificationDetail["MessageInID"].ToString(), false, false, Convert.ToInt64(notificationDetail["userID"].ToString()), "No Mobile Information found !");
                                }
                            }
                            else
                            {
                                var stackFrame = new StackFrame();
                                var methodBase = stackFrame.GetMethod();
                                Errorlog.ErrorFormat("<" + methodBase.Name + "> - No Mobile Information found : {0}, {1}", notificationDetail["MessageInID"].ToString(), notificationDetail["DisplayName"].ToString());
                                // A DBNull number gets the same fixed reason.
                                dataAccess.UpdateNotificaitonsSent(notificationDetail["MessageInID"].ToString(), false, false, Convert.ToInt64(notificationDetail["userID"].ToString()), "No Mobile Information found !");
                            }


                        }
                        catch (Exception e)
                        {
                            var stackFrame = new StackFrame();
                            var methodBase = stackFrame.GetMethod();
                            Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the notificaiton : {0}", e.Message);
                            // The exception text becomes the stored reason. If the MessageInID or
                            // userID lookup is itself what failed, this call throws again and the
                            // rest of the table is skipped.
                            dataAccess.UpdateNotificaitonsSent(notificationDetail["MessageInID"].ToString(), false, false, Convert.ToInt64(notificationDetail["userID"].ToString()), e.Message);
                            SendEmailOnError("Error in sending the notification : " + e.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Variant of the queued SMS sender for rows whose MobileNos column holds several numbers
        /// separated by ';'. One gateway request goes out per number with the same filled text, and
        /// no status is written back for any outcome.
        /// </summary>
        private void TiltSendSMSNotifications(DataTable pendingNotificationTable)
        {
            DataAccess dataAccess = new DataAccess();
            if (pendingNotificationTable.Rows.Count > 0)
            {
                WriteLog("SendSMSNotifications - Start : " + pendingNotificationTable.Rows.Count.ToString());
                bool vehNotFound = pendingNotificationTable.Columns["FleetName"] == null ? false : true;

                foreach (DataRow notificationDetail in pendingNotificationTable.Rows)
                {
                    lock (this)
                    {
                        string deviceID = string.Empty;
                        string vehicleDisplayName = string.Empty;
                        try
                        {
                            StringBuilder emailMessageTemplate = new StringBuilder();
                            emailMessageTemplate = ReplaceFieldsWithData(notificationDetail["MessageTemplate"].ToString(), notificationDetail);

                            StringBuilder smsServiceRequestMessage = new StringBuilder(smsServiceRequest.ToString());
                            if (notificationDetail["MobileNos"] != DBNull.Value)
                            {
                                if (!notificationDetail["MobileNos"].ToString().Trim().Equals(string.Empty) && !string.IsNullOrEmpty(notificationDetail["SMSsettings"].ToString()))
                                {
                                    // Split keeps empty entries, so "a;;b" or a trailing ';'
                                    // produces an empty destination, which still gets a request.
                                    string[] destNos = notificationDetail["MobileNos"].ToString().Split(';');
                                    foreach (string dest in destNos)
                                    {                                       
                                        if (!dest.ToString().StartsWith("91"))
                                        {
                                            // The builder is rebuilt from SMSsettings for each
                                            // number. A reused builder would keep the earlier
                                            // number, since its markers were already replaced.
                                            smsServiceRequestMessage = new StringBuilder(notificationDetail["SMSsettings"].ToString());
                                        }
                                        else
                                        {
                                            smsServiceRequestMessage = new StringBuilder(notificationDetail["SMSsettings"].ToString());
                                        }
                                        smsServiceRequestMessage.Replace("<#Destination#>", dest.ToString());
                                        smsServiceRequestMessage.Replace("<#SMSMessage#>", Uri.EscapeDataString(emailMessageTemplate.ToString()));
                                        WriteLog("/******************************************************************************/");
                                        WriteLog("SMS Message  : " + smsServiceRequestMessage.ToString());
                                        WriteLog("/******************************************************************************/");
                                        try
                                        {
                                            // Measured once per number on the same filled text, so
                                            // every request for the row carries the same concat
                                            // flag.
                                            int length = GetLength(emailMessageTemplate);
                                            WriteLog("Message Length : " + length.ToString());
                                            if (length > 160)
                                            {
                                                WriteLog("Concating");
                                                smsServiceRequestMessage.Append("&concat=1");
                                            }
                                            else
                                            {
                                                smsServiceRequestMessage.Append("&concat=0");
                                            }
                                            // now send the SMS to the service
                                            WriteLog("SMS Message 1  : " + smsServiceRequestMessage.ToString());
                                            WriteLog("Sending the SMS Message");
                                            HttpWebRequest smsRequest = (HttpWebRequest)WebRequest.Create(smsServiceRequestMessage.ToString());
                                            smsRequest.Method = "GET";
                                            if (Convert.ToBoolean(ConfigurationManager.AppSettings["RequiresProxy"]))
                                            {
                                                WebProxy proxy = new WebProxy(ConfigurationManager.AppSettings["ProxyIP"], Convert.ToInt32(ConfigurationManager.AppSettings["ProxyPort"]));
                                                proxy.Credentials = new NetworkCredential(ConfigurationManager.AppSettings["ProxyUserName"], ConfigurationManager.AppSettings["ProxyPassword"]);
                                                smsRequest.Proxy = proxy;
                                                WebRequest.DefaultWebProxy = proxy;
                                            }
                                            WriteLog("Getting the SMS Response");
                                            HttpWebResponse smsResponse = (HttpWebResponse)smsRequest.GetResponse();
                                            System.IO.StreamReader str = new System.IO.StreamReader(smsResponse.GetResponseStream());
                                            string smsResponseContent = str.ReadToEnd();
                                            string status = smsResponse.StatusDescription;
                                            str.Close();
                                            str.Dispose();
                                            smsResponse.Close();
                                            smsRequest = null;
                                            smsResponse = null;

                                            WriteLog("SMS response status 1  : " + status);

                                            if (status.ToUpper().Equals("OK"))
                                            {
                                                string[] result = smsResponseContent.Split(' ');
                                                if (!errorCodes.ContainsKey(result[0]))
                                                {
                                                    WriteLog("SMS Response(1681) : " + smsResponseContent);
                                                    // The notice mail is decided per number, so a row
                                                    // mixing prefixes sends a notice only for the
                                                    // numbers not starting with 91.
                                                    if (!dest.ToString().StartsWith("91"))
                                                    {
                                                        MailMessage message = new MailMessage();
                                                        message.From = new MailAddress("info@notifications.example");
                                                        message.To.Add(ConfigurationManager.AppSettings["EmailList"]);
                                                        message.Body = "SMS Triggered to : " + dest.ToString() + "<br />  Message : <br />" + emailMessageTemplate.ToString();
                                                        message.IsBodyHtml = true;
                                                        message.Subject = "CYRIVIO | International SMS Trigger Notification ";
                                                        client.Send(message);
                                                    }
                                                }
                                                else
                                                {
                                                    var stackFrame = new StackFrame();
                                                    var methodBase = stackFrame.GetMethod();
                                                    Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the SMS : {0}", errorCodes[result[0]].ToString());
                                                    // A gateway error is logged and mailed for that
                                                    // number only; the loop moves on to the next number.
                                                    SendEmailOnError("Error in sending the SMS : " + errorCodes[result[0]].ToString());
                                                }

                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            var stackFrame = new StackFrame();
                                            var methodBase = stackFrame.GetMethod();
                                            Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the SMS : {0}", e.Message);
                                            SendEmailOnError("Error in sending the SMS : " + e.Message);
                                        }
                                    }
                                }
                                else
                                {
                                    var stackFrame = new StackFrame();
                                    var methodBase = stackFrame.GetMethod();
                                    Errorlog.ErrorFormat("<" + methodBase.Name + "> - No Mobile Information found : {0}, {1}", notificationDetail["MessageInID"].ToString(), notificationDetail["DisplayName"].ToString());
                                }
                            }
                            else
                            {
                                var stackFrame = new StackFrame();
                                var methodBase = stackFrame.GetMethod();
                                Errorlog.ErrorFormat("<" + methodBase.Name + "> - No Mobile Information found : {0}, {1}", notificationDetail["MessageInID"].ToString(), notificationDetail["DisplayName"].ToString());
                            }
                        }
                        catch (Exception e)
                        {
                            var stackFrame = new StackFrame();
                            var methodBase = stackFrame.GetMethod();
                            Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the notificaiton : {0}", e.Message);
                            SendEmailOnError("Error in sending the notification : " + e.Message);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Mails alert rows using the AlertMessage template. Its four markers are filled from the
        /// EmailMessage column split on '$': part 0 alert type, 1 device, 2 sensor name, 3 date and
        /// time. Recipients come from EmailIDs split on ';'. No status is written back.
        /// </summary>
        private void TiltSendEmailNotifications(DataTable pendingNotificationTable)
        {
            DataAccess dataAccess = new DataAccess();
            if (pendingNotificationTable.Rows.Count > 0)
            {
                foreach (DataRow notificationDetail in pendingNotificationTable.Rows)
                {
                    try
                    {
                        message = new MailMessage();
                        StringBuilder emailMessageTemplate = new StringBuilder(GetFileContent("\\AlertMessage.txt"));
                        // Fewer than four parts throws IndexOutOfRangeException, which is caught
                        // for the row. For "Overspeed$Truck 7$Speed$10:15" the four markers get
                        // those values in order. A blank part becomes an empty string, and parts
                        // after the fourth are ignored.
                        string[] emailmsg = notificationDetail["EmailMessage"].ToString().Split('$');

                        emailMessageTemplate.Replace("<#AlertType#>", !string.IsNullOrEmpty(emailmsg[0].Trim()) ? emailmsg[0].ToString() : "");
                        emailMessageTemplate.Replace("<#Device#>", !string.IsNullOrEmpty(emailmsg[1].Trim()) ? emailmsg[1].ToString() : "");
                        emailMessageTemplate.Replace("<#SensorName#>", !string.IsNullOrEmpty(emailmsg[2].Trim()) ? emailmsg[2].ToString() : "");
                        emailMessageTemplate.Replace("<#DateandTime#>", !string.IsNullOrEmpty(emailmsg[3].Trim()) ? emailmsg[3].ToString() : "");
                       
                        message.Body = emailMessageTemplate.ToString();
                        message.IsBodyHtml = true;
                        message.From = new MailAddress(ConfigurationManager.AppSettings["DefaultFromAddress"].ToString());
                        if (notificationDetail["EmailIDs"] != DBNull.Value)
                        {
                            if (!notificationDetail["EmailIDs"].ToString().Trim().Equals(string.Empty))
                            {
                                string[] emails = notificationDetail["EmailIDs"].ToString().Split(';');
                                foreach (String email in emails)
                                {
                                    if (!string.IsNullOrEmpty(email.Trim()))
                                    {
                                        // An invalid entry makes the MailAddress constructor throw
                                        // FormatException, which ends this row in the outer catch
                                        // before any send.
                                        message.To.Add(new MailAddress(email));
                                    }
                                }
                                // Subject layout: VehicleDescription, SMSsub and Subjectsufix
                                // joined by " | ".
                                message.Subject = notificationDetail["VehicleDescription"].ToString() + " | " + notificationDetail["SMSsub"].ToString() + " | " + notificationDetail["Subjectsufix"].ToString();
                                WriteLog("/******************************************************************************/");
                                WriteLog("From : " + message.From.ToString());
                                WriteLog("To : " + message.To.ToString());
                                WriteLog("Subject : " + message.Subject);
                                WriteLog("Message : \n " + message.Body);
                                WriteLog("/******************************************************************************/");
                                try
                                {
                                    client.Send(message);
                                }
                                catch (Exception e)
                                {
                                    var stackFrame = new StackFrame();
                                    var methodBase = stackFrame.GetMethod();
                                    Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the Email : {0}", e.Message);
                                    SendEmailOnError("Error in sending the Email : " + e.Message);
                                }
                            }
                            else
                            {
                                var stackFrame = new StackFrame();
                                var methodBase = stackFrame.GetMethod();
                                Errorlog.ErrorFormat("<" + methodBase.Name + "> - No Email Information found : {0}", notificationDetail.ItemArray.ToString());
                            }
                        }
                        else
                        {
                            var stackFrame = new StackFrame();
                            var methodBase = stackFrame.GetMethod();
                            Errorlog.ErrorFormat("<" + methodBase.Name + "> - No Email Information found : {0}", notificationDetail.ItemArray.ToString());
                        }
                    }
                    catch (Exception e)
                    {
                        var stackFrame = new StackFrame();
                        var methodBase = stackFrame.GetMethod();
                        Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the notification : {0}", e.Message);
                        SendEmailOnError("Error in sending the notification : " + e.Message);
                    }
                }
            }
        }
        /// <summary>
        /// Returns the text length plus one for every occurrence of each character in
        /// specialCharacters, so those characters count twice: "a{b}" has 4 characters and two
        /// specials, giving 6. Each of the eight characters triggers a fresh scan of the text.
        /// </summary>
        private int GetLength(StringBuilder smsMessage)
        {
            int length = smsMessage.Length;
            foreach (char sChar in specialCharacters)
            {
                length = length + Count(smsMessage.ToString(), sChar);
            }
            return length;
        }

        private static int Count(string s, char c)
        {
            // Backslashes are counted one by one, like the other special characters.
            if (c.Equals('\\'))
            {
                // Splitting on a one-character string gives the same count as a char split. n
                // occurrences produce n + 1 pieces.
                return s.Split(new string[] { "\\" }, StringSplitOptions.None).Length - 1;
            }
            else
            {
                // Empty pieces are kept, so "a||b" gives 3 pieces and a count of 2, and adjacent
                // characters each count once.
                return s.Split(c).Length - 1;
            }
        }

        /// <summary>
        /// Mails each queued email row, with its template filled by ReplaceFieldsWithData, to every
        /// non-blank address in the ';'-separated Email column. The outcome goes through
        /// UpdateNotificaitonsSent: true and true after a send, or true, false and the exception
        /// text when Send throws. It takes no lock itself and relies on notificationChecker_Elapsed
        /// holding the instance lock.
        /// </summary>
        private void SendEmailNotifications(DataTable pendingNotificationTable)
        {
            DataAccess dataAccess = new DataAccess();
            if (pendingNotificationTable.Rows.Count > 0)
            {
                foreach (DataRow notificationDetail in pendingNotificationTable.Rows)
                {
                    try
                    {
                        message = new MailMessage();
                        StringBuilder emailMessageTemplate = new StringBuilder();
                        emailMessageTemplate = ReplaceFieldsWithData(notificationDetail["MessageTemplate"].ToString(), notificationDetail);

                        message.Body = emailMessageTemplate.ToString();
                        message.IsBodyHtml = true;
                        message.From = new MailAddress(ConfigurationManager.AppSettings["DefaultFromAddress"].ToString());
                        if (notificationDetail["Email"] != DBNull.Value)
                        {
                            if (!notificationDetail["Email"].ToString().Trim().Equals(string.Empty))
                            {
                                // Entries are trimmed only for the blank test, so ";a@x;;" adds
                                // one recipient and skips the empty pieces.
                                string[] emails = notificationDetail["Email"].ToString().Split(';');
                                foreach (String email in emails)
                                {
                                    if (!string.IsNullOrEmpty(email.Trim()))
                                    {
                                        message.To.Add(new MailAddress(email));
                                    }
                                }
                                // With FleetName empty, VehicleDescription V1, MessageDetails
                                // Overspeed and Subjectsufix S, the subject is "V1 | Overspeed |
                                // S". A non-empty FleetName F adds "F | " in front. The table must
                                // have a FleetName column, or the lookup throws and the row fails.
                                message.Subject = (string.IsNullOrEmpty(notificationDetail["FleetName"].ToString()) ? "" : notificationDetail["FleetName"].ToString() + " | ") + notificationDetail["VehicleDescription"].ToString() + " | " + notificationDetail["MessageDetails"].ToString() + " | " + notificationDetail["Subjectsufix"].ToString();
                                WriteLog("/******************************************************************************/");
                                WriteLog("From : " + message.From.ToString());
                                WriteLog("To : " + message.To.ToString());
                                WriteLog("Subject : " + message.Subject);
                                WriteLog("Message : \n " + message.Body);
                                WriteLog("/******************************************************************************/");
                                try
                                {
                                    client.Send(message);
                                    // The status is written only after Send returns. If this
                                    // status call throws, the catch below records the same row as
                                    // failed with that exception's text.
                                    dataAccess.UpdateNotificaitonsSent(notificationDetail["MessageInID"].ToString(), true, true, Convert.ToInt64(notificationDetail["userID"].ToString()), null);
                                }
                                catch (Exception e)
                                {
                                    var stackFrame = new StackFrame();
                                    var methodBase = stackFrame.GetMethod();
                                    Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the Email : {0}", e.Message);
                                    dataAccess.UpdateNotificaitonsSent(notificationDetail["MessageInID"].ToString(), true, false, Convert.ToInt64(notificationDetail["userID"].ToString()), e.Message);
                                    SendEmailOnError("Error in sending the Email : " + e.Message);
                                }
                            }
                            else
                            {
                                // A blank address list is only logged, and the row gets no status
                                // update, unlike the SMS path.
                                var stackFrame = new StackFrame();
                                var methodBase = stackFrame.GetMethod();
                                Errorlog.ErrorFormat("<" + methodBase.Name + "> - No Email Information found : {0}", notificationDetail.ItemArray.ToString());
                            }
                        }
                        else
                        {
                            // A DBNull address list is handled like a blank one.
                            var stackFrame = new StackFrame();
                            var methodBase = stackFrame.GetMethod();
                            Errorlog.ErrorFormat("<" + methodBase.Name + "> - No Email Information found : {0}", notificationDetail.ItemArray.ToString());
                        }
                    }
                    catch (Exception e)
                    {
                        // Covers failures before sending, such as a bad address or a missing
                        // column. Nothing is stored for the row on this path.
                        var stackFrame = new StackFrame();
                        var methodBase = stackFrame.GetMethod();
                        Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the notification : {0}", e.Message);
                        SendEmailOnError("Error in sending the notification : " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Applies every row of the first table in FieldReplacements.xml in file order, with
        /// FindWith as the marker text and ReplaceWith as the column name. If the notification row
        /// has that column with a value, each marker occurrence becomes the value's text. If the
        /// value is DBNull or the column is absent, the marker becomes a single space. Markers not
        /// listed in the file stay as they are.
        /// </summary>
        private StringBuilder ReplaceFieldsWithData(string messageTemplate, DataRow notificaitonInformation)
        {
            var emailMessageTemplate = new StringBuilder(messageTemplate);

            foreach (DataRow fieldReplacementRow in fieldReplacer.Tables[0].Rows)
            {
                if (notificaitonInformation.Table.Columns.Contains(fieldReplacementRow["ReplaceWith"].ToString()))
                {
                    if (notificaitonInformation[fieldReplacementRow["ReplaceWith"].ToString()] != DBNull.Value)
                    {
                        // Replace changes the builder in place and returns it. Rows apply in
                        // order, so a value containing a marker listed later is replaced too: if
                        // M1 maps to a value "x M2" and M2 later maps to "y", the text ends as "x
                        // y".
                        emailMessageTemplate = emailMessageTemplate.Replace(fieldReplacementRow["FindWith"].ToString(), notificaitonInformation[fieldReplacementRow["ReplaceWith"].ToString()].ToString());
                    }
                    else
                    {
                        // Example: the template "Speed <#S#> at <#T#>", with S present as 80 and
                        // T's column null, gives "Speed 80 at  ". An empty FindWith makes Replace
                        // throw ArgumentException, which fails the row that called this method.
                        emailMessageTemplate = emailMessageTemplate.Replace(fieldReplacementRow["FindWith"].ToString(), " ");
                    }
                }
                else
                {
                    // A column missing from the row is treated like a null value, so the marker
                    // still disappears.
                    emailMessageTemplate = emailMessageTemplate.Replace(fieldReplacementRow["FindWith"].ToString(), " ");
                }
            }
            return emailMessageTemplate;
        }

        /// <summary>
        /// Sends maintenance-service mails built from the FleetMaintenance template, filling
        /// &lt;#User#&gt; and &lt;#Notifications#&gt; from each row, to the ';'-separated Email
        /// list with the row's Subject. After the loop, UpdateServiceNotificationsSent is called
        /// once for the whole batch.
        /// </summary>
        private void SendServiceEmailNotification(DataTable pendingNotificationTable)
        {
            DataAccess dataAccess = new DataAccess();

            if (pendingNotificationTable.Rows.Count > 0)
            {
                // The batch is processed only when the first row's UserId is non-null. Otherwise
                // nothing is sent and the batch update is not called.
                if (pendingNotificationTable.Rows[0]["UserId"] != DBNull.Value)
                {
                    foreach (DataRow notificationDetail in pendingNotificationTable.Rows)
                    {
                        // A row needs a non-empty UserId and a non-empty Notifications value.
                        // Other rows are skipped silently but are still covered by the batch
                        // update.
                        if (notificationDetail["UserId"] != DBNull.Value && notificationDetail["UserId"].ToString() != string.Empty && notificationDetail["Notifications"] != DBNull.Value && notificationDetail["Notifications"].ToString() != string.Empty)
                        {
                            try
                            {
                                message = new MailMessage();
                                // The template file is read again for each row. A missing file
                                // gives an empty body.
                                StringBuilder emailMessageTemplate = new StringBuilder(GetFileContent("\\FleetMaintenance_Email_Template.txt"));
                                emailMessageTemplate.Replace("<#User#>", notificationDetail["DisplayName"].ToString());
                                emailMessageTemplate.Replace("<#Notifications#>", notificationDetail["Notifications"].ToString());
                                message.Body = emailMessageTemplate.ToString();
                                message.IsBodyHtml = true;
                                message.From = new MailAddress(ConfigurationManager.AppSettings["DefaultFromAddress"].ToString());
                                if (notificationDetail["Email"] != DBNull.Value && !notificationDetail["Email"].ToString().Trim().Equals(string.Empty))
                                {
                                    string[] emails = notificationDetail["Email"].ToString().Split(';');
                                    foreach (String email in emails)
                                    {
                                        if (!string.IsNullOrEmpty(email.Trim()))
                                        {
                                            message.To.Add(new MailAddress(email));
                                        }
                                    }

                                    var subjectString = notificationDetail["Subject"].ToString();

                                    message.Subject = subjectString;
                                    WriteLog("/******************************************************************************/");
                                    WriteLog("From : " + message.From.ToString());
                                    WriteLog("To : " + message.To.ToString());
                                    WriteLog("Subject : " + message.Subject);
                                    WriteLog("Message : \n " + message.Body);
                                    WriteLog("/******************************************************************************/");
                                    try
                                    {
                                        client.Send(message);
                                    }
                                    catch (Exception e)
                                    {
                                        var stackFrame = new StackFrame();
                                        var methodBase = stackFrame.GetMethod();
                                        Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the Email for maintenance service notification : {0}", e.Message);
                                        SendEmailOnError("Error in sending the Email for maintenance service notification : " + e.Message);
                                    }
                                }
                                else
                                {
                                    var stackFrame = new StackFrame();
                                    var methodBase = stackFrame.GetMethod();
                                    Errorlog.ErrorFormat("<" + methodBase.Name + "> - No Email Information found for maintenance service notification : {0}", notificationDetail.ItemArray.ToString());
                                }
                            }
                            catch (Exception e)
                            {
                                var stackFrame = new StackFrame();
                                var methodBase = stackFrame.GetMethod();
                                Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in sending the maintenance service notification : {0}", e.Message);
                                SendEmailOnError("Error in sending the maintenance service notification : " + e.Message);
                            }
                        }
                    }
                    // Runs after every row has been tried, so rows that failed to send fall under
                    // the same batch update as those that were sent.
                    dataAccess.UpdateServiceNotificationsSent();
                }
            }
        }

        /// <summary>
        /// Reads a template from the service's base directory. The name is appended directly, so
        /// callers pass it with a leading backslash. On any failure it logs, sends an error mail
        /// and returns an empty string, so callers build their mail from empty text instead of
        /// failing.
        /// </summary>
        public string GetFileContent(string fileName)
        {
            try
            {
                System.IO.FileStream fs = new System.IO.FileStream(AppDomain.CurrentDomain.BaseDirectory + fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                System.IO.StreamReader sr = new System.IO.StreamReader(fs);
                string content = sr.ReadToEnd();
                sr.Close();
                sr.Dispose();
                sr = null;
                fs.Close();
                fs.Dispose();
                fs = null;
                return content;
            }
            catch (Exception e)
            {
                var stackFrame = new StackFrame();
                var methodBase = stackFrame.GetMethod();
                Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in reading file : " + fileName + " - " + e.Message);
                // Through SendEmailOnError this can call back into this method for the error
                // template; the repeat counter there ends that chain.
                SendEmailOnError("Error in reading file : " + fileName + " - " + e.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Sends one HTML mail through its own SmtpClient, built from the same settings as the
        /// shared client, so it works even when the shared client was never created. toAddresses
        /// may hold several comma-separated addresses. Failures go to the service log only and are
        /// never passed to SendEmailOnError.
        /// </summary>
        public void TriggerMail(string bodyContent, string subject, string toAddresses, System.Net.Mail.Attachment attachment)
        {
            try
            {
                System.Net.Mail.SmtpClient smtpClient = new System.Net.Mail.SmtpClient(ConfigurationManager.AppSettings["ExchangeServer"], Convert.ToInt32(ConfigurationManager.AppSettings["PortForEmail"].ToString()));

                    smtpClient.Credentials = new NetworkCredential(ConfigurationManager.AppSettings["LoginCredentialUserName"].ToString(), ConfigurationManager.AppSettings["LoginCredentialPassword"].ToString());
                System.Net.Mail.MailMessage message = new System.Net.Mail.MailMessage();
                message.Body = bodyContent;
                message.IsBodyHtml = true;
                message.Subject = subject;
                message.From = new System.Net.Mail.MailAddress(ConfigurationManager.AppSettings["DefaultFromAddress"].ToString());
                message.To.Add(toAddresses);
                if (attachment != null)
                {
                    // Disposing the message below also disposes this attachment, so a caller
                    // cannot reuse it afterwards.
                    message.Attachments.Add(attachment);
                }
                smtpClient.Send(message);
                message.Dispose();
                smtpClient.Dispose();
                message = null;
            }
            catch (Exception e)
            {
                log.Error("Error in Notification Service : " + e.Message);
            }
        }

        /// <summary>
        /// Routes one mail by status, compared case-insensitively. For pending, approved, waiting
        /// and rejected, toAddresses goes in To and FirstLevelEmail in CC when it is not empty. For
        /// forwarded, SecondLevelEmail goes in To and toAddresses in CC, each only when not empty.
        /// Any other status adds no recipients, so Send throws InvalidOperationException, which is
        /// logged like every other failure here.
        /// </summary>
        public void TriggerTripMail(string bodyContent, string subject, string toAddresses, System.Net.Mail.Attachment attachment, string status, string FirstLevelEmail, string SecondLevelEmail)
        {
            try
            {
                System.Net.Mail.SmtpClient smtpClient = new System.Net.Mail.SmtpClient(ConfigurationManager.AppSettings["ExchangeServer"], Convert.ToInt32(ConfigurationManager.AppSettings["PortForEmail"].ToString()));

                smtpClient.Credentials = new NetworkCredential(ConfigurationManager.AppSettings["LoginCredentialUserName"].ToString(), ConfigurationManager.AppSettings["LoginCredentialPassword"].ToString());
                System.Net.Mail.MailMessage message = new System.Net.Mail.MailMessage();
               
                message.Body = bodyContent;
                message.IsBodyHtml = true;
                message.Subject = subject;
                message.From = new System.Net.Mail.MailAddress(ConfigurationManager.AppSettings["DefaultFromAddress"].ToString());
                // A null status throws NullReferenceException at ToLower, and the catch below logs
                // it.
                if (status.ToLower() == "pending")
                {
                    message.To.Add(toAddresses);
                    // Compared only with "". A null address passes this test and CC.Add throws
                    // ArgumentNullException, which the catch logs.
                    if (FirstLevelEmail != "")
                        message.CC.Add(FirstLevelEmail);
                }
                else if (status.ToLower() == "forwarded")
                {
                    // Example: status "Forwarded" with SecondLevelEmail empty and toAddresses set
                    // sends a mail whose only recipient is in CC.
                    if (SecondLevelEmail != "")
                        message.To.Add(SecondLevelEmail);
                    if (toAddresses != "")
                        message.CC.Add(toAddresses);
                }
                else if (status.ToLower() == "approved")
                {
                    message.To.Add(toAddresses);
                    if (FirstLevelEmail != "")
                        message.CC.Add(FirstLevelEmail);
                }
                else if (status.ToLower() == "waiting")
                {
                    message.To.Add(toAddresses);
                    if (FirstLevelEmail != "")
                        message.CC.Add(FirstLevelEmail);
                }
                else if (status.ToLower() == "rejected")
                {
                    message.To.Add(toAddresses);
                    if (FirstLevelEmail != "")
                        message.CC.Add(FirstLevelEmail);
                }

                if (attachment != null)
                {
                    message.Attachments.Add(attachment);
                }
                smtpClient.Send(message);
                message.Dispose();
                smtpClient.Dispose();
                message = null;
            }
            catch (Exception e)
            {
                log.Error("Error in Notification Service : " + e.Message);
            }
        }

        /// <summary>
        /// Stops every timer this class starts on its own, guarding the two optional ones with the
        /// settings that decided whether they were created, and then mails a stop notice. Stop only
        /// prevents future ticks; a check that is already running finishes on its own thread.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                WriteLog("notificationChecker Stop.");
                notificationChecker.Stop();
                WriteLog("orgExpiryNotification Stop.");
                orgExpiryNotification.Stop();
                WriteLog("VehExpiryNotification Stop.");
                VehExpiryNotification.Stop();
                WriteLog("VehStatusNotification Stop.");
                VehStatusNotification.Stop();
                WriteLog("SMSBasedQuery Stop.");
                // SMSBasedQuery is null when the query feature is disabled, so the same setting
                // guards the call.
                if (Convert.ToInt32(ConfigurationManager.AppSettings["EnableSMSBasedQuery"]) == 1)
                {
                    SMSBasedQuery.Stop();
                }
                WriteLog("RFIDStudentSMS Stop.");
                // The same guard applies to the RFID timer, which is created only when
                // EnableRFIDSMS is 1.
                if (Convert.ToInt32(ConfigurationManager.AppSettings["EnableRFIDSMS"]) == 1)
                {
                    RFIDStudentSMS.Stop();
                }

                // Uses the same template, markers and time format as the start notice. A failure
                // of the mail itself is handled inside TriggerMail.
                emailMessageTemplate = new StringBuilder(GetFileContent("\\ServiceStoppedTemplate.txt"));
                emailMessageTemplate.Replace("<#User#>", "All");
                emailMessageTemplate.Replace("<#Message#>", "The Notification Service in the System '" + Dns.GetHostName() + "' has been stopped at " + System.DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss tt") + ".");
                TriggerMail(emailMessageTemplate.ToString(), "CYRIVIO | Notification Service | Info | Service Stopped", ConfigurationManager.AppSettings["EmailList"], null);
            }
            catch (Exception e)
            {
                // Logs both the message and the stack trace, while the other catch blocks log only
                // the message.
                var stackFrame = new StackFrame();
                var methodBase = stackFrame.GetMethod();
                Errorlog.ErrorFormat("<" + methodBase.Name + "> - Error in stopping the Notification Service : {0}", e.Message);
                Errorlog.ErrorFormat("<" + methodBase.Name + "> - StackTrace - Error in stopping the Notification Service : {0}", e.StackTrace);
            }
        }
    }
}
