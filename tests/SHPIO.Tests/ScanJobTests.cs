/*
 * Runs SHPIO.exe's crawl and scan commands inside a Sandbox and checks its output, the farm files,
 * the recycle folder, the change log and the kernel log. Most tests build the same two-site farm
 * through TwoSites and then add documents and .versions entries. Webs and Scanned reduce output
 * and kernel log to ordered lists, so the order in which webs are visited and files are scanned
 * can be compared exactly. The /versions and /replaceondelete switches and the pause and stop
 * commands each get their own tests.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SOLVEREN.Tests
{
    /// <summary>
    /// crawl, scan and their targets, through SHPIO.exe and the kernel stand-in.
    /// </summary>
    public class ScanJobTests
    {
        private const string Docs = "app/one/docs/";

        /// <summary>
        /// Site collections http://app/one (subwebs a, b) and http://app/two.
        /// </summary>
        private static Sandbox TwoSites()
        {
            // The crawl test shows a and b listed as subwebs of app/one. docs/clean.txt is 12
            // bytes, a figure the size totals below rely on.
            Sandbox sb = new Sandbox();
            sb.Put(Docs + "clean.txt", "nothing here");
            sb.Put("app/one/a/.web", "A\n");
            sb.Put("app/one/b/.web", "B\n");
            sb.Put("app/two/x.txt", "x");
            return sb;
        }

        private static string[] Webs(string output)
        {
            // Collects each "Web: ..." line's URL in output order; Multiline makes ^ and $ match
            // at every line.
            return Regex.Matches(output, "^Web: (.*)$", RegexOptions.Multiline).Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        private static string[] Scanned(Sandbox sb)
        {
            return Regex.Matches(sb.KernelLog, "FILE_DISPLAYNAME=\"http://app/[^\"]*/([^/\"]*)\" FILE_FLAGS=(\\d) FILE_VERSION=\"([^\"]*)\"")
                .Cast<Match>().Select(m => m.Groups[1].Value + (m.Groups[2].Value == "1" ? " " + m.Groups[3].Value : "")).ToArray();
        }

        [Fact]
        public void CrawlListsWithoutScanning()
        {
            using (Sandbox sb = TwoSites())
            {
                sb.Put(Docs + ".versions/clean.txt/1.0", "old");
                Assert.Equal(0, sb.Run("crawl", "http://app/one"));
                Assert.Equal(new[] { "http://app/one", "http://app/one/a", "http://app/one/b" }, Webs(sb.Output));
                // The old version is listed with its label and size, yet the totals count no old
                // versions. The empty kernel log shows that crawl makes no kernel requests.
                Assert.Contains("Total files: 1\n", sb.Output);
                Assert.Contains("  docs/clean.txt - size: 12\n      Versions: 1 Label: 1.0, size: 3; \n", sb.Output);
                Assert.Contains("Total: files 1, old versions: 0, file size: 12", sb.Output);
                Assert.Equal("", sb.KernelLog);
            }
        }

        [Fact]
        public void ScanCleansAndRecyclesCurrentDocuments()
        {
            using (Sandbox sb = TwoSites())
            {
                sb.Put(Docs + "mixed.txt", "before " + Sandbox.Eicar + " after");
                sb.Put(Docs + "virus.txt", Sandbox.Eicar);
                Assert.Equal(0, sb.Run("scan", "http://app/one"));
                // 161 is 12 for clean.txt, plus 81 for mixed.txt (7 + 68 + 6), plus 68 for
                // virus.txt, all sizes before cleaning.
                Assert.Contains("Total: files 3, old versions: 0, file size: 161", sb.Output);
                Assert.Equal("nothing here", sb.Get(Docs + "clean.txt"));
                // A partly infected document is cleaned in place and checked in, with the original
                // kept in the recycle folder as version 1.0. A wholly infected one is moved to the
                // recycle folder.
                Assert.Equal("before  after", sb.Get(Docs + "mixed.txt"));
                Assert.Contains("CheckIn http://app/one/docs/mixed.txt 1.0: Cleaned version of the original file version (1.0)", sb.Changes);
                Assert.Equal("before " + Sandbox.Eicar + " after", sb.Get(".recycle/" + Docs + ".versions/mixed.txt/1.0"));
                Assert.False(File.Exists(Path.Combine(sb.Farm, Docs + "virus.txt")));
                Assert.Equal(Sandbox.Eicar, sb.Get(".recycle/" + Docs + "virus.txt"));
                // No scratch files are left in the temp folder after the scan.
                Assert.Equal(new[] { "SHPIO.log" }, Directory.GetFiles(sb.Temp).Select(Path.GetFileName));
            }
        }

        [Fact]
        public void ProgressRisesFromCountingToOneHundred()
        {
            using (Sandbox sb = new Sandbox())
            {
                foreach (string name in new[] { "1", "2", "3", "4" })
                    sb.Put("app/site/" + name + ".txt", name);
                Assert.Equal(0, sb.Run("scan", "http://app/site"));
                string[] progress = Regex.Matches(sb.KernelLog, "ONDEMAND_REPORT_PROGRESS=(\\d+)").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
                // Seven reports for four files: two zeros, then 5, then four rises ending at 100.
                Assert.Equal(new[] { "0", "0", "5", "28", "52", "76", "100" }, progress);
                Assert.Contains("ONDEMAND_REPORT_PROGRESS=0 ONDEMAND_REPORT_PROGRESS_TARGET=\"http://app/site\"", sb.KernelLog);
            }
        }

        [Fact]
        public void TargetsAllAndListsReachTheirWebs()
        {
            using (Sandbox sb = TwoSites())
            {
                Assert.Equal(0, sb.Run("crawl", "${ALL}"));
                // ${ALL} visits both site collections with their subwebs, while a | list is
                // visited in the order given.
                Assert.Equal(new[] { "http://app/one", "http://app/one/a", "http://app/one/b", "http://app/two" }, Webs(sb.Output));
                Assert.Equal(0, sb.Run("crawl", "http://app/two|http://app/one/b"));
                Assert.Equal(new[] { "http://app/two", "http://app/one/b" }, Webs(sb.Output));
            }
        }

        [Fact]
        public void CompressedTargetsTakeTheLastBase()
        {
            using (Sandbox sb = TwoSites())
            {
                Assert.Equal(0, sb.Run("crawl", "http://app/one/a|~/b|~/a|http://app/two|~/one/"));
                Assert.Equal(new[] { "http://app/one/a", "http://app/one/b", "http://app/one/a", "http://app/two",
                    "http://app/one", "http://app/one/a", "http://app/one/b" }, Webs(sb.Output));

                // With no full URL before it, ~ has no base, so the target is unknown and the run
                // exits with 1.
                Assert.Equal(1, sb.Run("crawl", "~/one"));
                Assert.Contains("ERROR 'UNKNOWN_TARGET', object: ~/one", sb.Log);
            }
        }

        [Fact]
        public void UnknownTargetsAreReportedAndSkipped()
        {
            using (Sandbox sb = TwoSites())
            {
                // Unknown or malformed targets are each reported with error code 3 and skipped
                // while the rest are scanned, and the run still exits 0. A single unknown target,
                // an unknown switch or a missing target each give exit code 1.
                Assert.Equal(0, sb.Run("scan", "http://app/nosuch|http://app/one/zz|http://app/two|bad url"));
                Assert.Equal(new[] { "x.txt" }, Scanned(sb));
                foreach (string target in new[] { "http://app/nosuch", "http://app/one/zz", "bad url" })
                    Assert.Contains("ONDEMAND_REPORT_ERROR_CODE=3 ONDEMAND_REPORT_ERROR_OBJECT=\"" + target + "\"", sb.KernelLog);

                Assert.Equal(1, sb.Run("scan", "http://app/nosuch"));
                Assert.Equal(1, sb.Run("scan", "/bogus", "http://app/two"));
                Assert.Contains("Invalid command parameters.", sb.Log);
                Assert.Equal(1, sb.Run("crawl"));
            }
        }

        [Fact]
        public void VersionsAreScannedFirstAndInfectedOnesRecycled()
        {
            using (Sandbox sb = TwoSites())
            {
                sb.Put(Docs + ".versions/clean.txt/10.0", Sandbox.Eicar);
                sb.Put(Docs + ".versions/clean.txt/9.1", "x" + Sandbox.Eicar);
                sb.Put(Docs + ".versions/clean.txt/9.0", "fine");
                Assert.Equal(0, sb.Run("scan", "/versions", "http://app/one|http://app/two"));
                // With /versions, old versions come before the current file in numeric order (9.0,
                // 9.1, 10.0), not text order, which would put 10.0 first. The totals count
                // clean.txt (12) and x.txt (1) as 2 files of 13 bytes, plus 3 old versions.
                // Infected versions go to the recycle folder, and the clean one stays.
                Assert.Equal(new[] { "clean.txt 9.0", "clean.txt 9.1", "clean.txt 10.0", "clean.txt", "x.txt" }, Scanned(sb));
                Assert.Contains("Total: files 2, old versions: 3, file size: 13", sb.Output);
                Assert.Equal("fine", sb.Get(Docs + ".versions/clean.txt/9.0"));
                Assert.Equal("x" + Sandbox.Eicar, sb.Get(".recycle/" + Docs + ".versions/clean.txt/9.1"));
                Assert.Equal(Sandbox.Eicar, sb.Get(".recycle/" + Docs + ".versions/clean.txt/10.0"));
                Assert.Equal("nothing here", sb.Get(Docs + "clean.txt"));
            }
        }

        [Fact]
        public void ReplaceOnDeleteRestoresNewestCleanVersion()
        {
            using (Sandbox sb = TwoSites())
            {
                PutVirusWithVersions(sb);
                Assert.Equal(0, sb.Run("scan", "/replaceondelete", "http://app/one"));
                // Without /versions, the infected current file is scanned first, then versions
                // newest first until a clean one appears. 2.0 is infected and 1.1 is clean, so 1.0
                // is never scanned. 1.1's content is checked in as 3.0, the infected current goes
                // to the recycle folder as version 3.0, and 2.0 stays in place.
                Assert.Equal(new[] { "clean.txt", "virus.txt", "virus.txt 2.0", "virus.txt 1.1" }, Scanned(sb));
                Assert.Equal("newest clean", sb.Get(Docs + "virus.txt"));
                Assert.Contains("CheckIn http://app/one/docs/virus.txt 3.0: Older version (1.1) restored by SOLVEREN Security. Original version (3.0) removed", sb.Changes);
                Assert.Equal(Sandbox.Eicar, sb.Get(".recycle/" + Docs + ".versions/virus.txt/3.0"));
                Assert.Equal(Sandbox.Eicar, sb.Get(Docs + ".versions/virus.txt/2.0"));
            }
        }

        /// <summary>
        /// A document that is only the EICAR string, with clean old versions 1.0 and 1.1 and an
        /// infected 2.0.
        /// </summary>
        private static void PutVirusWithVersions(Sandbox sb)
        {
                sb.Put(Docs + "virus.txt", Sandbox.Eicar);
                sb.Put(Docs + ".versions/virus.txt/1.0", "older");
                sb.Put(Docs + ".versions/virus.txt/1.1", "newest clean");
                sb.Put(Docs + ".versions/virus.txt/2.0", Sandbox.Eicar);
        }

        [Fact]
        public void VersionsPassChoosesTheVersionToRestore()
        {
            using (Sandbox sb = TwoSites())
            {
                PutVirusWithVersions(sb);
                Assert.Equal(0, sb.Run("scan", "/versions", "/replaceondelete", "http://app/one"));
                // With /versions, each file is scanned once: versions oldest first, then the
                // current file. The restore picks 1.1 from those results without scanning the
                // versions again.
                Assert.Equal(new[] { "clean.txt", "virus.txt 1.0", "virus.txt 1.1", "virus.txt 2.0", "virus.txt" }, Scanned(sb));
                Assert.Equal("newest clean", sb.Get(Docs + "virus.txt"));
                Assert.Contains("Older version (1.1) restored by SOLVEREN Security. Original version (3.0) removed", sb.Changes);
            }
        }

        [Fact]
        public void ReplaceOnDeleteRecyclesWithoutCleanVersion()
        {
            using (Sandbox sb = TwoSites())
            {
                sb.Put(Docs + "virus.txt", Sandbox.Eicar);
                sb.Put(Docs + ".versions/virus.txt/1.0", Sandbox.Eicar + "!");
                // With no clean version to restore, the current file and its only version both go
                // to the recycle folder, and nothing is checked in.
                Assert.Equal(0, sb.Run("scan", "/replaceondelete", "http://app/one"));
                Assert.Equal(Sandbox.Eicar, sb.Get(".recycle/" + Docs + "virus.txt"));
                Assert.Equal(Sandbox.Eicar + "!", sb.Get(".recycle/" + Docs + ".versions/virus.txt/1.0"));
                Assert.DoesNotContain("CheckIn", sb.Changes);
            }
        }

        [Fact]
        public void LockedDocumentIsReportedAndLeft()
        {
            using (Sandbox sb = TwoSites())
            {
                sb.Put(Docs + "a.txt", "a " + Sandbox.Eicar);
                // The checkout entry leaves the infected a.txt and the draft untouched. The kernel
                // gets error 10 and then a type-2 report with error 5 for the same URL, and the
                // scan goes on to clean.txt.
                sb.Put(Docs + ".versions/a.txt/checkout", "someone's draft");
                Assert.Equal(0, sb.Run("scan", "http://app/one"));
                Assert.Equal("a " + Sandbox.Eicar, sb.Get(Docs + "a.txt"));
                Assert.Equal("someone's draft", sb.Get(Docs + ".versions/a.txt/checkout"));
                Assert.Contains("ONDEMAND_REPORT_ERROR_CODE=10 ONDEMAND_REPORT_ERROR_OBJECT=\"http://app/one/docs/a.txt\"\n" +
                    "Request plugin=0x01004000 code=0x30007 ONDEMAND_REPORT_TYPE=2 ONDEMAND_REPORT_ERROR_CODE=5 ONDEMAND_REPORT_ERROR_OBJECT=\"http://app/one/docs/a.txt\"", sb.KernelLog);
                Assert.Equal(new[] { "a.txt", "clean.txt" }, Scanned(sb));
            }
        }

        [Fact]
        public void PauseWaitsUntilResume()
        {
            using (Sandbox sb = TwoSites())
            {
                sb.Put(Docs + "b.txt", "b");
                File.WriteAllText(sb.CommandFile, "pause");
                using (Process p = sb.Start("scan", "http://app/one"))
                {
                    // The pattern waits for two type-3 reports, each answered with
                    // ONDEMAND_COMMAND=1. By then only b.txt, first by name, has been scanned.
                    sb.WaitForKernelLog("(ONDEMAND_REPORT_TYPE=3\n  reply: ONDEMAND_COMMAND=1\n.*){2}");
                    Assert.Equal(new[] { "b.txt" }, Scanned(sb));
                    // After resume, the run carries on to clean.txt and reports progress 100.
                    File.WriteAllText(sb.CommandFile, "resume");
                    Assert.True(p.WaitForExit(30000));
                    Assert.Equal(0, p.ExitCode);
                }
                Assert.Equal(new[] { "b.txt", "clean.txt" }, Scanned(sb));
                Assert.Contains("ONDEMAND_REPORT_PROGRESS=100", sb.KernelLog);
            }
        }

        [Fact]
        public void StopEndsTheScanEarly()
        {
            using (Sandbox sb = TwoSites())
            {
                sb.Put(Docs + "b.txt", "b");
                // Stop ends the scan after b.txt. The exit code is still 0, but no totals are
                // printed.
                File.WriteAllText(sb.CommandFile, "stop");
                Assert.Equal(0, sb.Run("scan", "http://app/one"));
                Assert.Equal(new[] { "b.txt" }, Scanned(sb));
                Assert.DoesNotContain("Total:", sb.Output);
            }
        }
    }
}
