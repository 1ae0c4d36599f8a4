// Stand-in for SharePoint's content objects: site collections, webs, folders, documents and their
// old versions, as folders and files of the farm folder (see README.md). Not SharePoint itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPOpenBinaryOptions
    {
        None,
        Unprotected
    }

    public class SPWebCollection : SPItemCollection<SPWeb>
    {
        internal SPWebCollection(IEnumerable<SPWeb> webs) : base(webs) { }
    }

    public class SPFolderCollection : SPItemCollection<SPFolder>
    {
        internal SPFolderCollection(IEnumerable<SPFolder> folders) : base(folders) { }
    }

    public class SPFileCollection : SPItemCollection<SPFile>
    {
        internal SPFileCollection(IEnumerable<SPFile> files) : base(files) { }
    }

    /// <summary>
    /// A folder directly in a web application folder: its URL is http://app/name, and that folder
    /// is its root web.
    /// </summary>
    public class SPSite : IDisposable
    {
        private readonly string dir;
        private readonly string requested;

        internal SPSite(string dir, string url)
        {
            this.dir = dir;
            Url = url;
        }

        /// <summary>
        /// UriFormatException for a malformed URL, FileNotFoundException where no site
        /// collection's URL starts the given one.
        /// </summary>
        public SPSite(string requestUrl)
        {
            new Uri(requestUrl);
            SPWebService service = SPWebService.ContentService;
            SPSite site = service == null ? null : service.WebApplications.SelectMany(app => app.Sites)
                .FirstOrDefault(s => requestUrl == s.Url || requestUrl.StartsWith(s.Url + "/"));
            if (site != null)
            {
                dir = site.dir;
                Url = site.Url;
                requested = requestUrl;
                return;
            }
            throw new FileNotFoundException("The site " + requestUrl + " could not be found.");
        }

        public string Url { get; private set; }

        public Guid ID { get { return Farm.Id(Url); } }

        private SPWeb RootWeb { get { return new SPWeb(dir, Url); } }

        public SPWebCollection AllWebs
        {
            get
            {
                List<SPWeb> all = new List<SPWeb>();
                Stack<SPWeb> pending = new Stack<SPWeb>();
                pending.Push(RootWeb);
                while (pending.Count > 0)
                {
                    SPWeb web = pending.Pop();
                    all.Add(web);
                    foreach (SPWeb sub in web.Webs.Reverse())
                        pending.Push(sub);
                }
                return new SPWebCollection(all);
            }
        }

        /// <summary>
        /// The deepest existing web on the requested URL's path, so a missing subweb yields its
        /// parent.
        /// </summary>
        public SPWeb OpenWeb()
        {
            SPWeb web = RootWeb;
            string rest = (requested ?? Url).Substring(Url.Length);
            foreach (string name in rest.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                SPWeb sub = web.Webs.FirstOrDefault(w => w.Name == name);
                if (sub == null)
                    break;
                web = sub;
            }
            return web;
        }

        public void Dispose() { }
    }

    /// <summary>
    /// A site collection's folder, or a folder holding a file named .web (a subweb). Its other
    /// folders are document folders.
    /// </summary>
    public class SPWeb : IDisposable
    {
        private readonly string dir;

        internal SPWeb(string dir, string url)
        {
            this.dir = dir;
            Url = url;
        }

        internal string Name { get { return Path.GetFileName(dir); } }

        public string Url { get; private set; }

        public Guid ID { get { return Farm.Id(Url); } }

        /// <summary>
        /// The first line of .web, else the folder's name.
        /// </summary>
        public string Title
        {
            get
            {
                string marker = Path.Combine(dir, ".web");
                string first = File.Exists(marker) ? File.ReadLines(marker).FirstOrDefault() : null;
                return string.IsNullOrWhiteSpace(first) ? Name : first.Trim();
            }
        }

        public SPFolder RootFolder { get { return new SPFolder(this, dir, ""); } }

        public SPFileCollection Files { get { return RootFolder.Files; } }

        public SPFolderCollection Folders { get { return RootFolder.SubFolders; } }

        public SPWebCollection Webs
        {
            get
            {
                return new SPWebCollection(Farm.Content(Directory.GetDirectories(dir)).Where(Farm.IsWeb)
                    .Select(d => new SPWeb(d, Url + "/" + Path.GetFileName(d))));
            }
        }

        public void Dispose() { }
    }

    public class SPFolder
    {
        private readonly SPWeb web;
        private readonly string dir;
        private readonly string url;

        internal SPFolder(SPWeb web, string dir, string url)
        {
            this.web = web;
            this.dir = dir;
            this.url = url;
        }

        public SPFileCollection Files
        {
            get
            {
                return new SPFileCollection(Farm.Content(Directory.GetFiles(dir))
                    .Select(f => new SPFile(web, f, url + Path.GetFileName(f))));
            }
        }

        public SPFolderCollection SubFolders
        {
            get
            {
                return new SPFolderCollection(Farm.Content(Directory.GetDirectories(dir)).Where(d => !Farm.IsWeb(d))
                    .Select(d => new SPFolder(web, d, url + Path.GetFileName(d) + "/")));
            }
        }
    }

    /// <summary>
    /// A document. Its old versions are .versions/(file name)/(label) beside it, and its draft,
    /// while it is checked out, .versions/(file name)/checkout.
    /// </summary>
    public class SPFile
    {
        private readonly SPWeb web;
        private readonly string path;

        internal SPFile(SPWeb web, string path, string url)
        {
            this.web = web;
            this.path = path;
            Url = url;
        }

        /// <summary>
        /// The path from its web, such as "Shared Documents/a.txt".
        /// </summary>
        public string Url { get; private set; }

        public long Length { get { return new FileInfo(path).Length; } }

        internal string VersionDir { get { return Path.Combine(Path.GetDirectoryName(path), ".versions", Path.GetFileName(path)); } }

        internal string Draft { get { return Path.Combine(VersionDir, "checkout"); } }

        internal string CurrentLabelFile { get { return Path.Combine(VersionDir, "current"); } }

        internal string FullUrl { get { return web.Url + "/" + Url; } }

        public SPFileVersionCollection Versions
        {
            get
            {
                IEnumerable<SPFileVersion> versions = Directory.Exists(VersionDir)
                    ? Directory.GetFiles(VersionDir).Select(f => SPFileVersion.FromPath(f, this)).Where(v => v != null)
                    : Enumerable.Empty<SPFileVersion>();
                return new SPFileVersionCollection(this, versions.OrderBy(v => v.ID));
            }
        }

        /// <summary>
        /// Where an old version was recycled, the label kept in .versions/(file name)/current;
        /// else one major above the highest old version, and 1.0 where there is none.
        /// </summary>
        private int CurrentId
        {
            get
            {
                if (File.Exists(CurrentLabelFile))
                    return SPFileVersion.FromPath(File.ReadAllText(CurrentLabelFile), this).ID;
                SPFileVersionCollection versions = Versions;
                return (versions.Count == 0 ? 1 : versions[versions.Count - 1].ID / 512 + 1) * 512;
            }
        }

        public int MajorVersion { get { return CurrentId / 512; } }

        public int MinorVersion { get { return CurrentId % 512; } }

        public Stream OpenBinaryStream(SPOpenBinaryOptions options)
        {
            return File.OpenRead(path);
        }

        /// <summary>
        /// Throws where the document is checked out already; else the draft is made from the
        /// current content.
        /// </summary>
        public void CheckOut()
        {
            if (File.Exists(Draft))
                throw new InvalidOperationException("The file " + FullUrl + " is checked out for editing by another user.");
            Directory.CreateDirectory(VersionDir);
            File.Copy(path, Draft);
            Farm.LogChange("CheckOut " + FullUrl);
        }

        public void SaveBinary(byte[] content)
        {
            File.WriteAllBytes(Draft, content);
            Farm.LogChange("SaveBinary " + FullUrl + ": " + content.Length + " bytes");
        }

        /// <summary>
        /// The current content becomes an old version under its label, and the draft the current
        /// content.
        /// </summary>
        public void CheckIn(string comment)
        {
            string label = MajorVersion + "." + MinorVersion;
            File.Copy(path, Path.Combine(VersionDir, label));
            File.Copy(Draft, path, true);
            File.Delete(Draft);
            File.Delete(CurrentLabelFile);
            Farm.LogChange("CheckIn " + FullUrl + " " + label + ": " + comment);
        }

        public void UndoCheckOut()
        {
            File.Delete(Draft);
            Farm.LogChange("UndoCheckOut " + FullUrl);
        }

        /// <summary>
        /// The document and its old versions go to the recycle bin.
        /// </summary>
        public void Recycle()
        {
            Farm.Recycle(path);
            if (Directory.Exists(VersionDir))
                Farm.Recycle(VersionDir);
            Farm.LogChange("Recycle " + FullUrl);
        }
    }

    public class SPFileVersionCollection : SPItemCollection<SPFileVersion>
    {
        private readonly SPFile file;

        internal SPFileVersionCollection(SPFile file, IEnumerable<SPFileVersion> versions) : base(versions)
        {
            this.file = file;
        }

        public SPFileVersion GetVersionFromID(int id)
        {
            return this.FirstOrDefault(v => v.ID == id);
        }

        public SPFileVersion GetVersionFromLabel(string label)
        {
            return this.FirstOrDefault(v => v.VersionLabel == label);
        }

        /// <summary>
        /// Writes the version's content to the draft.
        /// </summary>
        public void RestoreByID(int id)
        {
            SPFileVersion version = GetVersionFromID(id);
            if (version == null)
                throw new InvalidOperationException("No version " + id + " of the file.");
            File.Copy(version.Path, file.Draft, true);
            Farm.LogChange("RestoreByID " + file.FullUrl + " " + version.VersionLabel);
        }
    }

    /// <summary>
    /// An old version; its ID is major*512+minor, as SharePoint numbers them.
    /// </summary>
    public class SPFileVersion
    {
        internal readonly string Path;
        private readonly SPFile file;

        private SPFileVersion(string path, SPFile file, int id)
        {
            Path = path;
            this.file = file;
            ID = id;
        }

        internal static SPFileVersion FromPath(string path, SPFile file)
        {
            string[] parts = System.IO.Path.GetFileName(path).Split('.');
            int major, minor;
            if (parts.Length != 2 || !int.TryParse(parts[0], out major) || !int.TryParse(parts[1], out minor))
                return null;
            return new SPFileVersion(path, file, major * 512 + minor);
        }

        public int ID { get; private set; }

        public string VersionLabel { get { return System.IO.Path.GetFileName(Path); } }

        public long Size { get { return new FileInfo(Path).Length; } }

        public byte[] OpenBinary()
        {
            return File.ReadAllBytes(Path);
        }

        /// <summary>
        /// The document's current label is kept first, as recycling this version must not lower it.
        /// </summary>
        public void Recycle()
        {
            if (!File.Exists(file.CurrentLabelFile))
                File.WriteAllText(file.CurrentLabelFile, file.MajorVersion + "." + file.MinorVersion);
            Farm.Recycle(Path);
            Farm.LogChange("Recycle " + file.FullUrl + " version " + VersionLabel);
        }
    }

}
