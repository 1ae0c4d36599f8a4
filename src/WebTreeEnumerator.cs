using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace SOLVEREN
{
    //
    // Enumerates nested webs from the specified web, goes recursively to all the nested webs.
    // Example: new WebTreeEnumerator(http://server site/sites/site-1");
    //
    // Note that the code supposes that the specified web URL points to the root site web - WEB with the same URL as the SITE.
    // Giving a sub-web url will result in enumerating the sub-web and nested webs only.
    //
    internal class WebTreeEnumerator : IEnumerable<SPWeb>, IDisposable
    {
        #region Root web could not be tied to using-block. It is exception safe.
        /// <summary>
        /// The root web is opened in the constructor and owned here until the enumeration hands it
        /// out. Dispose frees it only if it was never yielded.
        /// </summary>
        private SPWeb rootWeb = null;

        public WebTreeEnumerator(string targetURL)
        {
            if (targetURL == null)
                throw new ArgumentNullException("targetURL");

            // Remove trailing slashes
            while (targetURL.EndsWith("/"))
                targetURL = targetURL.Remove(targetURL.Length-1);

            rootWeb = GetWeb(targetURL);

            targetWebURL = targetURL;
        }

        /// <summary>
        /// Disposing a site closes the webs opened from it, so it stays open until Dispose.
        /// </summary>
        private SPSite site = null;

        private SPWeb GetWeb(string targetURL)
        {
            if (site == null)
                site = new SPSite(targetURL);

            // Opens the web at the given URL. If that is not exactly the requested URL, the
            // web and the site are disposed and the constructor throws.
            SPWeb web = site.OpenWeb();
            if (web.Url != targetURL)
            {
                web.Dispose();
                site.Dispose();
                throw new Exception("Failed to open desired target web: " + targetURL);
            }
            return web;
        }
        #endregion

        public IEnumerator<SPWeb> GetEnumerator()
        {
            // On a second enumeration the root is opened again, since the first one passed it to
            // the consumer.
            if (rootWeb == null)
                rootWeb = GetWeb(targetWebURL);

            Stack<WebInfo> webStack = new Stack<WebInfo>();
            webStack.Push(new WebInfo(rootWeb.Webs));

            // From the yield on the consumer owns the root web, and it is no longer disposed here.
            SPWeb root = rootWeb;
            rootWeb = null;
            yield return root;

            while (webStack.Count > 0)
            {
                WebInfo current = webStack.Peek();
                if (current.collection.Count > current.nextChildIndex)
                {
                    SPWeb web = current.collection[current.nextChildIndex];
                    current.nextChildIndex++;
                    SPWebCollection subWebs = web.Webs;
                    // The pushed child collection is taken before the yield, so a web disposed by
                    // the consumer still has its children walked.
                    if (0 < subWebs.Count)
                        webStack.Push(new WebInfo(subWebs));

                    yield return web;
                }
                else
                    webStack.Pop();
            } // while
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        // Helper code for iterator
        private class WebInfo
        {
            public SPWebCollection collection;
            public int nextChildIndex;
            public WebInfo(SPWebCollection webs)
            {
                collection = webs;
            }
        }

        private string targetWebURL;

        public void Dispose()
        {
            if (rootWeb != null)
                rootWeb.Dispose();
            if (site != null)
                site.Dispose();
        }
    } // class WebTreeEnumerator
} // namespace SOLVEREN
