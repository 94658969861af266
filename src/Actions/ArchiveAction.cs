/*
 * Repacks entries from an existing zip stream into a new zip output stream, following a list of
 * action items. An ArchiveAction holds the destination path, the shared ZipOut stream and its
 * items, and the creator classes build an action and add items in one call. RepackNeeded tells
 * whether an entry name belongs to an item. RepackItem then works out the new name and passes the
 * entry to ArchiveActionUtils, which writes a header to ZipOut and copies the entry's bytes. The
 * subpath variants place the rewritten names under an extra folder.
 */
using System.Collections.Generic;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;

namespace zalnotor.Actions
{
    internal abstract class FileSystemArchiveActionItem : IArchiveActionItem
    {
        /// <summary>
        /// Path of the file, or of the folder when m_isDir is set, as it appears in entry names;
        /// subclasses derive from it the part of each name to strip.
        /// </summary>
        protected string m_sourcePath;
        protected bool m_isDir;
        /// <summary>
        /// Owning action. Items write through its ZipOut, so that stream must be assigned before
        /// any RepackItem call.
        /// </summary>
        protected ArchiveAction m_action;

        /// <summary>
        /// Writes one input entry to the action's output. The input stream must already be
        /// positioned on that entry, because its data is read from there to the end of the entry.
        /// </summary>
        public abstract void RepackItem(ICSharpCode.SharpZipLib.Zip.ZipInputStream archive, ICSharpCode.SharpZipLib.Zip.ZipEntry entry);

        protected FileSystemArchiveActionItem(ArchiveAction action, bool isDir, string sourcePath)
        {
            m_action = action;
            m_sourcePath = sourcePath;
            m_isDir = isDir;
        }

        /// <summary>
        /// Separators are normalised on both sides so that "a\b" and "a/b" compare equal. The
        /// position argument is not used here. The directory test compares whole folder names, so
        /// a source path of "www" does not match "wwwroot/x".
        /// </summary>
        public virtual bool RepackNeeded(string name, long position)
        {
            if (m_isDir)
                return (name.Replace('\\', '/') + "/").StartsWith(m_sourcePath.Replace('\\', '/').TrimEnd('/') + "/");
            return name.Replace('\\', '/') == m_sourcePath.Replace('\\', '/');
        }
    }

    /// <summary>
    /// Replaces the whole entry name with m_newName and strips no prefix. Only the source entry's
    /// external attributes are kept.
    /// </summary>
    internal sealed class RenamedArchiveActionItem : FileSystemArchiveActionItem
    {
        private string m_newName;

        public RenamedArchiveActionItem(ArchiveAction action, bool isDir, string sourcePath, string newName)
            : base(action, isDir, sourcePath)
        {
            m_newName = newName;
        }

        public override void RepackItem(ICSharpCode.SharpZipLib.Zip.ZipInputStream archive, ICSharpCode.SharpZipLib.Zip.ZipEntry entry)
        {
            ArchiveActionUtils.WriteEntryWithNewName(m_action.ZipOut, archive, entry, m_newName);
        }
    }

    /// <summary>
    /// Strips the source directory from each entry name and writes the remainder, under arcPath
    /// when one is given.
    /// </summary>
    internal class ArchiveActionItem : FileSystemArchiveActionItem
    {
        /// <summary>
        /// Empty means the remainder is written at the archive root; WriteEntry treats null the
        /// same way.
        /// </summary>
        protected string m_arcPath = "";

        public ArchiveActionItem(ArchiveAction action, bool isDir, string sourcePath)
            : base(action, isDir, sourcePath)
        {
        }

        public ArchiveActionItem(ArchiveAction action, bool isDir, string sourcePath, string arcPath)
            : this(action, isDir, sourcePath)
        {
            m_arcPath = arcPath;
        }

        public override void RepackItem(ICSharpCode.SharpZipLib.Zip.ZipInputStream archive, ICSharpCode.SharpZipLib.Zip.ZipEntry entry)
        {
            string prefix;

            // For a folder the folder itself is stripped; for a file its parent folder is
            // stripped, so the file keeps just its own name. Example: source "www/css/site.css"
            // gives prefix "www/css", and entry "www/css/site.css" becomes "site.css".
            // GetDirectoryName may return backslashes, but WriteEntry compares with separators
            // normalised.
            if (m_isDir)
            {
                prefix = m_sourcePath;
            }
            else
            {
                prefix = Path.GetDirectoryName(m_sourcePath);
            }

            // A non-empty arcPath is the item's folder in the destination archive, so the
            // remainder of each name is written under it.
            ArchiveActionUtils.WriteEntry(
                m_action.ZipOut,
                archive,
                entry,
                prefix,
                m_arcPath);
        }
    }

    internal static class ArchiveActionCreator
    {
        /// <summary>
        /// The overloads that take isDir add a single item. This one returns an empty action to be
        /// filled with AddItem.
        /// </summary>
        public static ArchiveAction Create(string destinationPath)
        {
            return new ArchiveAction(destinationPath);
        }

        public static ArchiveAction Create(string sourcePath, bool isDir, string destinationPath)
        {
            ArchiveAction archiveAction = new ArchiveAction(isDir, destinationPath);
            archiveAction.AddItem(isDir, sourcePath);
            return archiveAction;
        }

        public static ArchiveAction Create(string sourcePath, bool isDir, string destinationPath, string arcPath)
        {
            ArchiveAction archiveAction = new ArchiveAction(isDir, destinationPath);
            archiveAction.AddItem(isDir, sourcePath, arcPath);
            return archiveAction;
        }

        /// <summary>
        /// Each key is a source path and its value says whether it is a folder. Items are added in
        /// the dictionary's enumeration order.
        /// </summary>
        public static ArchiveAction Create(Dictionary<string, bool> archivePaths, string destinationPath)
        {
            ArchiveAction archiveAction = new ArchiveAction(destinationPath);
            foreach (string path in archivePaths.Keys)
            {
                archiveAction.AddItem(archivePaths[path], path);
            }
            return archiveAction;
        }
    }

    internal class ArchiveAction : IArchiveAction
    {
        /// <summary>
        /// Items in insertion order; subclasses add their own item types directly.
        /// </summary>
        protected List<IArchiveActionItem> m_items = new List<IArchiveActionItem>();
        private string m_destinationPath;

        private ICSharpCode.SharpZipLib.Zip.ZipOutputStream m_zipOut;
        /// <summary>
        /// Shared output for every item of this action. It must be assigned before items repack,
        /// and Close only sets it back to null.
        /// </summary>
        public virtual ICSharpCode.SharpZipLib.Zip.ZipOutputStream ZipOut
        {
            get { return m_zipOut; }
            set { m_zipOut = value; }
        }

        public ArchiveAction(string destinationPath)
        {
            m_destinationPath = destinationPath;
        }

        public ArchiveAction(bool isDir, string destinationPath)
            : this(destinationPath)
        {
        }

        public ArchiveAction(bool isDir, string destinationPath, string arcPath)
            : this(destinationPath)
        {
        }

        public string DestinationPath { get { return m_destinationPath; } }

        public virtual void Close()
        {
            m_zipOut = null;
        }

        public IEnumerable<IArchiveActionItem> Items
        {
            get { return m_items; }
        }

        public virtual void AddItem(bool isDir, string sourcePath)
        {
            m_items.Add(new ArchiveActionItem(this, isDir, sourcePath));
        }

        public virtual void AddItem(bool isDir, string sourcePath, string arcPath)
        {
            m_items.Add(new ArchiveActionItem(this, isDir, sourcePath, arcPath));
        }

        /// <summary>
        /// Accepts any item type, such as RenamedArchiveActionItem, which the other overloads never
        /// create.
        /// </summary>
        public void AddItem(IArchiveActionItem item)
        {
            m_items.Add(item);
        }
    }

    internal static class ArchiveActionUtils
    {
        /// <summary>
        /// Lets callers replace the byte copy used for file entries; overloads without one use
        /// pipe.
        /// </summary>
        public delegate void PipeDelegate(Stream outStream, Stream inStream);

        public static void WriteEntry(
            ZipOutputStream outStream,
            ZipInputStream inStream,
            ZipEntry entry,
            string pathPrefix)
        {
            WriteEntry(outStream, inStream, entry, pathPrefix, "", new PipeDelegate(pipe));
        }

        public static void WriteEntry(
            ZipOutputStream outStream,
            ZipInputStream inStream,
            ZipEntry entry,
            string pathPrefix,
            PipeDelegate pipeDelegate)
        {
            WriteEntry(outStream, inStream, entry, pathPrefix, "", pipeDelegate);
        }

        public static void WriteEntry(
            ZipOutputStream outStream,
            ZipInputStream inStream,
            ZipEntry entry,
            string pathPrefix,
            string subpath)
        {
            WriteEntry(outStream, inStream, entry, pathPrefix, subpath, new PipeDelegate(pipe));
        }
        
        public static void WriteEntry(
            ZipOutputStream outStream,
            ZipInputStream inStream,
            ZipEntry entry,
            string pathPrefix,
            string subpath,
            PipeDelegate pipeDelegate)
        {
            string entryName = entry.Name;
            // Matching ignores separator style, and the cut uses pathPrefix.Length, which is the
            // same for either style. Example: prefix "www" and entry "www/css/a.css" give
            // "/css/a.css", which becomes "css/a.css" once the leading slash is removed. Entries
            // that do not start with the prefix keep their full name.
            if (entryName.Replace('\\', '/').StartsWith(pathPrefix.Replace('\\', '/')))
            {
                int pos = pathPrefix.Length;
                if (pos > entryName.Length)
                    entryName = "";
                else
                {
                    entryName = entryName.Substring(pos, entryName.Length - pos);
                    if (entryName.StartsWith("/") || entryName.StartsWith("\\"))
                    {
                        entryName = entryName.Substring(1, entryName.Length - 1);
                    }
                }
            }

            // An empty result means the entry is the prefix folder itself. For example, "www/"
            // with prefix "www" strips to "", so nothing is written for it.
            if (string.IsNullOrEmpty(entryName))
            {
                return;
            }

            // Path.Combine may join with the platform separator. ZipEntry.CleanName in
            // WriteEntryWithNewName turns backslashes into forward slashes before the entry is
            // written.
            if (!string.IsNullOrEmpty(subpath))
                entryName = Path.Combine(subpath.Replace('\\', '/'), entryName);

            WriteEntryWithNewName(
                outStream,
                inStream,
                entry,
                entryName,
                pipeDelegate
                );
        }

        public static void WriteEntryWithNewName(
            ZipOutputStream outStream,
            ZipInputStream inStream,
            ZipEntry entry,
            string newName)
        {
            WriteEntryWithNewName(outStream, inStream, entry, newName, new PipeDelegate(pipe));
        }

        public static void WriteEntryWithNewName(
            ZipOutputStream outStream,
            ZipInputStream inStream,
            ZipEntry entry,
            string newName,
            PipeDelegate pipeDelegate)
        {
            // A trailing slash marks a zip entry as a folder, so one is added when missing. Folder
            // entries carry no data, so nothing is piped for them.
            if (entry.IsDirectory)
            {
                if (!newName.EndsWith("/") && !newName.EndsWith("\\"))
                {
                    newName += "/";
                }

                ZipEntry directoryEntry = new ZipEntry(ZipEntry.CleanName(newName));
                directoryEntry.ExternalFileAttributes = entry.ExternalFileAttributes;
                outStream.PutNextEntry(directoryEntry);
            }
            else
            {
                // Only the external file attributes are copied from the source entry. The header
                // is put first, and the entry's data is then streamed after it.
                ZipEntry newEntry = new ZipEntry(ZipEntry.CleanName(newName));
                newEntry.ExternalFileAttributes = entry.ExternalFileAttributes;

                outStream.PutNextEntry(newEntry);
                pipeDelegate(outStream, inStream);
            }
        }

        /// <summary>
        /// Adds an entry built from a string instead of from the input archive; the text is written
        /// as its UTF-8 bytes.
        /// </summary>
        public static void WriteEntryData(ZipOutputStream outStream, string name, string data)
        {
            ZipEntry newEntry = new ZipEntry(ZipEntry.CleanName(name));
            outStream.PutNextEntry(newEntry);
            using (Stream inStream = new MemoryStream(UTF8Encoding.UTF8.GetBytes(data)))
            {
                pipe(outStream, inStream);
            }
        }

        /// <summary>
        /// Copies in 1024-byte chunks until Read returns zero. With a ZipInputStream as the source,
        /// this stops at the end of the current entry, so each call copies one entry's data.
        /// </summary>
        private static void pipe(Stream outStream, Stream inStream)
        {
            // Write the data to the pipe.
            byte[] buffer = new byte[1024];
            while (true)
            {
                int data_read = inStream.Read(buffer, 0, buffer.Length);
                if (data_read <= 0)
                    break;
                outStream.Write(buffer, 0, data_read);
            }
        }
    }

    internal static class SubpathArchiveActionCreator
    {
        public static SubpathArchiveAction Create(string destinationPath)
        {
            return new SubpathArchiveAction(destinationPath);
        }

        public static SubpathArchiveAction Create(string subpath, string destinationPath)
        {
            return new SubpathArchiveAction(subpath, destinationPath);
        }

        public static SubpathArchiveAction Create(string subpath, string sourcePath, bool isDir, string destinationPath)
        {
            SubpathArchiveAction archiveAction = new SubpathArchiveAction(subpath, destinationPath);
            archiveAction.AddItem(isDir, sourcePath);
            return archiveAction;
        }

        public static SubpathArchiveAction Create(string subpath, string sourcePath, bool isDir, string destinationPath, string arcPath)
        {
            SubpathArchiveAction archiveAction = new SubpathArchiveAction(subpath, destinationPath);
            archiveAction.AddItem(isDir, sourcePath, arcPath);
            return archiveAction;
        }
    }

    /// <summary>
    /// Works like ArchiveAction, but the items it creates write their entries under m_subpath, or
    /// under a per-item subpath given to the extra overloads.
    /// </summary>
    internal class SubpathArchiveAction : ArchiveAction
    {
        /// <summary>
        /// Folder under which items write their entries. It stays null when the action is built
        /// from only a destination path, and then names are written at the root.
        /// </summary>
        private string m_subpath;
        public SubpathArchiveAction(string destinationPath)
            : base(destinationPath)
        {
        }

        public SubpathArchiveAction(string subpath, string destinationPath)
            : this(destinationPath)
        {
            m_subpath = subpath;
        }

        public SubpathArchiveAction(string subpath, bool isDir, string destinationPath)
            : base(isDir, destinationPath)
        {
            m_subpath = subpath;
        }

        public SubpathArchiveAction(string subpath, bool isDir, string destinationPath, string arcPath)
            : base(isDir, destinationPath, arcPath)
        {
            m_subpath = subpath;
        }

        public override void AddItem(bool isDir, string sourcePath)
        {
            m_items.Add(new SubpathArchiveActionItem(this, m_subpath, isDir, sourcePath));
        }

        public override void AddItem(bool isDir, string sourcePath, string arcPath)
        {
            m_items.Add(new SubpathArchiveActionItem(this, m_subpath, isDir, sourcePath, arcPath));
        }

        public void AddItem(bool isDir, string sourcePath, string arcPath, string subpath)
        {
            m_items.Add(new SubpathArchiveActionItem(this, subpath, isDir, sourcePath, arcPath));
        }

        public void AddItem(string subpath, bool isDir, string sourcePath)
        {
            m_items.Add(new SubpathArchiveActionItem(this, subpath, isDir, sourcePath));
        }
    }

    /// <summary>
    /// Unlike in ArchiveActionItem, arcPath here names the part to strip from entry names, and
    /// m_subpath is the destination folder.
    /// </summary>
    internal class SubpathArchiveActionItem : ArchiveActionItem
    {
        private string m_subpath;
        public SubpathArchiveActionItem(ArchiveAction action, string subpath, bool isDir, string sourcePath)
            : base(action, isDir, sourcePath)
        {
            m_subpath = subpath;
        }

        public SubpathArchiveActionItem(ArchiveAction action, string subpath, bool isDir, string sourcePath, string arcPath)
            : base(action, isDir, sourcePath, arcPath)
        {
            m_subpath = subpath;
        }

        public override void RepackItem(ZipInputStream archive, ZipEntry entry)
        {
            string prefix = m_arcPath;

            if (m_isDir)
            {
                prefix = m_sourcePath;
            }
            else
            {
                prefix = Path.GetDirectoryName(m_sourcePath);
            }

            // A non-empty arcPath replaces the source-derived prefix. Example: arcPath "site",
            // subpath "pub" and entry "site/index.html" give "index.html" after stripping, written
            // as "pub/index.html".
            if (!String.IsNullOrEmpty(m_arcPath))
                prefix = m_arcPath;

            ArchiveActionUtils.WriteEntry(
                m_action.ZipOut,
                archive,
                entry,
                prefix,
                m_subpath);
        }
    }
}
