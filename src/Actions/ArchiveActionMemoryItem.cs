using ICSharpCode.SharpZipLib.Zip;

namespace zalnotor.Actions
{
    /// <summary>
    /// представляет элемент задачи - вложить в архивируемый файл переданные
    /// данные в формате string
    /// </summary>
    class ArchiveActionMemoryItem: IArchiveActionItem
    {
        private string m_data;
        private string m_archName;
        private bool m_isRepacked = false;
        private ArchiveAction m_action;

        public ArchiveActionMemoryItem(ArchiveAction action, string archName, string data)
        {
            m_action = action;
            m_data = data;
            m_archName = archName;
        }

        /// <summary>
        /// Wants exactly one repack regardless of name or position, so the string is written once,
        /// at the first chance the action offers.
        /// </summary>
        public bool RepackNeeded(string name, long position)
        {
            return !m_isRepacked;
        }

        /// <summary>
        /// Archive and entry are ignored; only the stored string is written under m_archName.
        /// </summary>
        public void RepackItem(ZipInputStream archive, ZipEntry entry)
        {
            ArchiveActionUtils.WriteEntryData(m_action.ZipOut, m_archName, m_data);
            m_isRepacked = true;
        }
    }
}
