// Stand-in for SharePoint's administration objects: the farm, its content service with the
// antivirus settings (<farm>/.antivirus), web applications and the farm's config properties
// (<farm>/.properties). Not SharePoint itself (see README.md).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public enum SPObjectStatus
    {
        Online
    }

    /// <summary>
    /// Null where SHAREPOINT_FARM names no folder: SharePoint is not there.
    /// </summary>
    public class SPFarm
    {
        public static SPFarm Local { get { return Farm.Root == null ? null : new SPFarm(); } }
    }

    /// <summary>
    /// The farm's one web service, the content service.
    /// </summary>
    public class SPWebServiceCollection : IEnumerable<SPWebService>
    {
        private readonly SPWebService[] services;

        /// <summary>
        /// The farm argument is ignored and the collection always holds a single content service.
        /// SharePoint's collection holds the farm's web services, and the central administration
        /// service is among them.
        /// </summary>
        public SPWebServiceCollection(SPFarm farm)
        {
            services = new[] { new SPWebService() };
        }

        public IEnumerator<SPWebService> GetEnumerator() { return ((IEnumerable<SPWebService>)services).GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPWebService
    {
        private SPAntivirusSettings antivirusSettings;

        public static SPWebService ContentService { get { return Farm.Root == null ? null : new SPWebService(); } }

        public string TypeName { get { return "Content service"; } }

        public string Name { get { return ""; } }

        public string DisplayName { get { return ""; } }

        /// <summary>
        /// Each folder directly in the farm.
        /// </summary>
        public SPWebApplicationCollection WebApplications
        {
            get { return new SPWebApplicationCollection(Farm.Content(Directory.GetDirectories(Farm.RequireRoot())).Select(d => new SPWebApplication(d))); }
        }

        /// <summary>
        /// Read from .antivirus when taken; written back by Update.
        /// </summary>
        public SPAntivirusSettings AntivirusSettings
        {
            get { return antivirusSettings ?? (antivirusSettings = new SPAntivirusSettings()); }
        }

        public void Update()
        {
            if (antivirusSettings != null)
                antivirusSettings.File.Save();
        }
    }

    public class SPWebApplicationCollection : SPItemCollection<SPWebApplication>
    {
        internal SPWebApplicationCollection(IEnumerable<SPWebApplication> apps) : base(apps) { }
    }

    public class SPSiteCollection : SPItemCollection<SPSite>
    {
        internal SPSiteCollection(IEnumerable<SPSite> sites) : base(sites) { }
    }

    /// <summary>
    /// A folder directly in the farm: http://(name).
    /// </summary>
    public class SPWebApplication
    {
        private readonly string dir;

        internal SPWebApplication(string dir)
        {
            this.dir = dir;
        }

        public string Name { get { return Path.GetFileName(dir); } }

        public string DisplayName { get { return Name; } }

        public Guid Id { get { return Farm.Id("http://" + Name); } }

        /// <summary>
        /// This stub always returns Online. SharePoint reports the web application's actual status,
        /// which can also be Disabled or Offline.
        /// </summary>
        public SPObjectStatus Status { get { return SPObjectStatus.Online; } }

        public string OfficialFileName { get { return null; } }

        public string OfficialFileUrl { get { return null; } }

        public SPSiteCollection Sites
        {
            get
            {
                return new SPSiteCollection(Farm.Content(Directory.GetDirectories(dir))
                    .Select(d => new SPSite(d, "http://" + Name + "/" + Path.GetFileName(d))));
            }
        }
    }

    /// <summary>
    /// Timeout is kept in seconds.
    /// </summary>
    public class SPAntivirusSettings
    {
        internal readonly SettingsFile File = new SettingsFile(".antivirus");

        private bool Flag(string name) { return File[name] != null && bool.Parse(File[name]); }

        private int Number(string name) { return File[name] == null ? 0 : int.Parse(File[name]); }

        public bool AllowDownload { get { return Flag("AllowDownload"); } set { File["AllowDownload"] = value.ToString(); } }

        public bool CleaningEnabled { get { return Flag("CleaningEnabled"); } set { File["CleaningEnabled"] = value.ToString(); } }

        public bool DownloadScanEnabled { get { return Flag("DownloadScanEnabled"); } set { File["DownloadScanEnabled"] = value.ToString(); } }

        public bool UploadScanEnabled { get { return Flag("UploadScanEnabled"); } set { File["UploadScanEnabled"] = value.ToString(); } }

        public bool SkipSearchCrawl { get { return Flag("SkipSearchCrawl"); } set { File["SkipSearchCrawl"] = value.ToString(); } }

        public int NumberOfThreads { get { return Number("NumberOfThreads"); } set { File["NumberOfThreads"] = value.ToString(); } }

        public TimeSpan Timeout
        {
            get { return TimeSpan.FromSeconds(File["Timeout"] == null ? 0 : double.Parse(File["Timeout"], CultureInfo.InvariantCulture)); }
            set { File["Timeout"] = value.TotalSeconds.ToString(CultureInfo.InvariantCulture); }
        }

        public void IncrementVendorUpdateCount()
        {
            File["VendorUpdateCount"] = (Number("VendorUpdateCount") + 1).ToString();
        }
    }

    public class SPGlobalAdmin : IDisposable
    {
        public SPGlobalConfig Config { get { return new SPGlobalConfig(); } }

        public void Dispose() { }
    }

    public class SPGlobalConfig
    {
        private readonly SPPropertyBag properties = new SPPropertyBag();

        public SPPropertyBag Properties { get { return properties; } }
    }

    /// <summary>
    /// The farm's config properties, read from .properties when taken; written back by Update.
    /// </summary>
    public class SPPropertyBag
    {
        private readonly SettingsFile file = new SettingsFile(".properties");

        public string this[string name]
        {
            get { return file[name]; }
            set { file[name] = value; }
        }

        public void Update()
        {
            file.Save();
        }
    }

    public class SPUpdatedConcurrencyException : Exception
    {
        public SPUpdatedConcurrencyException(string message) : base(message) { }
    }
}
