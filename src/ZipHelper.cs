using System;

using ICSharpCode.SharpZipLib.Zip;

namespace zalnotor
{
    internal static class ZipHelper
    {
        /// <summary>
        /// Locate offset of entry <paramref name="name"/> in archive opened in <paramref name="stream"/>.
        /// Return -1 if entry not found.
        /// Archive output stream and other things will be reinitialized after call.
        /// You should make your own initialization.
        /// </summary>
        /// <param name="stream">Input archive stream</param>
        /// <param name="name">Name of entry in input archive</param>
        /// <returns>Offset of entry</returns>
        [Obsolete("Use chached result of Converter.readEntries() instead. " + 
            "This method scan archive from the begining and close archive stream if entry"+
            " does not exists")]
        public static long LocateEntry(ZipInputStream stream, string name)
        {
            // reinit input stream and scan from the begining
            stream.Position = 0;
            // Drops the current entry state so reading restarts from the first entry.
            stream.ResetEntry();          

            do
            {
                ZipEntry entry = stream.GetNextEntry();
                // Null means the end of the archive: the entry was not found.
                if (entry == null) break;

                // Names must match exactly, with case and separators as stored in the archive.
                if (entry.Name == name)
                {
                    return entry.Offset;
                }
            } while (true);

            // -1 means not found; callers must check for it before using the value as an offset.
            return -1;
        }
    }
}
