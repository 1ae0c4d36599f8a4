/*
 * Each test builds a Sandbox, fills its farm folder with Put and runs one or more commands with
 * Run. It then checks the exit code and the text in Output, Log or KernelLog, or the farm's
 * settings files read back with Get. Put paths are relative to the farm folder. A folder holding
 * .web is a web, and dotted names such as .antivirus and .properties are the stub's own data
 * rather than content. FarmWithSubweb gives the shared layout: one web application "app" and one
 * site collection "site" whose root web is titled Root. It also has a subweb "sub" titled Sub web.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;
using Xunit;

namespace SOLVEREN.Tests
{
    /// <summary>
    /// The jobs that read and write the farm's settings and structure, through SHPIO.exe.
    /// </summary>
    public class FarmJobTests
    {
        private static Sandbox FarmWithSubweb()
        {
            Sandbox sb = new Sandbox();
            sb.Put("app/site/.web", "Root\n");
            // docs has no .web, so it is a document folder of the root web, and its four-byte file
            // appears to iter as docs/a.txt with size 4.
            sb.Put("app/site/docs/a.txt", "aaaa");
            // The .web marker makes sub a subweb, so b.txt belongs to it and not to the root web.
            sb.Put("app/site/sub/.web", "Sub web\n");
            sb.Put("app/site/sub/b.txt", "bb");
            return sb;
        }

        [Fact]
        public void UsageShowsDescriptionAndCommands()
        {
            using (Sandbox sb = new Sandbox())
            {
                Assert.Equal(1, sb.Run());
                Assert.Contains("SharePoint antivirus integration tool", sb.Output);
                Assert.Contains("Copyright", sb.Output);
                Assert.Contains("scan [/versions] [/replaceondelete] <targets>", sb.Output);
            }
        }

        [Fact]
        public void UnknownCommandIsLoggedAndReported()
        {
            using (Sandbox sb = new Sandbox())
            {
                Assert.Equal(2, sb.Run("foo"));
                Assert.Contains("Unknown command.", sb.Log);
                Assert.Contains("ONDEMAND_REPORT_ERROR_CODE=6 ONDEMAND_REPORT_ERROR_OBJECT=\"Unknown command.\"", sb.KernelLog);
            }
        }

        [Fact]
        public void WaitForSharePoint()
        {
            using (Sandbox sb = new Sandbox())
            {
                // With a farm present, waitforsp returns 0 at once, while the run without a
                // seconds argument exits 1.
                Assert.Equal(0, sb.Run("waitforsp", "5"));
                Assert.Equal(1, sb.Run("waitforsp"));
                sb.WithFarm = false;
                // Without a farm the command waits out its 2-second limit and exits 5. The 1900 ms
                // lower bound checks that it really waited, and the upper bound leaves room for
                // process start-up.
                Stopwatch watch = Stopwatch.StartNew();
                Assert.Equal(5, sb.Run("waitforsp", "2"));
                Assert.InRange(watch.ElapsedMilliseconds, 1900, 10000);
                Assert.Contains("Wait for SharePoint availability timed out.", sb.Log);
            }
        }

        [Fact]
        public void DisplayStructureListsEveryWeb()
        {
            using (Sandbox sb = FarmWithSubweb())
            {
                // The webs count of 2 covers the root web and sub but not docs, which lacks .web.
                // The root web's title comes from the first line of its .web file.
                Assert.Equal(0, sb.Run("displaystructure"));
                Assert.Contains("Web application count: 1", sb.Output);
                Assert.Contains("Web App: app, Online", sb.Output);
                Assert.Contains("Site: [http://app/site]", sb.Output);
                Assert.Contains("Webs count: 2", sb.Output);
                Assert.Contains("Web: Root, [http://app/site]", sb.Output);
                Assert.Contains("Web: Sub web, [http://app/site/sub]", sb.Output);
                Assert.Contains("Processed sites: 1, webs: 2", sb.Output);
            }
        }

        [Fact]
        public void CommandsWithoutFarmReportAdminObjectsInaccessible()
        {
            using (Sandbox sb = new Sandbox())
            {
                sb.WithFarm = false;
                // Both commands exit 5 without a farm, the same code as a timed-out waitforsp, and
                // each reports error code 9 to the kernel log.
                Assert.Equal(5, sb.Run("displaystructure"));
                Assert.Equal(5, sb.Run("incrementvendorupdate"));
                Assert.Contains("ONDEMAND_REPORT_ERROR_CODE=9", sb.KernelLog);
            }
        }

        [Fact]
        public void ReportStructureSendsCountersAndRecords()
        {
            using (Sandbox sb = FarmWithSubweb())
            {
                Assert.Equal(0, sb.Run("reportstructure"));
                string log = sb.KernelLog;
                Assert.Contains("ShpSvcRequest code=2 PROCESSED_SITES=1 PROCESSED_WEBS=2 UNATHORIZED_SITES=0 UNATHORIZED_WEBS=0", log);
                // Records are indented by level. Level 0 is the web application with an empty url,
                // level 1 is the site collection with an empty name, and level 2 is each web, root
                // first.
                Assert.Contains("structure level=0 name=\"app\" url=\"\"\n" +
                    "  structure level=1 name=\"\" url=\"http://app/site\"\n" +
                    "  structure level=2 name=\"Root\" url=\"http://app/site\"\n" +
                    "  structure level=2 name=\"Sub web\" url=\"http://app/site/sub\"", log);
            }
        }

        [Fact]
        public void ExportSendsSettingsWithSearchCrawlInverted()
        {
            using (Sandbox sb = new Sandbox())
            {
                // Timeout=90.7 is exported as 90, so fractional seconds are cut rather than
                // rounded. SkipSearchCrawl=True becomes m_dwSearchCrawlScanEnabled=0 because the
                // flag is inverted.
                sb.Put(".antivirus", "AllowDownload=True\nCleaningEnabled=False\nDownloadScanEnabled=True\nNumberOfThreads=7\n" +
                    "Timeout=90.7\nUploadScanEnabled=False\nSkipSearchCrawl=True\n");
                Assert.Equal(0, sb.Run("exportavsettings"));
                Assert.Contains("code=0x30005 m_dwAVAllowDownload=1 m_dwAVCleaningEnabled=0 m_dwAVDownloadScanEnabled=1 " +
                    "m_dwAVNumberOfThreads=7 m_dwAVTimeout=90 m_dwAVUploadScanEnabled=0 m_dwSearchCrawlScanEnabled=0", sb.KernelLog);
            }
        }

        private static void SetProfile(Sandbox sb, string values)
        {
            // The profile sits beside the farm folder, under ../registry/<ProfileKey>/values.xml,
            // which the run reads as its registry values.
            sb.Put("../registry/" + Sandbox.ProfileKey + "/values.xml", "<values>" + values + "</values>");
        }

        private static void AssertAntivirus(Sandbox sb, params string[] lines)
        {
            string av = sb.Get(".antivirus");
            // The trailing newline keeps, for example, NumberOfThreads=9 from matching
            // NumberOfThreads=90.
            foreach (string line in lines)
                Assert.Contains(line + "\n", av);
        }

        [Fact]
        public void ApplyCopiesRegistryValues()
        {
            using (Sandbox sb = new Sandbox())
            {
                // SHP_AVSearchCrawlScanEnabled=1 must turn into SkipSearchCrawl=False, the inverse
                // seen in export. Timeout 120 is stored as whole seconds, as SPAntivirusSettings
                // writes TotalSeconds.
                SetProfile(sb, "<value name=\"SHP_AVAllowDownload\" type=\"int\">1</value>" +
                    "<value name=\"SHP_AVCleaningEnabled\" type=\"int\">0</value>" +
                    "<value name=\"SHP_AVDownloadScanEnabled\" type=\"int\">0</value>" +
                    "<value name=\"SHP_AVNumberOfThreads\" type=\"int\">9</value>" +
                    "<value name=\"SHP_AVTimeout\" type=\"int\">120</value>" +
                    "<value name=\"SHP_AVUploadScanEnabled\" type=\"int\">0</value>" +
                    "<value name=\"SHP_AVSearchCrawlScanEnabled\" type=\"int\">1</value>");
                Assert.Equal(0, sb.Run("applyavsettings"));
                AssertAntivirus(sb, "AllowDownload=True", "CleaningEnabled=False", "DownloadScanEnabled=False",
                    "NumberOfThreads=9", "Timeout=120", "UploadScanEnabled=False", "SkipSearchCrawl=False");
            }
        }

        [Fact]
        public void ApplyUsesDefaultsForAbsentOrUnreadableValues()
        {
            using (Sandbox sb = new Sandbox())
            {
                // With no profile written yet, the command fails to open the registry key and
                // exits 3.
                Assert.Equal(3, sb.Run("applyavsettings"));
                Assert.Contains("Registry key open failed.", sb.Log);

                // Values of the wrong type fall back to defaults, as absent ones do. The defaults
                // are 5 threads, 300 seconds, scans and cleaning on, downloads blocked and search
                // crawls skipped.
                SetProfile(sb, "<value name=\"SHP_AVNumberOfThreads\" type=\"string\">many</value>" +
                    "<value name=\"SHP_AVAllowDownload\" type=\"string\">maybe</value>");
                Assert.Equal(0, sb.Run("applyavsettings"));
                AssertAntivirus(sb, "AllowDownload=False", "CleaningEnabled=True", "DownloadScanEnabled=True",
                    "NumberOfThreads=5", "Timeout=300", "UploadScanEnabled=True", "SkipSearchCrawl=True");
            }
        }

        [Fact]
        public void VendorUpdateCountAndVendorId()
        {
            using (Sandbox sb = new Sandbox())
            {
                Assert.Equal(0, sb.Run("incrementvendorupdate"));
                Assert.Contains("VendorUpdateCount=1\n", sb.Get(".antivirus"));

                // With no avvendorid in .properties, incrementvendorid exits 3. A value that is
                // not a number gives the same code, as the end of the test shows.
                Assert.Equal(3, sb.Run("incrementvendorid"));
                Assert.Equal(1, sb.Run("setvendorid"));
                Assert.Equal(0, sb.Run("setvendorid", "7"));
                // Equal rather than Contains, because .properties is rewritten holding only this
                // one entry.
                Assert.Equal("avvendorid=7\n", sb.Get(".properties"));
                Assert.Equal(0, sb.Run("incrementvendorid"));
                Assert.Equal("avvendorid=8\n", sb.Get(".properties"));
                // The count rose from 1 to 4 across the vendor id runs in between, so three of
                // those runs also incremented it.
                Assert.Contains("VendorUpdateCount=4\n", sb.Get(".antivirus"));

                sb.Put(".properties", "avvendorid=x\n");
                Assert.Equal(3, sb.Run("incrementvendorid"));
            }
        }

        [Fact]
        public void IterPrintsWebsAndFiles()
        {
            using (Sandbox sb = FarmWithSubweb())
            {
                // The root web's count of 1 includes docs/a.txt from its document folder, and .web
                // files are not counted because dotted names are not content. File URLs are
                // relative to their web.
                Assert.Equal(0, sb.Run("iter", "http://app/site"));
                Assert.Equal("http://app/site - files: 1\ndocs/a.txt - size: 4\nhttp://app/site/sub - files: 1\nb.txt - size: 2\n", sb.Output);
            }
        }

        [Fact]
        public void WebTreeOpensANewRootAfterAConsumerLeftWithTheFirst()
        {
            using (Sandbox sb = FarmWithSubweb())
            {
                // This test uses the stub in the test process itself, so SHAREPOINT_FARM must name
                // the sandbox farm before WebTreeEnumerator is built.
                Environment.SetEnvironmentVariable("SHAREPOINT_FARM", sb.Farm);
                using (WebTreeEnumerator webs = new WebTreeEnumerator("http://app/site"))
                {
                    SPWeb root = webs.First();
                    // A second First must open a fresh root web rather than hand back the object
                    // an earlier consumer already took.
                    Assert.NotSame(root, webs.First());
                }
            }
        }

        [Fact]
        public void LogIsBackedUpPastItsLimit()
        {
            using (Sandbox sb = new Sandbox())
            {
                string log = Path.Combine(sb.Temp, "SHPIO.log");
                // The 100001-byte log exceeds the limit, so the next run moves it whole to
                // SHPIO.log.bkp and starts a new log. A byte order mark is trimmed before checking
                // that the new log starts with '['.
                File.WriteAllText(log, new string('x', 100001));
                sb.Run("foo");
                Assert.Equal(100001, new FileInfo(log + ".bkp").Length);
                Assert.StartsWith("[", sb.Log.TrimStart('\uFEFF'));
                Assert.DoesNotContain("xxx", sb.Log);
            }
        }
    }
}
