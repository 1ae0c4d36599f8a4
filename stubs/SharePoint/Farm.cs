// Stand-in for SharePoint, a host these machines lack: not SharePoint itself, only the types and
// members that SHPIO calls, backed by the folder that SHAREPOINT_FARM names (see README.md).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// The farm folder. Names starting with '.' hold the stand-in's own data and are never content.
    /// </summary>
    internal static class Farm
    {
        /// <summary>
        /// Read at each access; null where the variable or the folder is missing.
        /// </summary>
        public static string Root
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("SHAREPOINT_FARM");
                return string.IsNullOrEmpty(dir) || !Directory.Exists(dir) ? null : Path.GetFullPath(dir);
            }
        }

        public static string RequireRoot()
        {
            string root = Root;
            if (root == null)
                throw new InvalidOperationException("No SharePoint farm is available.");
            return root;
        }

        public static IEnumerable<string> Content(IEnumerable<string> paths)
        {
            return paths.Where(p => !Path.GetFileName(p).StartsWith(".")).OrderBy(p => p, StringComparer.Ordinal);
        }

        public static bool IsWeb(string dir)
        {
            return File.Exists(Path.Combine(dir, ".web"));
        }

        public static Guid Id(string url)
        {
            using (MD5 md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(url)));
        }

        public static void LogChange(string change)
        {
            File.AppendAllText(Path.Combine(RequireRoot(), ".changes.log"), change + Environment.NewLine);
        }

        /// <summary>
        /// Moves a file or folder into .recycle, under its path relative to the farm; a name
        /// recycled before gets a numbered suffix.
        /// </summary>
        public static void Recycle(string path)
        {
            string root = RequireRoot();
            string target = Path.Combine(root, ".recycle", path.Substring(root.Length).TrimStart('/'));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            string free = target;
            for (int n = 1; File.Exists(free) || Directory.Exists(free); n++)
                free = target + "." + n;
            if (Directory.Exists(path))
                Directory.Move(path, free);
            else
                File.Move(path, free);
        }
    }

    /// <summary>
    /// name=value lines, read when the owning object is taken and written back by Save.
    /// </summary>
    internal class SettingsFile
    {
        private readonly string path;
        private string readText;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public SettingsFile(string name)
        {
            path = Path.Combine(Farm.RequireRoot(), name);
            readText = File.Exists(path) ? File.ReadAllText(path) : null;
            foreach (string line in (readText ?? "").Split('\n'))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                    values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public string this[string name]
        {
            get { string value; return values.TryGetValue(name, out value) ? value : null; }
            set { values[name] = value; }
        }

        /// <summary>
        /// Throws SPUpdatedConcurrencyException where the file changed since it was read.
        /// </summary>
        public void Save()
        {
            string now = File.Exists(path) ? File.ReadAllText(path) : null;
            if (now != readText)
                throw new Administration.SPUpdatedConcurrencyException("An update conflict has occurred: " + path + " changed since it was read.");
            string text = string.Concat(values.Select(v => v.Key + "=" + v.Value + "\n"));
            File.WriteAllText(path, text);
            readText = text;
            Farm.LogChange("Update " + Path.GetFileName(path) + ": " + text.TrimEnd('\n').Replace('\n', ' '));
        }
    }

    /// <summary>
    /// A read-only list, as SharePoint's collections are to SHPIO.
    /// </summary>
    public class SPItemCollection<T> : IEnumerable<T>
    {
        private readonly List<T> items;

        internal SPItemCollection(IEnumerable<T> items)
        {
            this.items = items.ToList();
        }

        public int Count { get { return items.Count; } }

        public T this[int index] { get { return items[index]; } }

        public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
