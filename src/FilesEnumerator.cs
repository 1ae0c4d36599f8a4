using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace SOLVEREN
{
    //
    // Enumerates all the files from the specified root-site's web, goes recursively to all the nested folders. NO NESTED WEBS!
    // Example:new FilesEnumerator(new SPWeb(http://server site/sites/site-1));
    //
    // NOTE that this enumerator returns more files than expected! Any additional build version of a file ill be enumerated.
    // That means that if a file has versions from the windows explorer: 1.0, 1.1, 1.2, the foreach {...} statement will iterate
    // 4 times: once for the file with version 1.0 and 3 times for versions 1.1 & 1.2 & the file itself!
    //
    internal class FilesEnumerator : IEnumerable<SPFile>
    {
        private SPFolder rootFolder;

        public FilesEnumerator(SPWeb webSite)
        {
            if (webSite == null)
                throw new ArgumentNullException("webSite");
            rootFolder = webSite.RootFolder;
        }


        /// <summary>
        /// Copies the collection into an array before yielding, so the caller's work on a file does
        /// not run while the collection is being iterated.
        /// </summary>
        private SPFile[] GetFilesAsArray(SPFileCollection fileCollection)
        {
            SPFile[] files = new SPFile[fileCollection.Count];
            int i = 0;
            foreach (SPFile file in fileCollection)
            {
                files[i++] = file;
            }
                
            return files;
        }

        // Keeps track of the iteration on the folders in the web tree
        private class FolderInfo
        {
            public SPFolderCollection collection;
            public int nextChildIndex;
            public FolderInfo(SPFolderCollection folders)
            {
                collection = folders;
            }
        }


        /// <summary>
        /// This is an instance field, so two enumerations running at once on the same object would
        /// share and corrupt the stack.
        /// </summary>
        private Stack<FolderInfo> folderStack = new Stack<FolderInfo>();

        public IEnumerator<SPFile> GetEnumerator()
        {
            folderStack.Clear();
            // The root's subfolders are pushed first, but the root's own files are yielded before
            // any subfolder.
            folderStack.Push(new FolderInfo(rootFolder.SubFolders));

           
            SPFile[] files = GetFilesAsArray(rootFolder.Files);
            foreach (SPFile file in files)
                yield return file;
            files = null;

            while (folderStack.Count > 0)
            {
                FolderInfo current = folderStack.Peek();
                // This is a depth-first walk without recursion. Each frame remembers the next
                // child to visit, and a frame is popped once all its children are done.
                if (current.collection.Count > current.nextChildIndex)
                {
                    var subFolder = current.collection[current.nextChildIndex];
                    current.nextChildIndex++;
                    SPFolderCollection subSubFolders = subFolder.SubFolders;
                    // Only non-empty child collections are pushed, which saves a push and a pop
                    // for leaf folders.
                    if (0 < subSubFolders.Count)
                        folderStack.Push(new FolderInfo(subSubFolders));

                    files = GetFilesAsArray(subFolder.Files);
                    foreach (SPFile file in files)
                        yield return file;
                }
                else
                    folderStack.Pop();
            } // while
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    } // class FilesEnumerator
} // namespace SOLVEREN
