using System;
using Microsoft.SharePoint;
using System.Runtime.InteropServices;
using SOLVEREN;

namespace SOLVEREN
{
	//	BEGIN WebUtil helper utilities
	internal class WebUtil
	{
		/// <summary>
		/// Returns the total file count of the files and folders within the web
		/// </summary>
		public static int FileCount(SPWeb web) {
			// Counts only the files directly in the web, then adds every top-level folder and,
			// through the folder overload, every subfolder below it, so a file is counted once at
			// its own level.
			int c = web.Files.Count;

			foreach(SPFolder folder in web.Folders)	{
				// Recursion depth grows with folder nesting, and an int sum can overflow on a very
				// large site without any check here.
				c += FileCount(folder);
			}

			return c;
		}

	    /// <summary>
		/// Returns the total file count of the files within the folder
		/// </summary>
		public static int FileCount(SPFolder folder) {
			int c = folder.Files.Count;

			// Each subfolder is counted before returning, so the result covers the whole tree
			// under this folder, and an empty folder yields zero.
			foreach(SPFolder subfolder in folder.SubFolders)	{
				c += FileCount(subfolder);
			}

			return c;
		}
     }

	//	BEGIN Win32 interop details
	internal class Interop
	{
		/// <summary>
		/// Send a request to plugin communication broker
		/// </summary>
		[DllImport("ekrnInterop.dll", EntryPoint="Request")]
		public static extern uint Request(
			uint nPluginID,
			uint nControlCode,
			IntPtr pInBuffer,
			uint nInSize,
			IntPtr pOutBuffer,
			uint nOutSize,
			out uint pnTransferred);
	
		/// <summary>
		/// Initializes ekrnInterop library
		/// </summary>
		[DllImport("ekrnInterop.dll", EntryPoint="Init")]
		public static extern uint Init();

		[DllImport("ekrnInterop.dll", EntryPoint="Shutdown")]
		public static extern void Shutdown();

		/// <summary>
		/// Direct requests to SHPServive
		/// </summary>
		[DllImport("ekrnInterop.dll", EntryPoint="ShpSvcRequest")]
		public static extern uint ShpSvcRequest(
			uint nControlCode,
			IntPtr pInBuffer,
			uint nInSize,
			IntPtr pOutBuffer,
			uint nOutSize,
			out uint pnTransferred);
	}
	//	END Win32 interop details

	/// <summary>
	/// Thrown in a case when we got a request to stop, but there is a risk of incorrect results
    /// if we continue the scan. We will stop working with the scan video and so on,
	/// but will still send the complete information to the com broker. Scanner then,
	/// will discard these results automatically.
	/// </summary>
	class ScanStopRequestedException : Exception
	{
		/// <summary>
		/// Carries no message, so callers recognise the stop request by the exception type alone.
		/// </summary>
		public ScanStopRequestedException()
		{	}
	}

	//	NOD2 <-> SHP Communication Errors

	/// <summary>
	/// This exception should be thrown on library failures or NOD communication errors.
	/// If it is thrown, it means that we cant maintain full communication with NOD
	/// and scan failures may appear, as AV is not updates
	/// </summary>
	class CommException : Exception
	{
		/// <summary>
		/// Raised for failed kernel or service calls, with the message taken from the status code.
		/// </summary>
		public CommException(string message) : base(message)
		{	}

	}

	/// <summary>
	/// Thrown when fatal scanning process error encountered
	/// </summary>
	class SHPAdminObjectsInaccessibleException : Exception
	{
		public SHPAdminObjectsInaccessibleException(string message) : base(message)
		{	}

	}


    //	Scan services exceptions

	class InvalidTargetException : Exception
	{
		string targetName;
		/// <summary>
		/// The target is quoted in the message, so a null target shows as empty quotes.
		/// </summary>
		public InvalidTargetException(string target) : base("Invalid target: \"" + target + "\"")
		{	
			targetName = target;
		}

		/// <summary>
		/// Keeps the underlying failure as the inner exception, so its cause is not lost.
		/// </summary>
		public InvalidTargetException(string target, Exception innerException) : base("Invalid target: \"" + target + "\"", innerException)
		{	
			targetName = target;
		}

		public string TargetName { get { return targetName; } }
	}

	class FileScanException : Exception
	{
		REPORT_ERROR_CODE errCode;
		string fileName;
		/// <summary>
		/// Stores the report code next to the file name so a handler can pass it on unchanged to
		/// the error report.
		/// </summary>
		public FileScanException(REPORT_ERROR_CODE errCode, string file, Exception innerException) : base("Error scanning file: \"" + file + "\"", innerException)
		{	
			this.errCode = errCode;
			this.fileName = file;
		}

        public REPORT_ERROR_CODE ReportErrorCode {get {return errCode;} }
		public string FileName {get {return fileName;} }
	}

	class ConcurrentUpdateException : Exception
	{
		public ConcurrentUpdateException(string message) : base(message)
		{	}

		/// <summary>
		/// Keeps the original failure so the conflicting update can be traced.
		/// </summary>
		public ConcurrentUpdateException(string message, Exception innerException) : base(message, innerException)
		{	}
	}

}
