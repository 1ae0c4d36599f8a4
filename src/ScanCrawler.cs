/*
 * Walks SharePoint site trees, counts their files, and then scans them. Each file, and optionally
 * each older version, is copied to a scrambled temp file and sent to the native scanner through
 * Interop.Request; the returned verdict is applied by recycling, cleaning or restoring content.
 * ScanTargetWebs drives everything: a counting pass sets filesToScanCount, then the scan pass runs
 * ProcessFile, ScanFile and ScanFileVersion, which chains StoreToTemp, SendForScan and
 * HandleScanResult. Progress goes out through CommUtil, 0 to 5 percent while counting and 5 to 100
 * while scanning. The constructor must get a zero from Interop.Init, and Dispose shuts that
 * subsystem down again.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.Win32;

namespace SOLVEREN
{
    class ScanCrawler : IDisposable
    {
        /// <summary>
        /// Outcome of one scan as ScanFile sees it. Only NONE makes a version the candidate stored
        /// in latestCleanVersion.
        /// </summary>
        enum ResultAction
        {
            NONE,
            DELETED,
            CLEANED,
            ERROR
        }

        /// <summary>
        /// Win32 call that creates a uniquely named empty file in lpPathName, since uUnique is 0.
        /// It returns 0 on failure and leaves the error for Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint GetTempFileName(
          string lpPathName,
          string lpPrefixString,
          uint uUnique,
          [Out] StringBuilder lpTempFileName
        );

        /// <summary>
        /// ScanTargetWebs overwrites Verbose, PrintFiles and PrintDirs on every call from its
        /// crawlOnly argument, so values set beforehand don't survive into a run.
        /// </summary>
        private bool _verbose;
        private bool _printFiles;
        private bool _printDirs;
        /// <summary>
        /// ScanOldVersions makes ScanFile scan every stored version before the current one. With
        /// ReplaceOnDelete, a DELETE verdict on the current version tries to restore an uninfected
        /// older version instead of recycling the file.
        /// </summary>
        private bool _scanOldVersions;
        private bool _replaceOnDelete;

        public bool Verbose
        {
            get
            {
                return _verbose;
            }
            set
            {
                _verbose = value;
            }
        }

        public bool PrintFiles
        {
            get
            {
                return _printFiles;
            }
            set
            {
                _printFiles = value;
            }
        }

        public bool PrintDirs
        {
            get
            {
                return _printDirs;
            }
            set
            {
                _printDirs = value;
            }
        }

        public bool ScanOldVersions
        {
            get
            {
                return _scanOldVersions;
            }
            set
            {
                _scanOldVersions = value;
            }
        }

        public bool ReplaceOnDelete
        {
            get
            {
                return _replaceOnDelete;
            }
            set
            {
                _replaceOnDelete = value;
            }
        }

        /// <summary>
        /// Static field initializers run before this body, so the built-in English templates are
        /// what gets passed as the second argument of each GetResourceString call.
        /// </summary>
        static ScanCrawler()
        {
            commentOnReplaceTemplate = Resources.
                GetResourceString(Resources.IDS_SHPIO_ON_REPLACE_TEMPLATE, commentOnReplaceTemplate);
            commentOnCleanTemplate = Resources.
                GetResourceString(Resources.IDS_SHPIO_ON_CLEAN_TEMPLATE, commentOnCleanTemplate);
        }

        /// <summary>
        /// Construction fails with CommException unless Interop.Init returns 0, so a constructed
        /// instance has an initialized communication subsystem until Dispose.
        /// </summary>
        public ScanCrawler()
        {
            uint retCode = Interop.Init();
            if (retCode != 0)
            {
                throw new CommException("Failed to initialize communication subsystem.");
            }

            ProccessedVersionCount = ProccessedFileCount = ProcessedFolderCount = 0;
            ProcessedBytes = 0;
        }

        /// <summary>
        /// Runs Dispose if the caller never did. Dispose calls SuppressFinalize, which keeps
        /// Interop.Shutdown from running a second time here after an explicit Dispose.
        /// </summary>
        ~ScanCrawler()
        {
            this.Dispose();
        }

        public void Dispose()
        {
            Interop.Shutdown();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Makes two passes over the targets. The first counts files per web, so progress can be
        /// expressed as a fraction, and keeps only the targets that opened; the second scans those.
        /// With crawlOnly true nothing is sent to the scanner, console output is switched on and no
        /// progress is reported.
        /// </summary>
        public void ScanTargetWebs(string[] targets, bool crawlOnly)
        {
            ProccessedVersionCount = ProccessedFileCount = ProcessedFolderCount = 0;
            ProcessedBytes = 0;
            filesToScanCount = 0;
            // -1 lets the ReportScanProgress(0) below get through, because only values above the
            // last one reported are sent.
            lastReportedProgress = -1;

            tempTime.Reset();
            scanTime.Reset();

            if (crawlOnly)
            {
                PrintFiles = true;
                PrintDirs = true;
                Verbose = true;
                scan = false;
            }
            else
            {
                PrintFiles = false;
                PrintDirs = false;
                Verbose = false;
                scan = true;
            }

            ReportScanProgress(0);
            // Start of the counting phase. ReportEstimationProgress turns the time elapsed since
            // this moment into 0 to 5 percent.
            estimationStartTime = DateTime.Now;

            if (Verbose)
                Console.Out.WriteLine("Counting objects...");

            int filesToProcess = 0;
            List<string> realTargets = new List<string>(targets.Length);

            foreach (var targetWebs in targets)
            {
                try
                {
                    // A target that can't be opened fails inside this block and lands in one of
                    // the catch clauses, which leaves it out of realTargets.
                    using (WebTreeEnumerator webs = new WebTreeEnumerator(targetWebs))
                    {
                        foreach (SPWeb web in webs)
                        {
                            // Each SPWeb handed out by the enumerator is disposed after use.
                            using (web)
                            {
                                ReportEstimationProgress(web.Url);
                                int fileCount = WebUtil.FileCount(web);
                                filesToProcess += fileCount;
                            }
                        }

                        // Reached only when the whole tree of this target was counted without an
                        // exception.
                        realTargets.Add(targetWebs);
                    }
                }

                catch (UriFormatException uEx)
                {
                    Logger.LogError(REPORT_ERROR_CODE.UNKNOWN_TARGET, targetWebs, uEx);
                }

                catch (FileNotFoundException fnfEx)
                {
                    Logger.LogError(REPORT_ERROR_CODE.UNKNOWN_TARGET, targetWebs, fnfEx);
                }

                catch (UnauthorizedAccessException uaEx)
                {
                    Logger.LogError(REPORT_ERROR_CODE.NOT_AUTHORIZED,
                        targetWebs, uaEx);

                }

                catch (Exception wEx)
                {
                    // no idea how to workaround this in any other way...
                    if (wEx.Message.Contains("Failed to open"))
                    {
                        // Failures whose message contains "Failed to open" are logged as an
                        // unknown target. Any other unexpected exception is rethrown and ends the
                        // whole call.
                        Logger.LogError(REPORT_ERROR_CODE.UNKNOWN_TARGET, targetWebs, wEx);
                    }
                    else
                        throw wEx;
                }
            }

            // An empty target list, or one where every target failed, ends here before any
            // scanning starts.
            if (realTargets.Count == 0)
                throw new InvalidTargetException("");

            if (Verbose)
                Console.Out.WriteLine("Total files: " + filesToProcess);

            // Fixed for the scan pass, and ProcessFile divides by it. Files added after counting
            // can push the computed percent past 100, which ReportScanProgress clamps.
            filesToScanCount = filesToProcess;
            ReportScanProgress(ESTIMATION_PROGRESS_MAX_PERCENT);

            foreach (var targetWebs in realTargets)
            {
                try
                {
                    using (WebTreeEnumerator webs = new WebTreeEnumerator(targetWebs))
                    {
                        foreach (SPWeb web in webs)
                        {
                            using (web)
                            {
                                try
                                {
                                    if (Verbose)
                                    {
                                        Console.Out.WriteLine("Web: " + web.Url);
                                    }

                                    // Files are enumerated afresh in this pass; the count from the
                                    // first pass is only used for progress.
                                    FilesEnumerator files = new FilesEnumerator(web);

                                    foreach (SPFile file in files)
                                    {
                                        if (Verbose)
                                        {
                                            Console.Out.WriteLine("  " + file.Url + " - size: " + file.Length);
                                        }

                                        try
                                        {
                                            ProcessFile(file, web);
                                        }

                                        catch (FileScanException fex)
                                        {
                                            // A FileScanException wrapping a CommException means
                                            // the exchange with the scanner failed, so it is
                                            // rethrown out of the file loop. Any other file
                                            // failure is logged, and the loop moves on to the next
                                            // file.
                                            if (((fex.InnerException != null)) &&
                                                (fex.InnerException is CommException))
                                            {
                                                throw fex;
                                            }
                                            else
                                            {
                                                Logger.LogError(fex.ReportErrorCode,
                                                fex.FileName, fex);
                                            }

                                        }

                                       
                                    }
                                }

                                catch (UnauthorizedAccessException ex)
                                {
                                    // Access denied on a web is logged under the web's URL, and
                                    // the enumeration continues with the next web.
                                    Logger.LogError(REPORT_ERROR_CODE.NOT_AUTHORIZED,
                                        web.Url, ex);
                                }
                            }
                        }
                    }
                }

                catch (FileNotFoundException fnfEx)
                {
                    Logger.LogError(REPORT_ERROR_CODE.UNKNOWN_TARGET, targetWebs, fnfEx);
                }

                catch (UnauthorizedAccessException uaEx)
                {
                    Logger.LogError(REPORT_ERROR_CODE.NOT_AUTHORIZED,
                        targetWebs, uaEx);

                }
            }
        }

        /// <summary>
        /// Blocks while the scan is paused, reporting the paused state on each pass and sleeping
        /// one second between polls. Only RESUME or STOP end the loop, and STOP leaves by throwing
        /// ScanStopRequestedException.
        /// </summary>
        private void WaitForContinue()
        {
            for (; ; )
            {
                ONDEMAND_COMMAND_CODE command = CommUtil.ReportScanPaused();
                switch (command)
                {
                    case ONDEMAND_COMMAND_CODE.RESUME:
                        return;

                    case ONDEMAND_COMMAND_CODE.STOP:
                        throw new ScanStopRequestedException();

                    default:
                        Thread.Sleep(1000);
                        break;
                }
            }
        }

        /// <summary>
        /// Gives coarse, time-based progress for the counting phase, because the total isn't known
        /// yet. Elapsed seconds map to steps: under 3 gives 0, under 10 gives 1, under 20 gives 2,
        /// under 40 gives 3, under 60 gives 4, and anything longer gives 5, so 25 seconds reports
        /// 3. It calls CommUtil directly, so it neither checks nor updates lastReportedProgress.
        /// </summary>
        private void ReportEstimationProgress(string target)
        {
            // time estimation can't be reported during crawl only
            if (!scan)
                return;

            TimeSpan span = DateTime.Now - estimationStartTime;
            int estimationTimeSec = (int)span.TotalSeconds;

            uint progressPercent;

            if (3 > estimationTimeSec)
                progressPercent = 0;

            else if (10 > estimationTimeSec)
                progressPercent = 1;

            else if (20 > estimationTimeSec)
                progressPercent = 2;

            else if (40 > estimationTimeSec)
                progressPercent = 3;

            else if (60 > estimationTimeSec)
                progressPercent = 4;

            else
                progressPercent = 5;

            CommUtil.ReportScanProgress(progressPercent, target);
        }

        /// <summary>
        /// Sends only increases, so repeated or smaller values are dropped, and clamps the value to
        /// 100 before sending. Does nothing during crawl-only runs.
        /// </summary>
        private void ReportScanProgress(int percent)
        {
            if (scan && (lastReportedProgress < percent))
            {
                CommUtil.ReportScanProgress((uint)((percent > 100) ? 100 : percent), null);
                lastReportedProgress = percent;
            }
        }

        /// <summary>
        /// Prints the version list when PrintFiles is on, scans the file when scanning is on, and
        /// counts the file in the finally block either way.
        /// </summary>
        private void ProcessFile(SPFile file, SPWeb web)
        {
            if (PrintFiles && (file.Versions.Count > 0))
            {
                Console.Out.Write("      Versions: {0} ", file.Versions.Count);

                foreach(SPFileVersion version in file.Versions)
                    Console.Out.Write("Label: {0}, size: {1}; ", version.VersionLabel, version.Size);
                    
                Console.Out.WriteLine();
            }

            // Taken before scanning, because the scan may recycle or replace the file.
            long fileSize = file.Length;

            try
            {
                if (scan)
                {
                    ScanFile(file, web);
                }
            }

            finally
            {
                // Runs in finally, so a failed scan still advances the counters and the progress.
                ProccessedFileCount++;
                ProcessedBytes += fileSize;

                // Maps the processed count onto 5 to 100. With 200 files counted, 50 processed
                // gives 50*95/200 = 23 (integer division), plus 5 = 28. The 100L makes the product
                // 64-bit, so large counts don't overflow.
                ReportScanProgress((int)(ProccessedFileCount * (100L - ESTIMATION_PROGRESS_MAX_PERCENT) / filesToScanCount) + ESTIMATION_PROGRESS_MAX_PERCENT);
            }
        }

        /// <summary>
        /// Best-effort removal: null is ignored and any exception is swallowed, so cleanup in
        /// finally blocks never replaces the error already in flight.
        /// </summary>
        private void DeleteTemp(string tmpFile)
        {
            try
            {
                if (tmpFile != null)
                    File.Delete(tmpFile);
            }

            catch (Exception) { }
        }

        /// <summary>
        /// Scans the older versions first when enabled, so their verdicts are known before the
        /// current version is handled, then scans the current version with version null. A
        /// CommException from below is wrapped in a FileScanException with OBJECT_SCAN_FAILED,
        /// which ScanTargetWebs recognizes by its inner exception.
        /// </summary>
        private void ScanFile(SPFile file, SPWeb web)
        {
            try
            {
                int latestCleanVersion = 0;

                if (ScanOldVersions && (file.Versions.Count > 0))
                {
                    SPFileVersionCollection versions = file.Versions;
                    int[] versionIds = new int[versions.Count];

                    for (int i = 0; i < versionIds.Length; i++)
                    {
                        versionIds[i] = versions[i].ID;
                    }

                    // Sorted in ascending ID order, so after the loop latestCleanVersion holds the
                    // highest ID that came back NONE. For IDs 512, 1024 and 1536 with only 1536
                    // infected, it ends as 1024.
                    Array.Sort(versionIds);

                    for (int i = 0; i < versionIds.Length; i++)
                    {
                        try
                        {
                            SPFileVersion version = versions.GetVersionFromID(versionIds[i]);

                            if (version != null)
                            {
                                ResultAction action = ScanFileVersion(file, web, version, latestCleanVersion);
                                ProccessedVersionCount++;

                                // Versions with any other outcome, ERROR included, never become
                                // the restore candidate.
                                if (ResultAction.NONE == action)
                                    latestCleanVersion = version.ID;
                            }
                        }

                        catch (FileScanException fex)
                        {
                            // A version that can't be exported is logged and skipped. Any other
                            // FileScanException, such as NOT_AUTHORIZED, stops processing of this
                            // file.
                            if (REPORT_ERROR_CODE.EXPORT_TO_TEMP_FAILED == fex.ReportErrorCode)
                            {
                                Logger.LogError(fex.ReportErrorCode, fex.FileName, fex);
                            }
                            else
                                throw fex;
                        }
                        
                    }
                }

                // The current version is scanned last, and latestCleanVersion is handed on for the
                // DELETE-with-replace path in HandleScanResult.
                ScanFileVersion(file, web, null, latestCleanVersion);
            }

            catch (FileScanException fex)
            {
                throw fex;
            }

            catch (CommException cex)
            {
                throw new FileScanException(
                    REPORT_ERROR_CODE.OBJECT_SCAN_FAILED, 
                    GetCompleteFileName(web, file, null), 
                    cex
                    );
            }
        }

        /// <summary>
        /// Runs one full round for a single version: export to a scrambled temp file, send it for
        /// scanning, then act on the reply. The temp file is removed in every case; if StoreToTemp
        /// throws, tmpFile stays null, and StoreToTemp has already removed its own file.
        /// </summary>
        private ResultAction ScanFileVersion(SPFile file, SPWeb web, SPFileVersion version, int latestCleanVersion)
        {
            string tmpFile = null;

            try
            {
                tmpFile = StoreToTemp(file, version, true, web);
                RawPacket outRawPacket = SendForScan(file, version, tmpFile, web);
                ResultAction action = HandleScanResult(outRawPacket, file, version, tmpFile, web, latestCleanVersion);

                return action;
            }

            finally
            {
                DeleteTemp(tmpFile);
            }
        }

        /// <summary>
        /// Reads RESULT_ACTION from the reply and applies it. LEAVE changes nothing. For an older
        /// version, CLEAN and DELETE both recycle that version. For the current version, CLEAN
        /// uploads cleaned content, and DELETE restores an uninfected version or recycles the file.
        /// Failures of these actions are logged and returned as ERROR instead of thrown. A reply
        /// without RESULT_ACTION throws, and any command in the reply is handled only after the
        /// action.
        /// </summary>
        private ResultAction HandleScanResult(RawPacket outRawPacket, SPFile file, SPFileVersion version, 
            string tmpFile, SPWeb web, int latestCleanVersion)
        {
            ResultAction result = ResultAction.NONE;

            object vActionWrapper = outRawPacket.GetAttribute(SBC.RESULT_ACTION);

            if (vActionWrapper != null)
            {
                SHAREPOINT_SCAN_ACTION action = (SHAREPOINT_SCAN_ACTION)Convert.ToInt32(vActionWrapper);

                // do nothing if we have nothing to do
                if (action != SHAREPOINT_SCAN_ACTION.LEAVE)
                {
                    string fileName = GetCompleteFileName(web, file, version);

                    if (Verbose)
                    {
                        Console.Out.WriteLine("VIRUS: '{0}' in file '{2}'\n\tMsg: '{1}'",
                            outRawPacket.GetAttributeWideString(SBC.RESULT_VIRUSNAME),
                            outRawPacket.GetAttributeWideString(SBC.RESULT_VIRUSLOG),
                            fileName);
                    }

                    if (version != null)
                    {
                        switch (action)
                        {
                            case SHAREPOINT_SCAN_ACTION.CLEAN:
                            case SHAREPOINT_SCAN_ACTION.DELETE:
                                try
                                {
                                    // No cleaned content is written for an older version; both
                                    // CLEAN and DELETE are handled by recycling it.
                                    version.Recycle();
                                    result = ResultAction.DELETED;
                                }

                                catch (Exception ex)
                                {
                                    Logger.LogError(REPORT_ERROR_CODE.DELETE_FAILED,
                                        fileName, ex);

                                    result = ResultAction.ERROR;
                                }
                                break;
                        }
                    }
                    else
                    {
                        switch (action)
                        {
                            case SHAREPOINT_SCAN_ACTION.CLEAN:
                                try
                                {
                                    // Label of the infected current version, read before CheckOut
                                    // and CheckIn create a new version. It fills the check-in
                                    // comment and names the version to remove afterward.
                                    string fileVersionLabel = GetFileVersionLabel(file);

                                    try
                                    {
                                        file.CheckOut();
                                    }

                                    catch (Exception ex)
                                    {
                                        // Logged as OBJECT_LOCKED and rethrown, so the outer
                                        // handler also logs CLEAN_FAILED for the same file.
                                        Logger.LogError(REPORT_ERROR_CODE.OBJECT_LOCKED, fileName, ex);
                                        throw;
                                    }

                                    try
                                    {
                                        // The cleaned content is taken from the temp file that was
                                        // named in the scan request, and it is unscrambled before
                                        // upload.
                                        using (FileStream fistr = new FileStream(tmpFile, FileMode.Open))
                                        {
                                            byte[] contents = new byte[fistr.Length];
                                            // A single Read must fill the whole buffer; a short
                                            // read is treated as a failure, so a truncated file is
                                            // never uploaded.
                                            if (contents.Length != fistr.Read(contents, 0, contents.Length))
                                                throw new IOException("Read of cleaned file returned less bytes than expected.");

                                            UnscrambleBuffer(contents);
                                            file.SaveBinary(contents);
                                            
                                        }

                                        string commentOnClean = string.Format(commentOnCleanTemplate, fileVersionLabel);

                                        file.CheckIn(commentOnClean);
                                        result = ResultAction.CLEANED;
                                    }

                                    catch (Exception)
                                    {
                                        // Any failure after CheckOut undoes the checkout, so the
                                        // file isn't left checked out, and then rethrows to the
                                        // CLEAN_FAILED handler.
                                        file.UndoCheckOut();
                                        throw;
                                    }

                                    // Runs only after a successful check-in, when the infected
                                    // content has become a previous version identified by the
                                    // saved label. A failure here is logged and leaves the CLEANED
                                    // result unchanged.
                                    DeleteInfectedVersion(file, fileVersionLabel, fileName);
                                }

                                catch (Exception ex)
                                {
                                    Logger.LogError(REPORT_ERROR_CODE.CLEAN_FAILED,
                                        fileName, ex);
                                    result = ResultAction.ERROR;
                                }
                                break;

                            case SHAREPOINT_SCAN_ACTION.DELETE:
                                try
                                {

                                    SPFileVersion restoreVersion = null;

                                    // if 'replace' is on, try to find cleaned version of the file
                                    if (ReplaceOnDelete && (file.Versions.Count > 0))
                                    {
                                        // either latest clean version
                                        if (ScanOldVersions)
                                        {
                                            // With ScanOldVersions on, ScanFile already scanned
                                            // the older versions, so its best clean ID is reused.
                                            // A value of 0 means none came back clean, and the
                                            // file is recycled.
                                            if (latestCleanVersion != 0)
                                                restoreVersion = file.Versions.GetVersionFromID(latestCleanVersion);
                                        }

                                        // or latest version 'not infected'
                                        else
                                        {
                                            // Without earlier verdicts, versions are scanned here
                                            // from the highest ID down until one comes back LEAVE.
                                            SPFileVersionCollection versions = file.Versions;
                                            int[] versionIds = new int[versions.Count];

                                            for (int i = 0; i < versionIds.Length; i++)
                                            {
                                                versionIds[i] = versions[i].ID;
                                            }

                                            Array.Sort(versionIds);

                                            for (int i = versionIds.Length - 1; i >= 0; i--)
                                            {
                                                restoreVersion = versions.GetVersionFromID(versionIds[i]);

                                                string tmpFileOld = null;

                                                try
                                                {

                                                    // Same export and scan as the main path, but the
                                                    // result is only inspected, never acted on.
                                                    tmpFileOld = StoreToTemp(file, restoreVersion, true, web);
                                                    RawPacket outRawPacketOld = SendForScan(file, restoreVersion, tmpFileOld, web);

                                                    object vActionWrapperOld = outRawPacketOld.GetAttribute(SBC.RESULT_ACTION);

                                                    if (vActionWrapperOld != null)
                                                    {
                                                        SHAREPOINT_SCAN_ACTION actionOld = (SHAREPOINT_SCAN_ACTION)Convert.ToInt32(vActionWrapperOld);

                                                        // do nothing if we can leave it be
                                                        if (actionOld == SHAREPOINT_SCAN_ACTION.LEAVE)
                                                        {
                                                            // we have found uninfected version
                                                            break;
                                                        }

                                                        // doesn't match criteria...
                                                        else
                                                        {
                                                            // Cleared so that a version whose verdict wasn't
                                                            // LEAVE is not restored when it is the last one
                                                            // tried.
                                                            restoreVersion = null;
                                                        }
                                                    }
                                                }
                                                finally
                                                {
                                                    DeleteTemp(tmpFileOld);
                                                }
                                                
                                            }					
                                        }
                                    }

                                    // we found something we can replace with
                                    if (restoreVersion != null)
                                    {
                                        // Label of the infected current version, saved before
                                        // RestoreByID and CheckIn add a new version. It is used in
                                        // the comment and to recycle the infected version
                                        // afterward.
                                        string fileVersionLabel = GetFileVersionLabel(file);

                                        try
                                        {
                                            file.CheckOut();
                                        }

                                        catch (Exception ex)
                                        {
                                            Logger.LogError(REPORT_ERROR_CODE.OBJECT_LOCKED, fileName, ex);
                                            throw;
                                        }

                                        try
                                        {
                                            // The check-in comment lists the restored label as {0}
                                            // and the infected label as {1}, matching
                                            // commentOnReplaceTemplate.
                                            file.Versions.RestoreByID(restoreVersion.ID);
                                            file.CheckIn(string.Format(commentOnReplaceTemplate,
                                             restoreVersion.VersionLabel, fileVersionLabel));
                                            result = ResultAction.CLEANED;
                                        }

                                        catch (Exception)
                                        {
                                            file.UndoCheckOut();
                                            throw;
                                        }

                                        DeleteInfectedVersion(file, fileVersionLabel, fileName);
                                    }

                                    // there's nothing to replace, just delete the file...
                                    else
                                    {
                                        // No candidate was found (replace off, no versions, or
                                        // none clean), so the whole file goes to the recycle bin.
                                        file.Recycle();
                                        result = ResultAction.DELETED;
                                    }


                                }

                                catch (Exception ex)
                                {
                                    Logger.LogError(REPORT_ERROR_CODE.DELETE_FAILED,
                                        fileName, ex);

                                    result = ResultAction.ERROR;
                                }
                                break;
                        }

                    }
                }
            }
            else
                throw new InvalidDataException("Expected attribute missing in result buffer.");

            // Reached after the action has been applied, so a PAUSE or STOP carried in this reply
            // takes effect only once the file has been handled.
            HandleReceivedCommand(outRawPacket);

            return result;
        }

        /// <summary>
        /// Finds the version by the label saved before the new version was created and does nothing
        /// if no version has it. Recycle failures are logged as DELETE_FAILED and not thrown.
        /// </summary>
        private static void DeleteInfectedVersion(SPFile file, string infectedFileVersionLabel, string fileName)
        {
            SPFileVersion infectedVersion = file.Versions.GetVersionFromLabel(infectedFileVersionLabel);
            if (infectedVersion != null)
            {
                try
                {
                    infectedVersion.Recycle();
                }

                catch (Exception ex)
                {
                    Logger.LogError(REPORT_ERROR_CODE.DELETE_FAILED,
                        fileName, ex);
                }
            }

        }

        /// <summary>
        /// Commands arrive with scan replies. RESUME, or a missing or unrecognized command, lets
        /// the scan continue; PAUSE blocks in WaitForContinue; STOP throws
        /// ScanStopRequestedException.
        /// </summary>
        private void HandleReceivedCommand(RawPacket outRawPacket)
        {
            object vCommandWrapper = outRawPacket.GetAttribute(SBC.ONDEMAND_COMMAND);

            if (vCommandWrapper != null)
            {
                ONDEMAND_COMMAND_CODE command = (ONDEMAND_COMMAND_CODE)Convert.ToInt32(vCommandWrapper);

                switch (command)
                {
                    case ONDEMAND_COMMAND_CODE.RESUME:
                        break;

                    case ONDEMAND_COMMAND_CODE.PAUSE:
                        WaitForContinue();
                        break;

                    case ONDEMAND_COMMAND_CODE.STOP:
                        throw new ScanStopRequestedException();
                }
            }
        }

        /// <summary>
        /// Builds the request packet and sends it with a 2048-byte reply buffer. If the reply holds
        /// RESULT_BUFFER_ID, a second SHAREPOINT_GET_SCAN_BUFFER request fetches the rest into a
        /// buffer of RESULT_BUFFER_SIZE bytes, which is parsed into the same packet object that is
        /// returned. Time spent here accumulates in scanTime.
        /// </summary>
        unsafe private RawPacket SendForScan(SPFile file, SPFileVersion version,
            string contentFileName, SPWeb web)
        {
            scanTime.Start();

            try
            {
                RawPacket inRawPacket = new RawPacket();
                inRawPacket.AddAttributeQword(SBC.FILE_SIZE, (ulong)file.Length);
                // Set to 1 on every request; each temp file passed here was written by StoreToTemp
                // with scramble true.
                inRawPacket.AddAttributeDword(SBC.FILE_ENCODED, 1);
                // FILE_NAME carries the temp file path, and FILE_DISPLAYNAME carries the web and
                // file URL for reports.
                inRawPacket.AddAttributeWideString(SBC.FILE_NAME, contentFileName);
                inRawPacket.AddAttributeWideString(SBC.FILE_DISPLAYNAME,
                    web.Url + "/" + file.Url);

                // Older versions are flagged OLDVERSION and carry their own label. The current
                // version sends flags 0 and its Major.Minor label.
                if (version != null)
                {
                    inRawPacket.AddAttributeDword(SBC.FILE_FLAGS, (uint)FILE_FLAG.OLDVERSION);
                    inRawPacket.AddAttributeWideString(SBC.FILE_VERSION, version.VersionLabel);
                }

                else
                {
                    inRawPacket.AddAttributeDword(SBC.FILE_FLAGS, 0);
                    inRawPacket.AddAttributeWideString(SBC.FILE_VERSION, GetFileVersionLabel(file));
                }

                uint bufferUsed = 0;
                uint retCode = 1;

                byte[] inRawSerialized = inRawPacket.Serialize();

                // declare output buffer in advance - we will most likely make
                // 2 request calls... this avoid unnecessary allocations
                byte[] outRawData = new byte[2048];

                // Pins both arrays, so the native side can read and write them for the duration of
                // the call.
                fixed (byte* pIn = inRawSerialized, pOut = outRawData)
                {
                    retCode = Interop.Request(
                        PLUGIN_ID.ESHAREPOINT,
                        CCI.SHAREPOINT_ONDEMAND_SCAN_FILE,
                        new IntPtr(pIn),
                        (uint)inRawSerialized.Length,
                        new IntPtr(pOut),
                        (uint)outRawData.Length,
                        out bufferUsed
                    );
                }

                // The return code goes through CommUtil.HandleNODPROTResult before the reply is
                // parsed, and bufferUsed limits parsing to the bytes actually written.
                CommUtil.HandleNODPROTResult(retCode);

                RawPacket outRawPacket = new RawPacket(outRawData, 0, (int)bufferUsed);
                object vBufferIDWrapper = outRawPacket.GetAttribute(SBC.RESULT_BUFFER_ID);

                if (vBufferIDWrapper != null)
                {
                    uint bufferID = outRawPacket.GetAttributeDword(SBC.RESULT_BUFFER_ID);
                    uint bufferSize = outRawPacket.GetAttributeDword(SBC.RESULT_BUFFER_SIZE);

                    // allocate buffer of appropriate size
                    outRawData = new byte[bufferSize];

                    // retrieve the rest of data
                    fixed (byte* pRawData = outRawData)
                    {
                        bufferUsed = 0;
                        // The request body is just the 4-byte buffer id, passed by the address of
                        // the local variable.
                        retCode = Interop.Request(
                            PLUGIN_ID.ESHAREPOINT,
                            CCI.SHAREPOINT_GET_SCAN_BUFFER,
                            new IntPtr(&bufferID),
                            4,
                            new IntPtr(pRawData),
                            (uint)outRawData.Length,
                            out bufferUsed
                        );
                    }

                    CommUtil.HandleNODPROTResult(retCode);

                    // parse the rest
                    outRawPacket.ParseBuffer(outRawData, 0, (int)bufferUsed);
                }


                return outRawPacket;
            }


            finally
            {
                scanTime.Stop();
            }
        }

        /// <summary>
        /// Builds "Major.Minor" from the current file, so major 3 and minor 2 give "3.2".
        /// HandleScanResult later passes this label to GetVersionFromLabel to find the infected
        /// version.
        /// </summary>
        private static string GetFileVersionLabel(SPFile file)
        {
            return string.Format("{0}.{1}", file.MajorVersion, file.MinorVersion);
        }

        /// <summary>
        /// Joins the web URL and the file URL with "/", and appends ", version: " and the label for
        /// an older version. Used in log entries and exceptions.
        /// </summary>
        private static string GetCompleteFileName(SPWeb web, SPFile file, SPFileVersion fileVersion)
        {
            return web.Url + "/" + file.Url + ((fileVersion != null) ? ", version: " + fileVersion.VersionLabel : "");
        }

        /// <summary>
        /// Copies one version to a new temp file and returns its path. The current version is
        /// streamed in 4 KB chunks, while an older version is read whole with OpenBinary. On
        /// failure the temp file is removed and the error wrapped: NOT_AUTHORIZED for access errors
        /// and EXPORT_TO_TEMP_FAILED otherwise, which ScanFile tolerates for older versions. Time
        /// spent here accumulates in tempTime.
        /// </summary>
        private string StoreToTemp(SPFile file, SPFileVersion version, bool scramble, SPWeb web)
        {
            tempTime.Start();

            string strTempFile = null;

            try
            {
                strTempFile = GetTempFileName();

                // FileMode.Create truncates the empty file that GetTempFileName already created.
                using (FileStream fistr = new FileStream(strTempFile, FileMode.Create))
                {
                    if (version == null)
                    {
                        using (Stream str = file.OpenBinaryStream(SPOpenBinaryOptions.Unprotected))
                        {
                            byte[] buffer = new byte[4096];

                            while (true)
                            {
                                int read = str.Read(buffer, 0, buffer.Length);
                                if (read == 0)
                                    break;

                                // The whole buffer is scrambled, but only the first read bytes are
                                // written, so leftovers from an earlier chunk never reach the
                                // file.
                                if (scramble)
                                    ScrambleBuffer(buffer);

                                fistr.Write(buffer, 0, read);
                            }


                        }
                    }
                    else
                    {
                        byte[] buffer = version.OpenBinary();

                        if (scramble)
                            ScrambleBuffer(buffer);

                        fistr.Write(buffer, 0, buffer.Length);
                    }



                }

                return strTempFile;
            }

            catch (UnauthorizedAccessException uaEx)
            {
                DeleteTemp(strTempFile);
                throw new FileScanException(REPORT_ERROR_CODE.NOT_AUTHORIZED,
                    GetCompleteFileName(web, file, version), uaEx);
            }

            catch (Exception ex)
            {
                DeleteTemp(strTempFile);
                throw new FileScanException(REPORT_ERROR_CODE.EXPORT_TO_TEMP_FAILED,
                    GetCompleteFileName(web, file, version), ex);
            }

            finally
            {
                tempTime.Stop();
            }

        }

        /// <summary>
        /// Each byte is XORed with 0xA5, then 0x54 is added, wrapping at 256; for example, 0x00
        /// becomes 0xF9.
        /// </summary>
        void ScrambleBuffer(byte[] buffer)
        {
            for (int i = 0; i < buffer.Length; i++)
            {
                buffer[i] = (byte)((buffer[i] ^ 0xA5) + 0x54);
            }
        }

        /// <summary>
        /// Exact inverse of ScrambleBuffer: subtract 0x54, then XOR with 0xA5, so 0xF9 returns to
        /// 0x00.
        /// </summary>
        void UnscrambleBuffer(byte[] buffer)
        {
            for (int i = 0; i < buffer.Length; i++)
            {
                buffer[i] = (byte)((buffer[i] - 0x54) ^ 0xA5);
            }
        }

        /// <summary>
        /// Creates a uniquely named file with the prefix "eo_" in tempDirPath, and the
        /// 260-character buffer receives its path. Throws if GetTempPath found no usable directory.
        /// </summary>
        string GetTempFileName()
        {
            if (tempDirPath != null)
            {
                StringBuilder result = new StringBuilder(260);

                if (0 == GetTempFileName(tempDirPath, "eo_", 0, result))
                {
                    throw new IOException("Failed to create temporary file, error: " + Marshal.GetLastWin32Error());
                }

                return result.ToString();
            }

            else
                throw new Exception("Temporary directory path not defined.");
        }

        /// <summary>
        /// Prefers the TempFolder value under the plugin's registry key, then falls back to the
        /// system temp path; each candidate must exist or be creatable. Registry errors are
        /// ignored, and null means neither candidate worked.
        /// </summary>
        static string GetTempPath()
        {
            string pathFromRegistry = null;

            try
            {
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(SHP.PLUGIN_ESHAREPOINT_REG_KEY))
                {
                    if (regKey != null)
                    {
                        pathFromRegistry = regKey.GetValue("TempFolder") as string;

                        // registry path must be accssible
                        if (pathFromRegistry != null)
                        {
                            if (!GuaranteeDirExists(pathFromRegistry))
                                pathFromRegistry = null;
                        }
                    }
                }
            }

            catch (Exception) { }

            if (pathFromRegistry == null)
            {
                pathFromRegistry = System.IO.Path.GetTempPath();
                if (pathFromRegistry != null)
                {
                    if (!GuaranteeDirExists(pathFromRegistry))
                        pathFromRegistry = null;
                }

            }

            return pathFromRegistry;
        }

        /// <summary>
        /// Returns true if the directory exists or could be created. Null, empty, or a failed
        /// creation gives false.
        /// </summary>
        static bool GuaranteeDirExists(string directory)
        {
            if (string.IsNullOrEmpty(directory))
                return false;

            else if (!Directory.Exists(directory))
            {
                try
                {
                    Directory.CreateDirectory(directory);
                }

                catch (Exception)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Running totals for the latest ScanTargetWebs call, reset at its start. ProcessedBytes
        /// sums the current-version length of each processed file.
        /// </summary>
        public int ProccessedFileCount;
        public int ProccessedVersionCount;
        public int ProcessedFolderCount;

        public long ProcessedBytes;
        /// <summary>
        /// Time accumulated in StoreToTemp and SendForScan over a run; both are reset at the start
        /// of ScanTargetWebs.
        /// </summary>
        public Stopwatch tempTime = new Stopwatch();
        public Stopwatch scanTime = new Stopwatch();

        /// <summary>
        /// Total from the counting pass, used as the divisor for scan progress.
        /// </summary>
        int filesToScanCount;
        private int lastReportedProgress;

        /// <summary>
        /// Resolved once per instance when it is constructed; a null value makes every
        /// GetTempFileName call throw.
        /// </summary>
        readonly string tempDirPath = GetTempPath();



        /// <summary>
        /// Share of the progress range reserved for the counting phase; scanning fills the rest up
        /// to 100.
        /// </summary>
        private const int ESTIMATION_PROGRESS_MAX_PERCENT = 5;

        /// <summary>
        /// Default check-in comment after a restore, with {0} as the restored label and {1} as the
        /// infected one. The static constructor may replace it from resources.
        /// </summary>
        static string commentOnReplaceTemplate =
            "Older version ({0}) restored by SOLVEREN Security. Original version ({1}) removed to Recycle Bin because of infection or rule match.";

        /// <summary>
        /// {0} is the label of the infected version that the cleaned upload replaced.
        /// </summary>
        static string commentOnCleanTemplate =
            "Cleaned version of the original file version ({0}) uploaded by SOLVEREN Security. Infected version removed to Recycle Bin.";

        private DateTime estimationStartTime;

        /// <summary>
        /// False during crawl-only runs, when nothing is scanned and no progress is reported.
        /// </summary>
        private bool scan;
    }
}
