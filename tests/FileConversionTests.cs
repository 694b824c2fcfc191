/*
 * Exercises the monthly archiving service File_Convert_Rar against a temporary folder. Each test
 * sets the service up through appSettings, calls its non-public timer handlers by reflection, and
 * then checks the zip files, the remaining folders, the log text and the captured mails. The
 * constructor clears the shared log and mail capture. It also sets both execution dates to today
 * with zero months back, so one call works on the current month. Dispose deletes the folder
 * afterwards. Archive names are the current culture's month name, a hyphen, the four-digit year
 * and ".zip".
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using FMS_File_Convertor_Rar;
using Xunit;

namespace Tests
{
    public class FileConversionTests : IDisposable
    {
        /// <summary>
        /// A fresh folder for each test, because xUnit constructs the class once per test; Dispose
        /// deletes it recursively.
        /// </summary>
        readonly string source = Helpers.TempFolder();
        readonly File_Convert_Rar service;
        /// <summary>
        /// The expected name of this month's archive, GetMonthName(month) + "-" + year + ".zip",
        /// fixed when the test instance is created.
        /// </summary>
        readonly string archiveName = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(DateTime.Now.Month) + "-" + DateTime.Now.Year + ".zip";

        public FileConversionTests()
        {
            Helpers.Reset();
            // Zero months back, with today's day as the execution date, makes the run produce the
            // current month's archiveName, as the tests assert.
            Helpers.Setting("RarFileConvertionBeforeMonth", "0");
            Helpers.Setting("ExecutionDate", DateTime.Now.Day.ToString());
            Helpers.Setting("RarFileDeleteBeforeMonth", "0");
            Helpers.Setting("RarDeleteExecutionDate", DateTime.Now.Day.ToString());
            Helpers.Setting("SourceURL", source);
            service = new File_Convert_Rar();
        }

        public void Dispose()
        {
            service.Dispose();
            Directory.Delete(source, true);
        }

        /// <summary>
        /// Creates source/name with one text file named after the last path segment, so "B/C" gives
        /// B/C/C.txt.
        /// </summary>
        void MakeFolder(string name)
        {
            Directory.CreateDirectory(Path.Combine(source, name));
            File.WriteAllText(Path.Combine(source, name, Path.GetFileName(name) + ".txt"), "report " + name);
        }

        [Fact]
        public void FoldersOfTheMonthArePackedAndDeleted()
        {
            MakeFolder("A");
            MakeFolder("B");
            // The nested C folder lets the assertion show that subfolders are packed recursively.
            MakeFolder(Path.Combine("B", "C"));

            Helpers.Call(service, "OnElapsedTime", null, null);

            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(source, archiveName)))
            {
                // Ordinal sorting makes the check independent of write order; "A/" and "B/" are
                // directory entries, while B/C appears only through its file.
                Assert.Equal(new[] { "A/", "A/A.txt", "B/", "B/B.txt", "B/C/C.txt" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
            }
            // Every packed folder is removed, while the zip itself stays in source.
            Assert.Empty(Directory.GetDirectories(source));
            Assert.Single(SmtpSink.Mails, m => m.Contains("File Conversion Completed") && m.Contains(source));
        }

        [Fact]
        public void ExistingArchiveIsLeftAloneAndMissingSourceIsLogged()
        {
            string missing = Path.Combine(source, "missing");
            string next = Path.Combine(source, "next");
            MakeFolder(Path.Combine("next", "D"));
            // Three comma-separated sources: a path that does not exist, one that already holds
            // this month's archive, and one with a folder to pack; the run has to go on past the
            // first two.
            Helpers.Setting("SourceURL", missing + "," + source + "," + next);
            // Known content, so the first assertion can show the existing archive was not
            // overwritten.
            File.WriteAllText(Path.Combine(source, archiveName), "kept");
            MakeFolder("A");

            Helpers.Call(service, "OnElapsedTime", null, null);

            Assert.Equal("kept", File.ReadAllText(Path.Combine(source, archiveName)));
            // A survives because its source already had this month's archive and was not packed.
            Assert.True(Directory.Exists(Path.Combine(source, "A")));
            Assert.Contains("Source not found, Source path : " + missing, Helpers.Log);
            Assert.True(File.Exists(Path.Combine(next, archiveName)));
            Assert.Single(SmtpSink.Mails, m => m.Contains("File Conversion Completed") && m.Contains(next));
        }

        [Fact]
        public void ArchivesOfTheTargetMonthAreDeleted()
        {
            // January of two years back, which a deletion targeting the current month must keep.
            string old = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(1) + "-" + (DateTime.Now.Year - 2) + ".zip";
            File.WriteAllText(Path.Combine(source, archiveName), "");
            File.WriteAllText(Path.Combine(source, old), "");

            // With zero months back and today's day, only the current month's archive is deleted.
            Helpers.Call(service, "RarFileDeletion", null, null);

            Assert.False(File.Exists(Path.Combine(source, archiveName)));
            Assert.True(File.Exists(Path.Combine(source, old)));
            Assert.Single(SmtpSink.Mails, m => m.Contains("Zip File Delete Completed") && m.Contains(archiveName));

            // Last month's archive, packed this month, when the deletion goes one month back.
            string last = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(DateTime.Now.AddMonths(-1).Month) + "-" + DateTime.Now.AddMonths(-1).Year + ".zip";
            File.WriteAllText(Path.Combine(source, last), "");
            Helpers.Setting("RarFileDeleteBeforeMonth", "1");
            Helpers.Setting("RarDeleteExecutionDate", DateTime.Now.AddMonths(-1).Day.ToString());
            Helpers.Call(service, "RarFileDeletion", null, null);
            Assert.False(File.Exists(Path.Combine(source, last)));

            // A zip name outside the month-year pattern; the run is expected to log an exception
            // for it instead of throwing out of the call.
            File.WriteAllText(Path.Combine(source, "odd.zip"), "");
            Helpers.Call(service, "RarFileDeletion", null, null);
            Assert.Contains("Zip File deletion Exception : ", Helpers.Log);
        }
    }
}
