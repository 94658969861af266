/*
 * Copies an entry from a source zip into the owning action's output zip under a directory built
 * from the item's source path and optional archive path. The constructor binds the static XSL
 * transform as the pipe delegate that is handed to the shared entry writer with each repacked
 * entry.
 */
using ICSharpCode.SharpZipLib.Zip;
using System.IO;
using System;
using System.Xml;
using System.Xml.Xsl;

namespace zalnotor.Actions
{
    class VdirsArchiveActionItem : ArchiveActionItem
    {
        private ArchiveActionUtils.PipeDelegate m_pipeDelegate;

        public VdirsArchiveActionItem(ArchiveAction action, bool isDir, string sourcePath) : base(action, isDir, sourcePath)
        {
            m_pipeDelegate = new ArchiveActionUtils.PipeDelegate(VdirsConfigTransform);
        }

        public static void VdirsConfigTransform(System.IO.Stream outStream, System.IO.Stream inStream)
        {
            XmlReader reader = XmlReader.Create(inStream);
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            XmlWriter writer = XmlWriter.Create(outStream, settings);

            // The stylesheet comes from an embedded resource and is loaded and compiled on every
            // call.
            using (Stream resource = Converter.GetResourceStream("zalnotor.xsl.vdirs.xsl", true))
            {
                XslCompiledTransform transformObj = new XslCompiledTransform();
                transformObj.Load(new XmlTextReader(resource), null, null);

                // Execute the transformation.
                transformObj.Transform(reader, writer);
            }
        }

        override public void RepackItem(ZipInputStream archive, ZipEntry entry)
        {
            string directory;
            // A file source contributes only its parent folder, so "cfg/vdirs.xml" yields "cfg".
            if (m_isDir)
            {
                directory = m_sourcePath;
            }
            else
            {
                directory = Path.GetDirectoryName(m_sourcePath);
            }

            // With an archive path of "site", the "cfg" directory becomes "site/cfg".
            if (!string.IsNullOrEmpty(m_arcPath))
            {
                directory = Path.Combine(m_arcPath, directory);
            }

            // When the owning action is a DoubleArchiveAction flushing a group, ZipOut returns its
            // inner stream, so the entry goes into the nested archive.
            ArchiveActionUtils.WriteEntry(m_action.ZipOut, 
                                          archive,
                                          entry,
                                          directory,
                                          m_pipeDelegate);
        }
    }
}
