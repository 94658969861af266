using System.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip;

namespace zalnotor.Actions
{
    /// <summary>
    /// Класс, позволяющий вложить файлы описанные в этой группе в файл,
    /// описанный в другой группе(или последовательность групп).
    /// Достигается это за счет использования повторной записи файлов.
    /// </summary>
    sealed class DoubleArciveActionItemGroup : ArchiveActionItem
    {
        private readonly string m_groupName;
        private DoubleArchiveAction m_action;

        string m_nameForRepack;
        long m_positionForRepack;
        ZipInputStream m_inputStream;

        public string GroupName
        {
            get
            {
                return m_groupName;
            }
        }

        private List<IArchiveActionItem> m_grouppedItems = new List<IArchiveActionItem>();
        private List<IArchiveActionItem> m_grouppedMemoryItems = new List<IArchiveActionItem>();
        private List<ZipEntry> m_entriesToWrite = new List<ZipEntry>();

        public DoubleArciveActionItemGroup(DoubleArchiveAction action, string groupName)
            : base(action, false, null)
        {
            m_action = action;
            m_groupName = groupName;
        }


        /// <summary>
        /// Перепаковка требуется, если хотя бы одна из групп вложенных файлов хочет перепаковки
        /// </summary>
        override public bool RepackNeeded(string name, long position)
        {
            foreach (IArchiveActionItem item in m_grouppedItems)
            {
                if (item.RepackNeeded(name, position))
                {
                    m_nameForRepack = name;
                    m_positionForRepack = position;

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Nothing is written here; the entry and its stream are only recorded so Flush can write
        /// them later, after the group's own archive has been started.
        /// </summary>
        override public void RepackItem(ZipInputStream archive, ZipEntry entry)
        {
            foreach (IArchiveActionItem item in m_grouppedItems)
            {
                if (item.RepackNeeded(m_nameForRepack, m_positionForRepack))
                {
                    m_entriesToWrite.Add(entry);
                    m_inputStream = archive;
                    break;
                }
            }
        }

        public void AddMemoryItem(string archName, string data)
        {
            m_grouppedMemoryItems.Add(new ArchiveActionMemoryItem(m_action, archName, data));
        }

        public void AddItem(string archivePath, bool isDir, string sourcePath)
        {
            m_grouppedItems.Add(new ArchiveActionItem(m_action, isDir, sourcePath, archivePath));
        }

        /// <summary>
        /// Writes the collected entries, then the memory items, into the group's archive; must run
        /// after every entry of the source has been seen.
        /// </summary>
        public void Flush()
        {
            foreach (ZipEntry zipEntry in m_entriesToWrite)
            {
                foreach (IArchiveActionItem archItem in m_grouppedItems)
                {
                    // Each collected entry goes only to the items that want its own name and
                    // position.
                    if (archItem.RepackNeeded(zipEntry.Name, zipEntry.Offset))
                    {
                        // Seeks back to the entry's offset in the source and rereads its header so
                        // the item reads that entry's data rather than wherever the stream was
                        // left.
                        m_inputStream.Position = zipEntry.Offset;
                        m_inputStream.ResetEntry();
                        m_inputStream.GetNextEntry(false);
                        archItem.RepackItem(m_inputStream, zipEntry);
                    }
                }
            }

            // Memory items run after the file entries; each writes its string once and sets its
            // flag, so a second Flush skips them.
            foreach (ArchiveActionMemoryItem memItem in m_grouppedMemoryItems)
            {
                memItem.RepackItem(m_inputStream, null);
            }
        }
    }
}
