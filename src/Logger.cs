/*
 * Routes error messages to up to three sinks: standard error when console output is on, a log file
 * appended in the temp folder, and a kernel report through CommUtil.ReportError when kernel
 * reporting is on. All state is static and shared across the process. Each file write opens,
 * appends to and closes the log, and first rotates it when it has grown past a size limit.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;

namespace SOLVEREN
{
    class Logger
    {
        
        private static bool writeToConsole = false;
        public static bool WriteToConsole
        {
            get { return writeToConsole; }
            set { writeToConsole = value; }
        }
        
        private static bool reportToKernel = true;
        public static bool ReportToKernel
        {
            get { return reportToKernel; }
            set { reportToKernel = value; }
        }

        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();

        static Logger()
        {
            // Console output starts on only when the process has a console window; the
            // WriteToConsole setter can override that afterwards.
            writeToConsole = GetConsoleWindow() != IntPtr.Zero;
        }

        public static void LogError(REPORT_ERROR_CODE errorCode, string objectName, Exception exception)
        {
            if (writeToConsole)
            {
                if (exception != null)
                    Console.Error.WriteLine("ERROR: " + ConcatInnerMessages(exception));
                else
                    Console.Error.WriteLine("ERROR: {0}, {1}", Enum.GetName(typeof(REPORT_ERROR_CODE), errorCode), objectName);
            }
            if (objectName != null)
                LogToFile("ERROR '" + errorCode + "', object: " + objectName);
            // Runs even for a null exception, in which case the file gets the line "Null exception
            // object".
            LogToFile(exception);
            if (reportToKernel)
            {
                try
                {
                    // A failed report is only written to the log file, so this step never makes
                    // LogError throw.
                    CommUtil.ReportError(errorCode, objectName, true);
                }
                catch (Exception ex)
                {
                    LogToFile(ex);
                }
            }
        }

        public static void LogInternalError(string message)
        {
            if (writeToConsole)
                Console.Error.WriteLine("ERROR: " + message);
            LogToFile(message);
            if (reportToKernel)
            {
                try
                {
                    // Here a failed report is dropped without any log line.
                    CommUtil.ReportError(REPORT_ERROR_CODE.INTERNAL_ERROR, message, true);
                }
                catch (Exception) { }
            }
        }

        public static void LogToFile(Exception e)
        {
            LogToFile(e == null ? "Null exception object" : e.ToString());
        }

        private static string ConcatInnerMessages(Exception exception)
        {
            if (exception == null)
                return "Null exception object";
            // Messages are joined outermost first, so "A" wrapping "B" wrapping "C" yields "A --->
            // B ---> C"; only the outermost message gets the empty placeholder.
            string result = (exception.Message == null) ? "<empty msg>" : exception.Message;
            while (exception.InnerException != null)
            {
                exception = exception.InnerException;
                result += " ---> " + exception.Message;
            }
            return result;
        }
        

        private static string logFileName = null;
        public static string GetLogFileName()
        {
            // The path is built once and cached, so a later change to the temp path does not move
            // the log.
            if (logFileName == null)
			{
				// Will be C:/Users/<user name>/AppData/Local/Temp/SHPIO.log if current user is not LSA/NT AUTHORITY
				logFileName = Path.Combine(Path.GetTempPath(), "SHPIO.log");
			}
            return logFileName;
        }

        public static void LogToFile(string error)
        {
            try
            {
                string logPath = GetLogFileName();
                // Rotation runs before the file is opened, so once the old log passed 100000 bytes
                // this line starts a fresh file.
                BackupLogIfTooBig(logPath, 100000);
                using (StreamWriter log = new StreamWriter(logPath, true, System.Text.Encoding.Default))
                {
                    log.WriteLine(String.Format("[{0}] ({1}): {2}", DateTime.Now.ToString(), Process.GetCurrentProcess().Id, error));
                }

            }
            catch (Exception e)
            {
                // Any write failure is swallowed, so logging never throws to callers; with console
                // output off it leaves no trace.
                if (writeToConsole)
                    Console.Error.WriteLine("Error writing to log file: " + e.Message);
            }
        }

        private static void BackupLogIfTooBig(string logPath, int maxSize)
        {
            FileInfo fileInfo = new FileInfo(logPath);
            if (fileInfo.Exists)
            {
                if (fileInfo.Length > maxSize)
                {
                    try
                    {
                        string backupPath = logPath + ".bkp";
                        // File.Delete does not throw when the backup is absent, so at most one
                        // .bkp copy is kept and each rotation replaces it; if the move fails the
                        // log keeps growing and rotation is retried on the next write.
                        File.Delete(backupPath);
                        fileInfo.MoveTo(backupPath);
                    }
                    catch (Exception e)
                    {
                        if (writeToConsole)
                            Console.Error.WriteLine("Error backing up log: " + e.Message);
                    }
                }
            }
        }
    } // class Logger
}
