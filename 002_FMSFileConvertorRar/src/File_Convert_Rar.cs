/*
 * Runs as a Windows service with two repeating timers over the comma-separated directories in the
 * SourceURL setting. The archiving pass packs each directory's subfolders created in a target
 * month into one "<month name>-<year>.zip" inside that directory and then deletes those
 * subfolders. The deletion pass removes zips whose name-derived month is a configured number of
 * months back. Both passes re-read all settings on every tick, act only on one configured day of
 * the month, and report through log4net and HTML email. The constructor sets the intervals, and
 * OnStart starts both timers and runs each pass once right away.
 */
using System;
using System.Configuration;
using System.IO;
using System.ServiceProcess;
using System.Timers;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.IO.Compression;
using System.Globalization;
using log4net.Repository.Hierarchy;
using log4net.Config;

namespace FMS_File_Convertor_Rar
{
    public partial class File_Convert_Rar : ServiceBase
    {
        /// <summary>
        /// Both loggers are looked up by name, so where their output goes is decided by log4net
        /// configuration, not here.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("ServiceLog");
        private static readonly log4net.ILog Errorlog = log4net.LogManager.GetLogger("ErrorLog");

        /// <summary>
        /// With System.Timers.Timer defaults these repeat, raising Elapsed every Interval until
        /// stopped.
        /// </summary>
        readonly System.Timers.Timer timer = new System.Timers.Timer();
        readonly System.Timers.Timer rarFileDelete = new System.Timers.Timer();

        public File_Convert_Rar()
        {
            InitializeComponent();
            timer = new System.Timers.Timer();
            // The settings are in seconds and Interval is in milliseconds, so a value of 3600
            // gives one tick per hour.
            timer.Interval = Convert.ToInt64(ConfigurationManager.AppSettings["ExecutionTime"]) * 1000;
            timer.Elapsed += OnElapsedTime;

            rarFileDelete = new System.Timers.Timer();
            rarFileDelete.Interval = Convert.ToInt64(ConfigurationManager.AppSettings["RarDeleteExecutionTime"]) * 1000;
            rarFileDelete.Elapsed += RarFileDeletion;
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                WriteLog("File conversion rar Start.");
                timer.Start();
                rarFileDelete.Start();
                TriggerMail("File Conversion service started", "CYRIVIO | File Conversion service Service | Info | Service Started", ConfigurationManager.AppSettings["EmailList"], null);

                //To validate and service execute immediately after the service start 
                OnElapsedTime(null, null);
                RarFileDeletion(null, null);
            }
            catch (Exception ex)
            {
                TriggerMail("File conversion rar start Exception : " + ex.Message,
                    "CYRIVIO | File Conversion service Service | Info | Service Started",
                    ConfigurationManager.AppSettings["EmailList"], null);
                WriteLog("File conversion rar start Exception : " + ex.Message);
            }

        }
        protected override void OnStop()
        {
            WriteLog("File conversion rar Stop.");
            timer.Stop();
            rarFileDelete.Stop();
            TriggerMail("File Conversion service stoped", "CYRIVIO | File Conversion service Service | Info | Service Stoped", ConfigurationManager.AppSettings["EmailList"], null);
        }

        #region Methods of filter record date list

        /// <summary>
        /// Parses text such as "07-Jan-&lt;year&gt;" with invariant month abbreviations, writes it
        /// back as "07-01-&lt;year&gt;", and parses that again with Convert.ToDateTime, which
        /// follows the current culture, so the day/month order of the result depends on that
        /// culture.
        /// </summary>
        private DateTime DateFormatChange(string dateStr)
        {
            DateTime datetime = DateTime.ParseExact(dateStr, "dd-MMM-yyyy", CultureInfo.InvariantCulture);
            string strDate = datetime.ToString("dd-MM-yyyy");
            WriteLog("Date Format change : " + strDate);
            DateTime date = Convert.ToDateTime(strDate);
            WriteLog("Converted Date Format : " + date);
            return date;
        }

        private string GetMonthName(int month)
        {
            string monthName = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(month);
            return monthName;
        }

        /// <summary>
        /// Round-tripping through this format keeps whole seconds only, so any fractional second is
        /// dropped, and the returned value is parsed with the current culture.
        /// </summary>
        private DateTime GetDateFormatPilot(DateTime originalDateTime)
        {
            string originalDateString = originalDateTime.ToString("dd/MM/yyyy hh:mm:ss tt");
            DateTime convertedDateTime = DateTime.ParseExact(originalDateString, "dd/MM/yyyy hh:mm:ss tt", null);
            return convertedDateTime;
        }

        /// <summary>
        /// Expects a full month name in the current culture, the same form that GetMonthName and
        /// the archive names produce.
        /// </summary>
        public int GetMonthNumber(string monthName)
        {
            DateTime monthInfo = DateTime.ParseExact(monthName, "MMMM", CultureInfo.CurrentCulture);
            int monthNumber = monthInfo.Month;
            return monthNumber;
        }
        #endregion
        /// <summary>
        /// Archive names have the form "&lt;full month name&gt;-&lt;year&gt;.zip". The result is
        /// day 5 of that month, e.g. the name for month 3 of year Y gives day 5 of month 3 of Y.
        /// Any other .zip in a source directory throws here, and the catch in RarFileDeletion then
        /// logs the error and ends the whole pass.
        /// </summary>
        public DateTime GetFilterDate(string fileName)
        {
            string[] fileDetails = fileName.Split('-');
            DateTime filterDate = new DateTime(Convert.ToInt32((fileDetails[1].Replace(".zip", ""))), GetMonthNumber(fileDetails[0]), 5);

            return filterDate;
        }
        /// <summary>
        /// Runs from rarFileDelete and once from OnStart, and removes the zips of one month per
        /// directory on the configured day.
        /// </summary>
        void RarFileDeletion(object source, ElapsedEventArgs e)
        {
            try
            {
               
                // Entries are not trimmed, so a space after a comma becomes part of the path and
                // usually fails Directory.Exists.
                string[] pathList = ConfigurationManager.AppSettings["SourceURL"].Split(',');
                foreach (string dirs in pathList)
                {
                    if (Directory.Exists(dirs))
                    {
                        // AddMonths keeps the day where it can and clamps it otherwise: on day 31
                        // with a setting of 1, the result lands on day 30 of a 30-day month, and
                        // that clamped day is what the check below compares.
                        DateTime date = DateTime.Now.AddMonths(-1 * Convert.ToInt32(ConfigurationManager.AppSettings["RarFileDeleteBeforeMonth"]));
                        int month = date.Month;
                        int year = date.Year;
                        int day = date.Day;
                        int daycount = DateTime.DaysInMonth(year, month);
                        DateTime startDate = new DateTime(year, month, 1, 00, 00, 00);
                        DateTime endDate = new DateTime(year, month, daycount, 23, 59, 59);
                        // Every tick on the matching day repeats the pass, which then finds
                        // nothing left to delete.
                        if (day == Convert.ToInt32(ConfigurationManager.AppSettings["RarDeleteExecutionDate"]))
                        {
                            // Only files directly in the directory are examined, Extension is
                            // compared exactly so ".ZIP" does not match, and the name is parsed
                            // only after the extension test passes.
                            DirectoryInfo info = new DirectoryInfo(Convert.ToString(dirs));
                            // An archive qualifies when its name-derived date falls in the target
                            // month.
                            var dirInfoDelete = info.GetFiles().Where(dir => (dir.Extension == ".zip") && (GetFilterDate(dir.Name) >= startDate) && (GetFilterDate(dir.Name) <= endDate)).ToArray();
                            if (dirInfoDelete.Length > 0)
                            {
                                // One notification mail is sent for each deleted file.
                                foreach (var dir in dirInfoDelete)
                                {
                                    File.Delete(dir.FullName);

                                    WriteLog("Zip File Deleted , Path : " + dir.FullName);
                                    TriggerMail("<div>" + dir.FullName + " - Zip File delete process Completed,</div><div>Path : " + dirs + "</div>",
                                   "CYRIVIO | Zip File Deletion service | Info | Zip File Delete Completed", ConfigurationManager.AppSettings["EmailList"], null);
                                }

                            }
                        }
                    }
                    else
                    {
                        WriteLog("Source not found : " + dirs);
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception, such as a zip name GetFilterDate cannot parse, ends this pass,
                // and directories later in the list wait for the next tick.
                WriteLog("Zip File deletion Exception : " + ex.Message);
            }
        }
        /// <summary>
        /// Runs from timer and once from OnStart, and archives one month's subfolders per directory
        /// on the configured day.
        /// </summary>
        void OnElapsedTime(object source, ElapsedEventArgs e)
        {
            WriteLog("File conversion validated at " + DateTime.Now);

            try
            {

                string[] pathList = ConfigurationManager.AppSettings["SourceURL"].Split(',');
                foreach (string dirs in pathList)
                {

                    if (Directory.Exists(dirs))
                    {
                        // The target month is RarFileConvertionBeforeMonth months before now, and
                        // the day of this shifted date is what gets compared with ExecutionDate
                        // below.
                        DateTime date = DateTime.Now.AddMonths(-1 * Convert.ToInt32(ConfigurationManager.AppSettings["RarFileConvertionBeforeMonth"]));
                        // Only an exactly empty ExecutionMonth or ExecutionYear selects the
                        // computed value, and any other value forces that month or year.
                        int month = ConfigurationManager.AppSettings["ExecutionMonth"] == "" ? date.Month : Convert.ToInt32(ConfigurationManager.AppSettings["ExecutionMonth"]);
                        int year = ConfigurationManager.AppSettings["ExecutionYear"] == "" ? date.Year : Convert.ToInt32(ConfigurationManager.AppSettings["ExecutionYear"]);
                        // For month 3 under an English culture and a directory D, this gives
                        // "D/March-<year>.zip", the same name GetFilterDate later parses.
                        string archiveName = dirs + "/" + CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(month) + "-" + year + ".zip";

                        if (File.Exists(archiveName))
                        {
                            month = date.Month;
                            year = date.Year;
                        }

                        int day = date.Day;

                        // The pass acts only on the one day whose number equals ExecutionDate, and
                        // every tick on that day runs it again.
                        if (day == Convert.ToInt32(ConfigurationManager.AppSettings["ExecutionDate"]))
                        {

                            int daycount = DateTime.DaysInMonth(year, month);
                            // The window runs from the first second of the target month to
                            // 23:59:59 on its last day.
                            DateTime startDate = new DateTime(year, month, 1, 00, 00, 00);
                            DateTime endDate = new DateTime(year, month, daycount, 23, 59, 59);

                            // Only this directory is skipped; directories later in SourceURL are
                            // still processed on this tick.
                            if (File.Exists(archiveName))
                            {
                                continue;
                            }

                            DirectoryInfo dii = new DirectoryInfo(dirs);
                            // Only direct subfolders are selected, and by the file system creation
                            // time rather than by name or contents.
                            var dirInfo = dii.GetDirectories().Where(dir => (dir.CreationTime >= startDate) && (dir.CreationTime <= endDate)).ToArray();
                            if (dirInfo.Length == 0)
                            {
                                if (File.Exists(archiveName))
                                {
                                    File.Delete(Convert.ToString(archiveName));
                                }
                            }
                            else
                            {

                                //make new archive
                                using (var archive = ZipFile.Open(archiveName, ZipArchiveMode.Create))
                                {

                                    DirectoryInfo di = new DirectoryInfo(dirs);
                                    var dirRenew = di.GetDirectories().Where(dir => (dir.CreationTime >= startDate) && (dir.CreationTime <= endDate)).ToArray();
                                    if (dirRenew.Length == 0)
                                    {
                                        File.Delete(Convert.ToString(archiveName));

                                    }
                                    else
                                    {

                                        foreach (var dir in dirRenew)
                                        {
                                            // Only files are listed, so empty folders nested
                                            // inside a subfolder get no entry in the archive.
                                            var filesInDirectory = new DirectoryInfo(Convert.ToString(dir.FullName)).GetFiles("*", SearchOption.AllDirectories).ToArray();
                                            // A name ending in "/" is a folder entry, and each
                                            // file goes under it by its path inside the subfolder,
                                            // nested folders included.
                                            ZipArchiveEntry archiveFile = archive.CreateEntry(dir.Name + "/");
                                            foreach (var file in filesInDirectory)
                                            {
                                                // For subfolder "A" holding a file at "A\x\f.txt",
                                                // the entry name is "A/x/f.txt", with separators
                                                // turned into the "/" that zip entry names use.
                                                archive.CreateEntryFromFile(file.FullName, archiveFile.FullName + file.FullName.Substring(dir.FullName.Length + 1).Replace(Path.DirectorySeparatorChar, '/'));
                                            }
                                        }
                                        // The archive is written out before any subfolder is
                                        // deleted, so a failed write leaves the folders in place.
                                        archive.Dispose();
                                        foreach (var dir in dirRenew)
                                        {
                                            // The delete is recursive, so each archived subfolder
                                            // is removed with everything inside it.
                                            Directory.Delete(Convert.ToString(dir.FullName), true);
                                        }

                                        WriteLog("File Conversion completed on " + dirs + " - " + CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(month) + "-" + year);
                                        // One mail is sent per directory that was archived.
                                        TriggerMail("<div>" + CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(month) + "-" + year + " - File Conversion Completed,</div><div>Path : " + dirs + "</div>",
                                       "CYRIVIO | File Conversion service Service | Info | File Conversion Completed", ConfigurationManager.AppSettings["EmailList"], null);

                                    }
                                }//end using
                            }

                        }
                    }
                    else
                    {
                        WriteLog("Source not found, Source path : " + dirs);
                    }

                }


            }
            catch (Exception ex)
            {
                // An exception ends the pass for the rest of the directory list on this tick.
                WriteLog("File conversion Exception : " + ex.Message);
            }
            finally
            {

                // This runs after success and failure alike, including the direct call from
                // OnStart, so the timer is enabled after every pass.
                timer.Start();
            }
        }

        /// <summary>
        /// CallerLineNumber fills lineNumber at each call site and it is written with an "LN:"
        /// prefix, while caller is filled too but not included in the message.
        /// </summary>
        public static void WriteLog(string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string caller = null)
        {
            log.Info("LN:" + Convert.ToString(lineNumber) + " - " + message);
        }

        /// <summary>
        /// Builds a new SMTP client from the mail settings on every call and sends the body as
        /// HTML.
        /// </summary>
        public void TriggerMail(string bodyContent, string subject, string toAddresses, System.Net.Mail.Attachment attachment)
        {
            try
            {
                System.Net.Mail.SmtpClient smtpClient = new System.Net.Mail.SmtpClient(
                    ConfigurationManager.AppSettings["ExchangeServer"],
                    Convert.ToInt32(ConfigurationManager.AppSettings["PortForEmail"].ToString())
                );
                smtpClient.Credentials = new NetworkCredential(ConfigurationManager.AppSettings["LoginCredentialUserName"].ToString(),
                    ConfigurationManager.AppSettings["LoginCredentialPassword"].ToString());

                System.Net.Mail.MailMessage mailMessage = new System.Net.Mail.MailMessage();
                mailMessage.Body = bodyContent;
                mailMessage.IsBodyHtml = true;
                mailMessage.Subject = subject;
                mailMessage.From = new System.Net.Mail.MailAddress(ConfigurationManager.AppSettings["DefaultFromAddress"].ToString());
                // MailAddressCollection.Add accepts a comma-separated list, so EmailList can name
                // several recipients.
                mailMessage.To.Add(toAddresses);
                if (attachment != null)
                {
                    mailMessage.Attachments.Add(attachment);
                }
                smtpClient.Send(mailMessage);
                // Disposing the message after a successful send also disposes any attachment it
                // carries, so the caller must not reuse it.
                mailMessage.Dispose();
                smtpClient.Dispose();
                mailMessage = null;

            }
            catch (Exception ex)
            {
                // Failures are logged through the service logger and swallowed, so a mail problem
                // never stops the pass that called this.
                log.Error("Error in Notification Service : " + ex.Message);
            }

        }
    }
}
