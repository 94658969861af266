using System;
using System.Collections.Generic;

using ICSharpCode.SharpZipLib.Zip;

namespace zalnotor.Actions
{
    /// <summary>Action with arhive entry</summary>
    internal interface IArchiveAction
    {
        /// <summary>Destionation path in destination archive</summary>
        string DestinationPath { get; }

        /// <summary>Output stream of destination archive</summary>
        ZipOutputStream ZipOut { get; set; }

        /// <summary>Close action</summary>
        void Close();

        /// <summary>Items action for</summary>
        IEnumerable<IArchiveActionItem> Items { get; }

        /// <summary>Add item</summary>
        /// <param name="isDir">True if directory</param>
        /// <param name="sourcePath">Name of source item in source archive</param>
        void AddItem(bool isDir, string sourcePath);

        /// <summary>Add item</summary>
        /// <param name="isDir">True if directory</param>
        /// <param name="sourcePath">Name of source item in source archive</param>
        /// <param name="arcPath">Destination path of item</param>
        void AddItem(bool isDir, string sourcePath, string arcPath);
    }

    /// <summary>Interface for repacking item should</summary>
    internal interface IArchiveActionItem
    {        
        /// <summary>
        /// Decides from the entry name and its offset in the source archive whether this item is
        /// repacked.
        /// </summary>
        bool RepackNeeded(string name, long position);

        void RepackItem(ZipInputStream archive, ZipEntry entry);
    }
}
