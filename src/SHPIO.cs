/*
 * Runs one SharePoint administration command per process, picked by the first command-line
 * argument. The commands copy the content service's antivirus settings to a native service or fill
 * them from registry values, and change the vendor ID and update count in the farm configuration,
 * retrying on concurrency conflicts. They can also walk the farm's web applications, site
 * collections and webs, either printing them or sending them as a binary packet, and scan or crawl
 * a list of targets. _Main turns every exception into an EXIT_CODE, and Main logs that code and
 * returns it as the process exit code.
 */
using Microsoft.Win32;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Reflection;

namespace SOLVEREN
{
	class SHPIO
	{
		#region Constants

		// Command line options
		private const string OPTION_EXPORT                 = "exportavsettings";
		private const string OPTION_APPLY                  = "applyavsettings";
		private const string OPTION_INCREMENT_UPDATE_COUNT = "incrementvendorupdate";
		private const string OPTION_INCREMENT_VENDOR_ID    = "incrementvendorid";
		private const string OPTION_SET_VENDOR_ID          = "setvendorid";
		private const string OPTION_REPORT_STRUCTURE       = "reportstructure";
		private const string OPTION_DISPLAY_STRUCTURE      = "displaystructure";
		private const string OPTION_SCAN                   = "scan";
		private const string OPTION_CRAWL                  = "crawl";
		private const string OPTION_WAIT_FOR_SP            = "waitforsp";

		// Registry values
		private const string SETTING_ALLOWDOWNLOAD = "SHP_AVAllowDownload";
		private const string SETTING_CLEANINGENABLED = "SHP_AVCleaningEnabled";
		private const string SETTING_DOWNLOADSCANENABLED = "SHP_AVDownloadScanEnabled";
		private const string SETTING_NUMBEROFTHREADS = "SHP_AVNumberOfThreads";
		private const string SETTING_TIMEOUT = "SHP_AVTimeout";
		private const string SETTING_UPLOADSCANENABLED = "SHP_AVUploadScanEnabled";
		private const string SETTING_SEARCHCRAWLSCANENABLED = "SHP_AVSearchCrawlScanEnabled";

		// Default values
		private const bool DEFAULT_VAL_ALLOWDOWNLOAD = false;
		private const bool DEFAULT_VAL_CLEANINGENABLED = true;
		private const bool DEFAULT_VAL_DOWNLOADSCANENABLED = true;
		private const int DEFAULT_VAL_NUMBEROFTHREADS = 5;
		private const int DEFAULT_VAL_TIMEOUT = 300;
		private const bool DEFAULT_VAL_UPLOADSCANENABLED = true;
		private const bool DEFAULT_VAL_SEARCHCRAWLSCANENABLED = false;

		// Config properties names
		const string PARAMETER_NAME_AV_VENDOR_ID = "avvendorid";
		const string PARAMETER_NAME_AV_VENDOR_UPDATE_COUNT = "avvendorupdatecount";
		#endregion


		#region File structure access
		/// <summary>
		/// Each entry is the level as a 4-byte uint, then the name's chars and a '\0', then the
		/// url's chars and a '\0'. With the Unicode writer every char is 2 bytes, so level L, name
		/// "A" and a null url give 4 + 4 + 2 = 10 bytes. A null or empty string still writes its
		/// terminator, so a reader can always find both fields.
		/// </summary>
		private static void WriteStructureEntry(BinaryWriter bw, uint level, Guid id, string name, string url)
		{
			bw.Write(level);
			if (!string.IsNullOrEmpty(name))
				bw.Write(name.ToCharArray());
			bw.Write('\0');

			if (!string.IsNullOrEmpty(url))
				bw.Write(url.ToCharArray());
			bw.Write('\0');
		}

		/// <summary>
		/// Goes through every web service, web application and site collection of the local farm
		/// and collects each site collection's URL. An empty farm gives an empty array. It throws
		/// SHPAdminObjectsInaccessibleException when no local farm object is available.
		/// </summary>
		private static string[] GetAllSites()
		{
			List<string> sites = new List<string>();
			if (SPFarm.Local == null) {
				throw new SHPAdminObjectsInaccessibleException("SharePoint object is null");
			}
			SPWebServiceCollection cset = new SPWebServiceCollection(SPFarm.Local);
			foreach (SPWebService webservice in cset)
			{
				SPWebApplicationCollection appset = webservice.WebApplications;
				foreach (SPWebApplication wapp in appset)
				{
					SPSiteCollection sset = wapp.Sites;
					foreach (SPSite site in sset)
					{
						// The finally disposes each SPSite even when reading its Url throws,
						// whether or not the exception is caught.
						try
						{
							// skip site collections inaccessible due to permissions issue
							try
							{
								sites.Add(site.Url);
							}
							catch (UnauthorizedAccessException)
							{}
						}
						finally
						{
							if (site != null)
							{
								site.Dispose();
							}
						}
					}
				}
			}
			
			return sites.ToArray();
		}

		/// <summary>
		/// Walks the same hierarchy as GetAllSites but goes down into every web of each site
		/// collection. With displayOnly it prints names and counts. Otherwise it writes entries
		/// depth-first, so each web application entry is followed by its site collections and each
		/// of those by its webs. A reader can rebuild the tree from the order of the levels.
		/// </summary>
		unsafe public static void ReportStructure(bool displayOnly)
		{
			using (MemoryStream ms = new MemoryStream(4096))
			{
				uint unauthSitesNum = 0;
				uint unauthWebsNum = 0;
				uint procSitesNum = 0;
				uint procWebsNum = 0;
				// Unicode encoding makes WriteStructureEntry write 2 bytes per char.
				BinaryWriter bw = new BinaryWriter(ms, Encoding.Unicode);

				if (SPFarm.Local == null)
				{
					throw new SHPAdminObjectsInaccessibleException("SharePoint object is null");
				}
				SPWebServiceCollection cset = new SPWebServiceCollection(SPFarm.Local);
				foreach (SPWebService webservice in cset)
				{
					if (displayOnly)
						Console.Out.WriteLine("Web service: {0}, {1}, {2}", webservice.TypeName, webservice.Name, webservice.DisplayName);

					SPWebApplicationCollection appset = webservice.WebApplications;

					if (displayOnly)
						Console.Out.WriteLine("Web application count: {0}", appset.Count);

					foreach (SPWebApplication wapp in appset)
					{
						if (displayOnly)
						{
							Console.Out.WriteLine("Web App: {0}, {1}, {2}, {3}",
							  wapp.Name, wapp.Status.ToString(),
							  wapp.OfficialFileName, wapp.OfficialFileUrl);
						}

						SPSiteCollection sset = wapp.Sites;

						if (displayOnly)
							Console.Out.WriteLine("  Sites count: {0}", sset.Count);
						else
							WriteStructureEntry(bw, (uint)RawPacket.PacketStructureLevel.WEB_APP, wapp.Id, wapp.DisplayName, null);

						// An UnauthorizedAccessException anywhere in a site collection counts the
						// whole site as unauthorized, even if its entry was already written. The
						// site counts as processed only after AllWebs has been read.
						foreach (SPSite site in sset)
						{
							try
							{
								if (displayOnly)
									Console.Out.WriteLine("  Site: [{0}]", site.Url);
								else
									WriteStructureEntry(bw, (uint)RawPacket.PacketStructureLevel.SITECOLLECT, site.ID, null, site.Url);

								SPWebCollection wset = site.AllWebs;
								if (displayOnly)
									Console.Out.WriteLine("    Webs count: {0}", wset.Count);

								procSitesNum++;
								// Each SPWeb is disposed in the finally. A web counts as processed
								// only after its line or entry is done; otherwise it counts as
								// unauthorized.
								foreach (SPWeb web in wset)
								{
									try
									{
										if (displayOnly)
										{
											Console.Out.WriteLine("    Web: {0}, [{1}]", web.Title, web.Url);
										}
										else
										{
											WriteStructureEntry(bw, (uint)RawPacket.PacketStructureLevel.WEBSITE, web.ID, web.Title, web.Url);
										}
										procWebsNum++;
									}
									catch (UnauthorizedAccessException)
									{
										// This is printed in both modes, not only with
										// displayOnly.
										Console.Out.WriteLine("    UNAUTHORIZED");
										unauthWebsNum++;
									}
									finally
									{
										if (web != null)
										{
											web.Dispose();
										}
									}
								}
							}
							catch (UnauthorizedAccessException)
							{
								Console.Out.WriteLine("    UNAUTHORIZED");
								unauthSitesNum++;
							}
							finally
							{
								if (site != null)
								{
									site.Dispose();
								}
							}
						}
					}
				}

				// The packet carries the four counters as dwords plus the whole structure stream
				// as one binary attribute.
				if (!displayOnly)
				{
					RawPacket request = new RawPacket();
					request.AddAttributeDword(SBC.PROCESSED_SITES, procSitesNum);
					request.AddAttributeDword(SBC.PROCESSED_WEBS, procWebsNum);
					request.AddAttributeDword(SBC.UNATHORIZED_SITES, unauthSitesNum);
					request.AddAttributeDword(SBC.UNATHORIZED_WEBS, unauthWebsNum);
					request.AddAttributeBinary(SBC.STRUCTURE_DATA, ms.ToArray());

					byte[] requestData = request.Serialize();
					uint response_length = 0;

					uint result = 1;
					// fixed pins the serialized buffer so the native call gets a stable pointer.
					// No response buffer is passed.
					fixed (byte* pData = &requestData[0])
					{
						result = Interop.ShpSvcRequest((uint)SHPSVC.REPORT_STRUCTURE, new IntPtr(pData), (uint)requestData.Length,
														IntPtr.Zero, 0, out response_length);
					}

					CommUtil.HandleNODCOMMResult(result);
				}
				else
				{
					Console.Out.WriteLine("Processed sites: {0}, webs: {1}", procSitesNum, procWebsNum);
					Console.Out.WriteLine("Unauthorized sites: {0}, webs: {1}", unauthSitesNum, unauthWebsNum);
				}
			}
		}
		#endregion
		#region Persistence of global settings.

		/// <summary>
		/// Seeding with the process ID gives processes started in the same tick different delay
		/// sequences. A seed based on the clock could match between them.
		/// </summary>
		static Random rand = new Random(System.Diagnostics.Process.GetCurrentProcess().Id);

		delegate void MethodToExec();

		/// <summary>
		/// Runs methodToExec again after each SPUpdatedConcurrencyException, sleeping a random
		/// 0–9999 ms first. maxTries is post-decremented: the checks see 5, 4, 3, 2, 1 and pass,
		/// then see 0 and fail. That gives 5 retries, 6 attempts in all, before a
		/// ConcurrentUpdateException wraps the last conflict. Any other exception leaves at once.
		/// </summary>
		private static void ExecuteMethodWithConcurencyCheck(String methodName, MethodToExec methodToExec)
		{
			int maxTries = 5;

			bool operationSucceeded = false;

			while (!operationSucceeded)
			{
				try
				{
					methodToExec();
					operationSucceeded = true;
				}
				catch (SPUpdatedConcurrencyException e)
				{
					if (maxTries-- > 0)
					{
						// Do not retry at once but with a random delay.
						int delay_ms = rand.Next(10000);
						// A delay of 4321 ms is logged as "4.3 seconds" by the f1 format.
						Logger.LogToFile(String.Format("Warning: {2}: Concurrent update detected, retrying in {0:f1} seconds. ({1})", delay_ms / 1000.0, e.Message, methodName));
						Thread.Sleep(delay_ms);
					}
					else
					{
						throw new ConcurrentUpdateException("Operation '" + methodName + "' failed due to concurrency conflict.", e);
					}
				}
			}
		}

		/// <summary>
		/// Increments vendor update count
		/// </summary>
		public static void IncrementVendorUpdateCount()
		{
			// The content service and its settings are fetched inside the delegate, so each retry
			// works on freshly loaded objects.
			ExecuteMethodWithConcurencyCheck("IncrementVendorUpdateCount", delegate
			{
				SPWebService webservice = SPWebService.ContentService;

				if (webservice == null)
				{
					throw new SHPAdminObjectsInaccessibleException("SharePoint object is null");
				}

				SPAntivirusSettings av = webservice.AntivirusSettings;

				if (av == null)
				{
					throw new SHPAdminObjectsInaccessibleException("AntivirusSettings object is null");
				}

				av.IncrementVendorUpdateCount();
				webservice.Update();
			});
		}

		public static void SetVendorId(int id)
		{
			// The update count is raised in its own retried operation before the ID is written. If
			// writing the ID fails, the count stays incremented.
			IncrementVendorUpdateCount();

			ExecuteMethodWithConcurencyCheck("SetVendorId", delegate
			{
				using (SPGlobalAdmin globAdmin = new SPGlobalAdmin())
				{
					if (globAdmin == null)
					{
						throw new Exception("SPGlobalAdmin object is null");
					}

					SPPropertyBag props = globAdmin.Config.Properties;

					if (props == null)
					{
						throw new Exception("SPPropertyBag object is null");
					}

					// The ID is stored as a decimal string in the farm configuration property bag
					// under avvendorid.
					props[PARAMETER_NAME_AV_VENDOR_ID] = id.ToString();
					props.Update();
				}
			});
		}

		public static void IncrementVendorId()
		{
			// As in SetVendorId, the update count goes up first and separately.
			IncrementVendorUpdateCount();

			ExecuteMethodWithConcurencyCheck("IncrementVendorId", delegate
			{
				using (SPGlobalAdmin globAdmin = new SPGlobalAdmin())
				{
					if (globAdmin == null)
					{
						throw new Exception("SPGlobalAdmin object is null");
					}

					SPPropertyBag props = globAdmin.Config.Properties;

					if (props == null)
					{
						throw new Exception("SPPropertyBag object is null");
					}

					// If the property is absent or not an integer, int.Parse throws. That is not a
					// concurrency exception, so it is not retried, and _Main reports
					// INTERNAL_ERROR. A stored "41" becomes "42".
					int id = int.Parse(props[PARAMETER_NAME_AV_VENDOR_ID]);

					id++;

					props[PARAMETER_NAME_AV_VENDOR_ID] = id.ToString();
					props.Update();
				}
			});
		}

		/// <summary>
		/// Sends the antivirus settings of the content service to the scanner service.
		/// </summary>
		unsafe public static void ExportSettings()
		{
			SPWebService webService = SPWebService.ContentService;

			if (webService == null)
			{
				throw new SHPAdminObjectsInaccessibleException("SharePoint object is null");
			}

			SPAntivirusSettings avSettings = webService.AntivirusSettings;

			if (avSettings == null)
			{
				throw new SHPAdminObjectsInaccessibleException("AntivirusSettings object is null");
			}

			SHAREPOINT_AVE_CONFIG avConfig = new SHAREPOINT_AVE_CONFIG();

			avConfig.m_dwAVAllowDownload = (uint)(avSettings.AllowDownload ? 1 : 0);
			avConfig.m_dwAVCleaningEnabled = (uint)(avSettings.CleaningEnabled ? 1 : 0);
			avConfig.m_dwAVDownloadScanEnabled = (uint)(avSettings.DownloadScanEnabled ? 1 : 0);
			avConfig.m_dwAVNumberOfThreads = (uint)avSettings.NumberOfThreads;
			avConfig.m_dwAVTimeout = (uint)avSettings.Timeout.TotalSeconds;
			avConfig.m_dwAVUploadScanEnabled = (uint)(avSettings.UploadScanEnabled ? 1 : 0);
			// The native field means "scan enabled", so the SharePoint skip flag is inverted:
			// SkipSearchCrawl true sends 0.
			avConfig.m_dwSearchCrawlScanEnabled = (uint)(avSettings.SkipSearchCrawl ? 0 : 1);

			uint returned = 0;

			uint result = Interop.Request(PLUGIN_ID.ESHAREPOINT, CCI.SHAREPOINT_AVE_SETTINGS_CALLBACK, new IntPtr(&avConfig), (uint)sizeof(SHAREPOINT_AVE_CONFIG), IntPtr.Zero, 0, out returned);
			CommUtil.HandleNODPROTResult(result);
		}

		/// <summary>
		/// Applies settings from the registry to the database object (avsettings.<parameter>).
		/// </summary>
		public static void ApplySettingFromRegistry()
		{
			SPWebService webService = SPWebService.ContentService;

			if (webService == null)
			{
				throw new SHPAdminObjectsInaccessibleException("SharePoint object is null");
			}

			SPAntivirusSettings avSettings = webService.AntivirusSettings;

			if (avSettings == null)
			{
				throw new SHPAdminObjectsInaccessibleException("AntivirusSettings object is null");
			}

			using (RegistryKey serverProfSubKey = Registry.LocalMachine.OpenSubKey(SHP.PLUGIN_ESHAREPOINT_REG_KEY))
			{
				if (serverProfSubKey == null)
				{
					throw new Exception("Registry key open failed.");
				}

				object value;
				value = GetRegVal_Bool(serverProfSubKey, SETTING_ALLOWDOWNLOAD);
				avSettings.AllowDownload = value != null ? (bool)value : DEFAULT_VAL_ALLOWDOWNLOAD;

				value = GetRegVal_Bool(serverProfSubKey, SETTING_CLEANINGENABLED);
				avSettings.CleaningEnabled = value != null ? (bool)value : DEFAULT_VAL_CLEANINGENABLED;

				value = GetRegVal_Bool(serverProfSubKey, SETTING_DOWNLOADSCANENABLED);
				avSettings.DownloadScanEnabled = value != null ? (bool)value : DEFAULT_VAL_DOWNLOADSCANENABLED;

				value = GetRegVal_Int(serverProfSubKey, SETTING_NUMBEROFTHREADS);
				avSettings.NumberOfThreads = value != null ? (int)value : DEFAULT_VAL_NUMBEROFTHREADS;

				value = GetRegVal_Int(serverProfSubKey, SETTING_TIMEOUT);
				// The timeout value is in seconds, so a registry value of 120 gives two minutes
				// and an absent one gives the 300-second default.
				avSettings.Timeout = TimeSpan.FromSeconds(Convert.ToDouble(value != null ? value : DEFAULT_VAL_TIMEOUT));

				value = GetRegVal_Bool(serverProfSubKey, SETTING_UPLOADSCANENABLED);
				avSettings.UploadScanEnabled = value != null ? (bool)value : DEFAULT_VAL_UPLOADSCANENABLED;

				value = GetRegVal_Bool(serverProfSubKey, SETTING_SEARCHCRAWLSCANENABLED);
				// The registry value means "scan crawls", so it is inverted into SkipSearchCrawl:
				// 1 gives false and an absent value gives true.
				avSettings.SkipSearchCrawl = !(value != null ? (bool)value : DEFAULT_VAL_SEARCHCRAWLSCANENABLED);
			}

			webService.Update();
		}
		#endregion
		#region File scanning
		/// <summary>
		/// Sets both scanner options before scanning, then prints the timers and totals the scanner
		/// collected.
		/// </summary>
		public static void Scan(String[] targets, bool alsoOldVersions, bool replaceOnDelete)
		{
			using (ScanCrawler sc = new ScanCrawler())
			{
				sc.ScanOldVersions = alsoOldVersions;
				sc.ReplaceOnDelete = replaceOnDelete;

				sc.ScanTargetWebs(targets, false);

				Console.Out.WriteLine("Temp creation: {0}, Scanning: {1}", sc.tempTime.Elapsed, sc.scanTime.Elapsed);
				Console.Out.WriteLine("Total: files {0}, old versions: {1}, file size: {2}",
					sc.ProccessedFileCount, sc.ProccessedVersionCount, sc.ProcessedBytes);
			}
		}

		/// <summary>
		/// Differs from Scan only in passing true to ScanTargetWebs and leaving the scanner's
		/// version and replace options unset.
		/// </summary>
		public static void Crawl(String[] targets)
		{
			using (ScanCrawler sc = new ScanCrawler())
			{
				sc.ScanTargetWebs(targets, true);
				Console.Out.WriteLine("Total: files {0}, old versions: {1}, file size: {2}",
					sc.ProccessedFileCount, sc.ProccessedVersionCount, sc.ProcessedBytes);
			}
		}
		#endregion

		private static string[] ParseTargets(string targets)
		{
			if (string.IsNullOrEmpty(targets))
			{
				throw new ArgumentException("Crawl target specification is empty.");
			}

			if (targets.ToLower().Equals("${all}"))
			{
				return GetAllSites();
			}

			if (targets.IndexOf('~') < 0)
			{
				return targets.Split('|');
			}
			else
			{
				return DecompressPaths(targets);
			}
		}

		/// <summary>
		/// decompress path specifications in compressed target specifications
		/// </summary>
		/// <param name="targets">a "|" delimited list of urls or url prefixes; a target
		/// starting with '~' is compressed, any other target is uncompressed; the leading '~' of a
		/// compressed target is replaced by the closest preceding uncompressed target cut off before
		/// its last '/' (an exception is thrown if there is no such target or it contains no '/');
		/// example: "a/b/c/|~/d" expands to "a/b/c/|a/b/c/d"
		/// </param>
		/// <returns>the expanded compress target specification list</returns>
		static string[] DecompressPaths(string targets)
		{
			string[] rv = targets.Split('|');

			string uncompressedPrefix = null;
			string compressedPrefix = null;
			for (int i = 0; i < rv.Length; i++)
			{
				string target = rv[i];
				if (0 < target.Length && '~' == target[0])
				{
					if (compressedPrefix == null) 
					{
						// find the last '/' in the uncompressed prefix
						int lastIndex;
						if ((uncompressedPrefix == null) || (0 > (lastIndex = uncompressedPrefix.LastIndexOf('/'))))
						{
							throw new InvalidTargetException(target); // no such path element exists
						}

						// the compressed prefix is the uncompressed prefix up to (not including) its last '/'
						compressedPrefix = uncompressedPrefix.Substring(0, lastIndex);
					}

					// replace '~' with compressedPrefix
					rv[i] = compressedPrefix + target.Substring(1);
				}
				else
				{
					uncompressedPrefix = rv[i];
					compressedPrefix = null;
				}
			}
			return rv;
		}

		private static void DoDebugWait()
		{
			string f = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), ".SHPIODebugWait");
			while (File.Exists(f))
			{
				Thread.Sleep(1000 /*msecs*/);
			}
		}

		/// <summary>
		/// Polls SPFarm.Local until it is non-null or the deadline passes, sleeping at most 10 s at
		/// a time. For 25 seconds it sleeps about 10, 10 and then 5. Zero or a negative value means
		/// a single check. It throws if the farm is still unavailable at the end.
		/// </summary>
		private static void WaitForSharepoint(int waitSeconds) {
			DateTime deadline = DateTime.Now.AddSeconds(waitSeconds);

			while (null == SPFarm.Local && DateTime.Now < deadline) {
				TimeSpan waitSpan = deadline - DateTime.Now;
				int milliseconds = (int)waitSpan.TotalMilliseconds;
				Thread.Sleep((10000 > milliseconds) ? milliseconds : 10000);
			}

			if (null == SPFarm.Local) {
				throw new SHPAdminObjectsInaccessibleException("Wait for SharePoint availability timed out.");
			}
		}

		private static EXIT_CODE _Main(string[] args)
		{
			try
			{
				if (args.Length == 0)
				{
					object[] attrs;

					attrs = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
					if (attrs.Length > 0)
					{
						AssemblyDescriptionAttribute aa = attrs[0] as AssemblyDescriptionAttribute;
						Console.Out.WriteLine(aa.Description);
					}

					attrs = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
					if (attrs.Length > 0)
					{
						AssemblyCopyrightAttribute aa = attrs[0] as AssemblyCopyrightAttribute;
						Console.Out.WriteLine(aa.Copyright);
					}

					Console.Out.WriteLine(
@"
Usage: SHPIO.exe command
Commands:
  exportavsettings
  applyavsettings
  waitforsp <seconds>
  incrementvendorupdate
  setvendorid <vendor_id>
  incrementvendorid
  reportstructure
  displaystructure
  crawl <targets>
  scan [/versions] [/replaceondelete] <targets>
"
                    );

					return EXIT_CODE.INVALID_PARAM_SPEC;
				}

				string command = args[0].ToLower();
				switch (command)
				{
					default:
						Logger.LogInternalError("Unknown command.");
						return EXIT_CODE.UNKNOWN_COMMAND;

					case OPTION_EXPORT:
						ExportSettings();
						break;

					case OPTION_APPLY:
						ApplySettingFromRegistry();
						break;

					case OPTION_WAIT_FOR_SP:
						if (2 > args.Length)
						{
							Logger.LogInternalError("Command missing wait duration specification.");
							return EXIT_CODE.INVALID_PARAM_SPEC;
						}
						// A non-numeric duration makes int.Parse throw, which ends as
						// INTERNAL_ERROR. The same holds for setvendorid.
						WaitForSharepoint(int.Parse(args[1]));
						break;

					case OPTION_INCREMENT_UPDATE_COUNT:
						IncrementVendorUpdateCount();
						break;

					case OPTION_SET_VENDOR_ID:
						if (2 > args.Length)
						{
							Logger.LogInternalError("Command missing vendor ID specification.");
							return EXIT_CODE.INVALID_PARAM_SPEC;
						}
						SetVendorId(int.Parse(args[1]));
						break;

					case OPTION_INCREMENT_VENDOR_ID:
						IncrementVendorId();
						break;

					case OPTION_REPORT_STRUCTURE:
						ReportStructure(false);
						break;

					case OPTION_DISPLAY_STRUCTURE:
						ReportStructure(true);
						break;
						
					case OPTION_CRAWL:
					{
						if (2 > args.Length)
						{
							Logger.LogInternalError("Command missing targets specification.");
							return EXIT_CODE.INVALID_PARAM_SPEC;
						}
						Crawl(ParseTargets(args[1]));
						break;
					}

					case OPTION_SCAN:
					{
						if (2 > args.Length)
						{
							Logger.LogInternalError("Command missing targets specification.");
							return EXIT_CODE.INVALID_PARAM_SPEC;
						}
						
						try 
						{
							bool alsoOldVersions = false;
							bool replaceOnDelete = false;
							for (int i=1; i < args.Length-1; ++i) 
							{
								switch (args[i].ToLower()) 
								{
									case "/versions":
										alsoOldVersions = true;
										break;
									case "/replaceondelete":
										replaceOnDelete = true;
										break;
									default:
										Logger.LogInternalError("Invalid command parameters.");
										return EXIT_CODE.INVALID_PARAM_SPEC;
								}
							}
						
							Scan(ParseTargets(args[args.Length-1]), alsoOldVersions, replaceOnDelete);
						}
						catch (ScanStopRequestedException) {}
						
						break;
					}
					// This command is not in the usage text. For each web under the given URL it
					// prints the file count, then every file's URL and size.
					case "iter":
						if (2 > args.Length)
						{
							Logger.LogInternalError("Command missing URL specification.");
							return EXIT_CODE.INVALID_PARAM_SPEC;
						}
						using (WebTreeEnumerator wte = new WebTreeEnumerator(args[1]))
						{
							foreach (SPWeb web in wte)
							{
								Console.Out.WriteLine(web.Url + " - files: " + WebUtil.FileCount(web));

								FilesEnumerator fe = new FilesEnumerator(web);
								foreach (SPFile f in fe)
								{
									Console.Out.WriteLine(f.Url + " - size: " + f.Length);
								}
							}
						}
						break;
				}
			}
			catch (SHPAdminObjectsInaccessibleException e)
			{
				Logger.LogError(REPORT_ERROR_CODE.ADMIN_OBJECTS_INACCESSIBLE, null, e);
				return EXIT_CODE.ADMIN_OBJECTS_INACCESSIBLE;
			} 
			catch (InvalidTargetException e)
			{
				// A target exception with an empty name is not logged, but it still returns
				// INVALID_PARAM_SPEC.
				if (!e.TargetName.Equals(""))
				{
					Logger.LogError(REPORT_ERROR_CODE.UNKNOWN_TARGET, e.TargetName, e);
				}
				return EXIT_CODE.INVALID_PARAM_SPEC;
			}
			catch (CommException e) 
			{
				Logger.LogError(REPORT_ERROR_CODE.KERNEL_COMM_ERROR, null, e);
				return EXIT_CODE.KERNEL_COMM_ERROR;
			}
			catch (UriFormatException e)
			{
				Logger.LogError(REPORT_ERROR_CODE.UNKNOWN_TARGET, null, e);
				return EXIT_CODE.INVALID_PARAM_SPEC;
			}
			catch (ConcurrentUpdateException e)
			{
				Logger.LogError(REPORT_ERROR_CODE.CONCURRENT_UPDATE_FAILED, null, e);
				return EXIT_CODE.CONCURRENT_UPDATE_FAILED;
			}
			catch (Exception e)
			{
				Logger.LogError(REPORT_ERROR_CODE.INTERNAL_ERROR, null, e);
				return EXIT_CODE.INTERNAL_ERROR;
			}

			return EXIT_CODE.OK;
		}

		/// <summary>
		/// Logs the arguments before the command runs and the exit code's name and number after it.
		/// </summary>
		public static int Main(string[] args)
		{
			Logger.LogToFile(string.Format("**** SHPIO started. Args: '{0}'", string.Join(" ", args)));

			EXIT_CODE exitCode = _Main(args);

			Logger.LogToFile(string.Format("**** SHPIO finished. Exit code: {0} ({1})", exitCode.ToString(), (int)exitCode));

			return (int) exitCode;
		}

		/// <summary>
		/// Returns a boxed bool, or null when the value is absent or cannot be converted, so the
		/// caller can tell "use default" apart from false. DWORD 0 gives false, any nonzero gives
		/// true, "True" gives true, and "yes" throws FormatException inside and returns null.
		/// </summary>
		private static object GetRegVal_Bool(RegistryKey key, string valueName)
		{
			try
			{
				object regVal = key.GetValue(valueName);

				if (regVal != null)
					regVal = Convert.ToBoolean(regVal);

				return regVal;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Same contract as GetRegVal_Bool for Int32: "12" gives 12, while "abc", or a QWORD beyond
		/// Int32's range, throws inside and returns null.
		/// </summary>
		private static object GetRegVal_Int(RegistryKey key, string valueName)
		{
			try
			{
				object regVal = key.GetValue(valueName);

				if (regVal != null)
					regVal = Convert.ToInt32(regVal);

				return regVal;
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
