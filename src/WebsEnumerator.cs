using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace SOLVEREN
{
    //
    // Enumerates webs from the specified Web Site URLs, goes recursively to all the nested sub-sites.
    // Example: new WebsEnumerator(new string[] { "http://server site/sites/site-1", "http://server site/sites/site-2" });
    //
    // Note that the code supposes that the specified webs point to the root site web - WEB with the same URL as the SITE
    // Giving a sub-web url will result in enumerating the sub-web and nested webs only.
    //
    internal class WebsEnumerator : IEnumerable<SPWeb>
    {
        /// <summary>
        /// Kept by reference, not copied; changing the caller's array before or during enumeration
        /// changes which URLs are walked.
        /// </summary>
        private string[] targets;

        public WebsEnumerator(string[] targetURLs)
        {
            if (targetURLs == null)
                throw new ArgumentNullException("targetURLs");
            targets = targetURLs;
        }

        public IEnumerator<SPWeb> GetEnumerator()
        {
            foreach (var target in targets)
            {
                // Disposing the tree enumerator frees the root web if it was opened but never
                // handed out. Targets are walked one after another, each fully before the next.
                using (var enumerator = new WebTreeEnumerator(target))
                {
                    foreach (var web in enumerator)
                        yield return web;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

} // namespace SOLVEREN
