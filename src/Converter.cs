/*
 * Converts a zipped backup into a new-format backup. Main parses the command line, normalizes the
 * source and destination paths and a dump time stamp, and runs a Converter inside a using block so
 * its temporary files are removed afterwards. Run reads info.xml from the source archive, rejects
 * versions below 8.6, optionally hands the XML to an external hook command, and passes the result
 * to ConvertTo9. ConvertTo9 chains XSLT passes and LateProcesser steps through temporary files,
 * writes the converted info XML into the destination, and then Repack copies selected archive
 * entries into new zip files. Every temporary path is registered in m_filesToDelete, which Dispose
 * empties unless debug mode is on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Xsl;
using ICSharpCode.SharpZipLib.Zip;
using psaobsolete;

using psacommon;

namespace zalnotor
{
    class Converter : IDisposable
    {
        /// <summary>
        /// Code pages assigned to the library-wide ZipConstants.DefaultCodePage before an archive
        /// is opened. 65001 is the Windows code page number for UTF-8, and 0 selects the system's
        /// default ANSI code page.
        /// </summary>
        public enum CodePage
        {
            ANSI = 0,
            UTF8 = 65001
        }
        private string m_from;
        private string m_to;
        private string m_dumpTimeStamp;
        /// <summary>
        /// Temporary files created during conversion, keyed by path, each with a short description
        /// that Dispose logs in debug mode instead of deleting the file. Add throws on a duplicate
        /// path, so every registration uses a freshly generated name.
        /// </summary>
        private Dictionary<string, string> m_filesToDelete = new Dictionary<string, string>();
        /// <summary>
        /// Set by Run when info.xml holds mail dumps whose content type is not independent; Main
        /// turns it into a message and a distinct exit code.
        /// </summary>
        private bool m_isNativeMailContentSkipped;

        /// <summary>
        /// Returns 0 on success and ConverterErrorCodes.NativeMailContentSkipped when conversion
        /// finished but mail content was dropped. For a ConverterException it returns that
        /// exception's Code, and UnknownError for any other exception.
        /// </summary>
        private static int Main(string[] args)
        {
          try
          {
            CmdArgsParser parser = new CmdArgsParser(args);
            // With no arguments at all, or with --help, only the usage text is printed and the
            // exit code is 0.
            if (parser.Count == 0 || parser.Contains("--help"))
            {
              Usage();
              return 0;
            }
            // --getdumptimestamp prints the current stamp without a newline and exits without
            // converting anything.
            if (parser.Contains("--getdumptimestamp"))
            {
              Console.Write(GetDumpTimeStamp());
              return 0;
            }

            // Force is static and is read by every later ExceptionsProcesser.ProcessException
            // call, so it has to be set before the converter runs.
            ExceptionsProcesser.Force = parser.Contains("--force");
            string from = parser["--source"];
            if(null != from)
            {
              // Trailing quotes are trimmed and forward slashes become the system's separator, so
              // on Windows "C:/a//b\"" becomes C:\a\b, while the leading \\ of a share path
              // stays. The result is not checked for null before it is opened or combined.
              from = Regex.Replace(from.TrimEnd('"').Replace('/', Path.DirectorySeparatorChar), @"(?<=.)\\\\", @"\");
            }
            // The destination gets the same quote trimming and separator normalization as the
            // source.
            string to = parser["--destination"];
            if(null != to)
            {
              to = Regex.Replace(to.TrimEnd('"').Replace('/', Path.DirectorySeparatorChar), @"(?<=.)\\\\", @"\");
            }
            // An empty --dumptimestamp value falls back to the current time, the same as omitting
            // the option.
            string dumpTimeStamp = "";
            if(parser.Contains("--dumptimestamp"))
            {
              dumpTimeStamp = parser["--dumptimestamp"].TrimEnd('"');
            }
            if(String.IsNullOrEmpty(dumpTimeStamp))
            {
              dumpTimeStamp = GetDumpTimeStamp();
            }

            // A stamp given as a file name loses its .xml suffix. For example,
            // --dumptimestamp=abc.xml yields the info file name converted_info_abc.xml rather than
            // one ending in .xml.xml.
            if (dumpTimeStamp.EndsWith(".xml")) {
                dumpTimeStamp = dumpTimeStamp.Substring(0, dumpTimeStamp.Length - 4);
            }

            // Console output of the log is switched off during conversion; both catch blocks
            // switch it back on before writing the failure.
            Log.OutToConsole = false;
            string dumpFile = null;
            bool isNativeMailContentSkipped = false;
            // The using block disposes the converter, and with it the temporary files, even when
            // Run throws; the exception then reaches the catch blocks below.
            using (Converter converter = new Converter(from, to, dumpTimeStamp))
            {
              // The hook command is optional. createDiscovered is true unless --migration-mode is
              // given, and that option also selects the short output below.
              dumpFile = converter.Run(parser.Contains("--hook") ? parser["--hook"] : null,
                                       parser.Contains("--exclude-server"),
                                       !parser.Contains("--migration-mode"));
              isNativeMailContentSkipped = converter.IsNativeMailContentSkipped;
            }

            if(!parser.Contains("--migration-mode"))
            {
                Console.WriteLine("The backup file was converted to the Panel 9 format. The resulting archive's file name is \"{0}\"", dumpFile);
                if(isNativeMailContentSkipped)
                {
                    Console.WriteLine("Mail content was excluded from converted backup because it is in unsupported format. To keep mail content you have to create backup with 'dump restored to any mail server' mode.");
                }
                string comment = string.Empty;
                if (parser.Contains("--validate"))
                {
                    Console.WriteLine("The option \"--validate\" you were trying to use is no longer supported by the pre9-backup-convert utility; However, the option \"-validate\" is supported by the pre10-backup-convert utility.");
                    comment = "-validate";
                }
                // The follow-up command line is built from the product root setting and from the
                // destination joined with the returned file name; --validate only changes the text
                // appended to it.
                Console.WriteLine(@"To convert the resulting backup file to the Panel {0} format, issue the following command:", psa.getInstance()["PRODUCT_VERSION"]);
                Console.WriteLine("\"{0}\" --convert -source \"{1}\" {2}", Path.Combine(psa.getInstance()["PRODUCT_ROOT_D"],"admin\\bin\\pre10-backup-convert.exe"), Path.Combine(to, dumpFile), comment);
            }
            else
            {
              // Migration mode prints only the name of the created file, on its own line after a
              // fixed header.
              Console.WriteLine("Created dump:");
              Console.WriteLine(dumpFile);
            }
            // Skipped mail content gives a nonzero exit code even though the conversion finished
            // and its output was printed.
            if (isNativeMailContentSkipped)
            {
              return ConverterErrorCodes.NativeMailContentSkipped;
            }
            return 0;
          }
          catch (ConverterException e)
          {
            Log.OutToConsole = true;
            Log.Write(LogType.LOG_EXCEPTION, e);
            return e.Code;
          }
          catch (Exception e)
          {
            Log.OutToConsole = true;
            Log.Write(LogType.LOG_EXCEPTION, e);
            return ConverterErrorCodes.UnknownError;
          }
        }

        /// <summary>
        /// Meaningful only after Run has returned; it is false before Run or when no such mail dump
        /// was found.
        /// </summary>
        public bool IsNativeMailContentSkipped
        {
            get
            {
                return m_isNativeMailContentSkipped;
            }
        }

        /// <summary>
        /// Lists only the source, destination and force options, not the other options Main
        /// accepts.
        /// </summary>
        private static void Usage()
        {
            Console.WriteLine("Usage: ");
            Console.WriteLine("--source=<path>       - path to source dump");
            Console.WriteLine("--destination=<path>  - path to destination directory");
            Console.WriteLine("--force               - do not stop conversion process if errors are encountered");
        }
        /// <summary>
        /// Returns only the file name of the converted info XML, which sits in the destination
        /// directory; Main prints it and joins it with the destination path.
        /// </summary>
        private string Run(string hook, bool excludeServer, bool createDiscovered)
        {
            try
            {
                // The source file stays open for the whole conversion because ConvertTo9 and
                // Repack reuse the same ZipInputStream and seek it to cached entry offsets.
                using (FileStream srcFile = File.OpenRead(m_from))
                {
                    // UTF8 is set as the library's default code page before any entry name is
                    // read; the setting also affects every archive opened afterwards in the
                    // process.
                    ZipInputStream lookupArchive = OpenZip(srcFile, CodePage.UTF8);
                    ZipHelper.LocateEntry(lookupArchive, "info.xml");
                    XmlDocument doc = new XmlDocument();
                    // A null resolver keeps the loader from fetching DTDs or external entities
                    // named in info.xml.
                    doc.XmlResolver = null;
                    doc.Load(lookupArchive);

                    // A psaversion of 8.6.0 passes because Version(8,6,0) compares greater than
                    // Version(8,6). A file without that attribute counts as 6.5 and is rejected
                    // with DeprecatedDumpVersion.
                    Version dumpVersion = GetVersion(doc);
                    if(dumpVersion < new Version(8,6))
                    {
                        throw new ConverterException(ConverterErrorCodes.DeprecatedDumpVersion, "Converting dumps from Zalnotor version less than 8.6 is deprecated");
                    }
                    // The loaded XML is saved to a temporary file because the later XSLT passes
                    // and the hook work on file paths, not on the in-memory document.
                    string _1stPass = GetTempFileName();
                    m_filesToDelete.Add(_1stPass, "Converted to 8.6");
                    doc.Save(_1stPass);

                    // True when any mail element whose contentType is not independent contains a
                    // dump child. Mail elements with no contentType attribute do not match,
                    // because comparing an empty attribute set is false in XPath.
                    m_isNativeMailContentSkipped = doc.SelectNodes("//mail[@contentType != 'independent']/dump").Count > 0;
                    string resultPath;
                    if(!String.IsNullOrEmpty(hook))
                    {
                        // Both spellings of each placeholder are replaced: $src$ and $source$ by
                        // the current XML, $dst$ and $destination$ by a new temporary file. For a
                        // hook "tool $src$ $dst$", the command receives those two paths, and the
                        // file the hook writes becomes the input of ConvertTo9.
                        resultPath = GetTempFileName();
                        m_filesToDelete.Add(resultPath, "After hooks");
                        hook = hook.Replace("$src$", _1stPass);
                        hook = hook.Replace("$source$", _1stPass);
                        hook = hook.Replace("$dst$", resultPath);
                        hook = hook.Replace("$destination$", resultPath);
                        if (PSAConfig.DebugMode)
                        {
                            Log.Write(LogType.LOG_DEBUG, string.Format("Starting hook: {0}", hook));
                        }
                        ExecUtils.execUtil("", hook);
                        _1stPass = resultPath;
                    }

                    // The already open archive stream is passed on, so entries can be copied
                    // without reopening the source.
                    string resultDump = ConvertTo9(_1stPass, lookupArchive, m_to, excludeServer, createDiscovered);
                    return Path.GetFileName(resultDump);
                }
            }
            catch (ConverterFatalException)
            {
                throw;
            }
            catch (Exception e)
            {
                ExceptionsProcesser.ForceFatalException(e);
                throw;
            }

        }

        /// <summary>
        /// Uses the DumpTempDir setting and falls back to the TEMP environment variable when
        /// reading that setting throws; the failure is logged at debug level.
        /// </summary>
        private static string GetTemporaryFolder()
        {
            try
            {
                return psa.getInstance()["DumpTempDir"];
            }
            catch (System.Exception ex)
            {
                Log.Write(LogType.LOG_DEBUG,ex);
                return Environment.GetEnvironmentVariable("TEMP");
            }
        }

        /// <summary>
        /// Creates the temporary folder if needed before generating a name in it; callers register
        /// the returned path in m_filesToDelete themselves.
        /// </summary>
        public static string GetTempFileName()
        {
            string dir = GetTemporaryFolder();
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            return psacommon.FileUtils.generateTempFileName(dir, "tmp");
        }

        /// <summary>
        /// The returned stream does not own srcFile, so closing it leaves the file to the caller's
        /// using block.
        /// </summary>
        private static ZipInputStream OpenZip(FileStream srcFile, CodePage codePage)
        {
            ZipConstants.DefaultCodePage = (int)codePage;
            ZipInputStream archive = new ZipInputStream(srcFile);
            archive.IsStreamOwner = false;
            return archive;
        }

        /// <summary>
        /// A version string that Version cannot parse throws here, and Run then turns that into a
        /// fatal error.
        /// </summary>
        private static Version GetVersion(XmlDocument doc)
        {
            Version result = new Version(6,5);
            if (doc.DocumentElement.HasAttribute("psaversion"))
            {
                result = new Version(doc.DocumentElement.GetAttribute("psaversion"));
            }
            return result;
        }

        /// <summary>
        /// The stamp is ten digits: two each for year, month, day, hour and minute, in local time.
        /// It becomes part of the info file name.
        /// </summary>
        private static string GetDumpTimeStamp()
        {
            return DateTime.Now.ToString("yyMMddHHmm");
        }

        private static void TransformSiteApps(XmlDocument doc)
        {
            SiteAppsTransformer transformer = new SiteAppsTransformer();
            transformer.Transform(doc);
        }

        /// <summary>
        /// Stores the already normalized paths and the stamp; nothing is opened until Run.
        /// </summary>
        private Converter(string from, string to, string dumpTimeStamp)
        {
            m_from = from;
            m_to = to;
            m_dumpTimeStamp = dumpTimeStamp;
        }

        /// <summary>
        /// Runs the XML through a fixed chain of passes, each writing a new registered temporary
        /// file: two link-resolving passes, migration-dump-convert.xsl,
        /// LateProcesser.ProcessContent, then the embedded content stylesheet and the autoresponder
        /// transformer on an in-memory document. PostProcess writes the final info XML into the
        /// destination, and Repack builds the output archives from the actions that ProcessContent
        /// returned. On failure, Rollback is called and the archives produced so far are deleted
        /// before the exception propagates.
        /// </summary>
        private string ConvertTo9(string xmlPath, ZipInputStream archive, string destinationDir, bool excludeServer, bool createDiscovered)
        {
            string _1pass = ResolveLinks(xmlPath);

            string _2pass = GetTempFileName();
            m_filesToDelete.Add(_2pass, "After migration-dump-convert.xsl");
            XsltArgumentList xsltParams = new XsltArgumentList();
            // The stylesheet receives exclude-server as a boolean parameter in the empty
            // namespace.
            xsltParams.AddParam("exclude-server", "", excludeServer);
            // Passing false loads the stylesheet as a file under the product root's PMM directory
            // instead of as an embedded resource.
            ApplyXSLTTransformation(_1pass,
                                    _2pass,
                                    "migration-dump-convert.xsl",
                                    false,
                                    xsltParams);

            if (!Directory.Exists(destinationDir))
            {
                Directory.CreateDirectory(destinationDir);
            }

            // Entry offsets and attributes are read from the central directory once, before
            // LateProcesser receives them and before Repack seeks to individual entries.
            Dictionary<string, ZipEntryCache> entriesPositions = readEntries(archive);
            LateProcesser lateProcesser = new LateProcesser(m_dumpTimeStamp, destinationDir, archive, entriesPositions);

            string _3pass = GetTempFileName();
            m_filesToDelete.Add(_3pass, "Afer LateProcessor");
            List<Actions.IArchiveAction> actions;
            // ProcessContent also yields the archive actions; Repack later writes one output zip
            // per action.
            lateProcesser.ProcessContent(_2pass, _3pass, out actions);

            string _4pass = GetTempFileName();
            m_filesToDelete.Add(_4pass, "After content.xsl");
            XmlDocument doc = new XmlDocument();
            doc.Load(_3pass);
            // The stylesheet and the autoresponder transformer both replace doc's contents in
            // place, so their order matters: the autoresponder step sees the output of
            // content.xsl.
            ApplayXSLTransformation("zalnotor.xsl.content.xsl", doc, null);
            applyAutorespondersTransformation(doc);
            doc.Save(_4pass);

            // The info XML is written straight into the destination rather than into a registered
            // temporary file, so Dispose does not remove it.
            string infoPath = Path.Combine(destinationDir, GetInfoXmlName());
            lateProcesser.PostProcess(_4pass, infoPath);

            // The info file's size is recorded before Repack; each archive's size is recorded
            // after it, once that file is closed.
            FileInfo fileInfo = new FileInfo(infoPath);
            lateProcesser.SetFileSize(infoPath, fileInfo.Length);
            // Initialized here so the rollback loop always has a dictionary. As an out argument,
            // this is the same variable Repack fills, so files Repack started before a fatal
            // failure are listed for deletion as well.
            IDictionary<string, long> sizes = new Dictionary<string, long>();
            try
            {
                // Without --force, ProcessException turns any other error into
                // ConverterFatalException, which the outer catch then handles. With --force, the
                // error is only logged and the method returns the info path as if it had
                // succeeded.
                try
                {
                    Repack(archive, entriesPositions, destinationDir, actions, out sizes);
                    foreach(string key in sizes.Keys)
                    {
                      lateProcesser.SetFileSize(key, sizes[key]);
                    }
                    lateProcesser.ProcessInfos(infoPath, createDiscovered);
                }
                catch (ConverterFatalException)
                {
                  throw;
                }
                catch (Exception e)
                {
                    ExceptionsProcesser.ProcessException(e);
                }
            }
            catch (Exception)
            {
                // Rollback and deletion run for any exception reaching this block. A failed delete
                // is only logged, so the remaining files are still tried.
                lateProcesser.Rollback();
                foreach (string filePath in sizes.Keys)
                {
                    try
                    {
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write(LogType.LOG_WARNING, e);
                    }
                }
                throw;
            }

            return infoPath;
        }

        /// <summary>
        /// For the stamp abc, the name is converted_info_abc.xml.
        /// </summary>
        private string GetInfoXmlName()
        {
            return "converted_info_" + m_dumpTimeStamp + ".xml";
        }

        /// <summary>
        /// Writes one zip file per action at rootDir plus the action's DestinationPath, and reports
        /// each file's final size in sizes, keyed by full path. For each action, every cached
        /// source entry is offered to every item of that action, and each item that accepts it gets
        /// the entry re-read from its own offset. A per-item error under --force skips only that
        /// item; an error outside that block ends the remaining actions.
        /// </summary>
        private void Repack(ZipInputStream archive, Dictionary<string, ZipEntryCache> entriesPositions, string rootDir, List<Actions.IArchiveAction> actions, out IDictionary<string, long> sizes)
        {
            sizes = new Dictionary<string, long>();
            ZipEntry entry;
            ZipOutputStream dest;
            bool needRepack;
            try
            {
                // The stream is rewound because Run already read info.xml from it. ResetEntry is
                // needed after every change of position before the next entry is read.
                archive.Position = 0;
                archive.ResetEntry();
                foreach (Actions.IArchiveAction action in actions)
                {
                  string dstName = Path.Combine(rootDir, action.DestinationPath);
                  string dir = Path.GetDirectoryName(dstName);
                  if (!Directory.Exists(dir))
                  {
                    Directory.CreateDirectory(dir);
                  }
                  // A zero size is recorded before the file is created, so the rollback in
                  // ConvertTo9 deletes even a partly written archive.
                  sizes[dstName] = 0;
                  using(FileStream dstFile = File.Create(dstName))
                  using(dest = new ZipOutputStream(dstFile))
                  {
                    // The action's items write through this stream. The action is closed before
                    // the using block disposes the stream and the file.
                    action.ZipOut = dest;
                    foreach (string path in entriesPositions.Keys)
                    {
                      needRepack = false;
                      foreach (Actions.IArchiveActionItem item in action.Items)
                      {
                        // needRepack is overwritten for each item, so items are asked
                        // independently and one entry can be repacked by several items.
                        needRepack = item.RepackNeeded(path, entriesPositions[path].position);
                        if (needRepack)
                        {
                          // A local header does not store external attributes, so they and the
                          // offset are copied back from the central directory data cached in
                          // readEntries.
                          archive.Position = entriesPositions[path].position;
                          archive.ResetEntry();
                          entry = archive.GetNextEntry(false);
                          entry.ExternalFileAttributes = entriesPositions[path].fileAttributes;
                          entry.Offset = entriesPositions[path].position;
                          try
                          {
                            item.RepackItem(archive, entry);
                          }
                          catch (ConverterFatalException)
                          {
                            throw;
                          }
                          catch (ZipException e)
                          {
                            // Zip errors are wrapped with ArchiveRepackError and the entry name;
                            // under --force the loop continues with the next item and entry.
                            ExceptionsProcesser.ProcessException(new ConverterException(ConverterErrorCodes.ArchiveRepackError, string.Format("Zip error in file {0}", entry.Name), e));
                          }
                          catch (Exception e)
                          {
                            ExceptionsProcesser.ProcessException(e);
                          }
                        }
                      }
                    }
                    action.Close();
                  }
                  // The size is taken only after the using block has closed the file, so it covers
                  // everything written.
                  FileInfo fileInfo = new FileInfo(dstName);
                  sizes[dstName] = fileInfo.Length;

                }
            }
            catch (ConverterFatalException)
            {
                throw;
            }
            catch (Exception e)
            {
                // With --force, an error here is only logged and the sizes gathered so far are
                // kept for the caller.
                ExceptionsProcesser.ProcessException(e);
            }
        }

        /// <summary>
        /// Central directory data for one entry: the offset of its local header and its external
        /// file attributes.
        /// </summary>
        internal struct ZipEntryCache
        {
            public long position;
            public int  fileAttributes;
        }
        /// <summary>
        /// Walks the central directory and maps each entry name to its cached data; if a name
        /// occurs twice, the later entry wins.
        /// </summary>
        private static Dictionary<string, ZipEntryCache> readEntries(ZipInputStream archive)
        {
            Dictionary<string, ZipEntryCache> val = new Dictionary<string, ZipEntryCache>();
            ZipEntry entry = archive.GetFirstCentralZipEntry();
            while (null != entry)
            {
                ZipEntryCache entryCache = new ZipEntryCache();
                entryCache.position = entry.Offset;
                entryCache.fileAttributes = entry.ExternalFileAttributes;

                val[entry.Name] = entryCache;
                entry = archive.GetNextCentralZipEntry();
            }
            return val;
        }

        /// <summary>
        /// Runs the embedded refs stylesheet twice, the second time over the first pass's output,
        /// and returns the path of the second result.
        /// </summary>
        private string ResolveLinks(string xmlPath)
        {
            string _1pass = GetTempFileName();
            m_filesToDelete.Add(_1pass, "First iteration if refs.xsl");
            ApplyXSLTTransformation(xmlPath, _1pass, "zalnotor.xsl.refs.xsl", null);

            string _2pass = GetTempFileName();
            m_filesToDelete.Add(_2pass, "Second iteration if refs.xsl");
            ApplyXSLTTransformation(_1pass, _2pass, "zalnotor.xsl.refs.xsl", null);
            return _2pass;
        }

        /// <summary>
        /// Shortcut that loads the stylesheet from the embedded resources.
        /// </summary>
        private void ApplyXSLTTransformation(string from,
                                             string to,
                                             string resource,
                                             XsltArgumentList args)
        {
            ApplyXSLTTransformation(from, to, resource, true, args);
        }

        /// <summary>
        /// Streams one file into another. With CheckCharacters off, the reader skips the checks for
        /// characters outside the XML range. The output is indented UTF-8 with an XML declaration.
        /// </summary>
        private void ApplyXSLTTransformation(string from,
                                             string to,
                                             string resource,
                                             bool internlResource,
                                             XsltArgumentList args)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.CheckCharacters = false;

            using (XmlReader reader = XmlReader.Create(from, settings))
            {
                using (XmlTextWriter writer = new XmlTextWriter(to, System.Text.Encoding.UTF8))
                {
                    writer.Formatting = Formatting.Indented;
                    using (Stream resourceStream = GetResourceStream(resource, internlResource))
                    {
                        writer.WriteStartDocument();
                        ApplayXSLTransformation(resourceStream,
                                                reader,
                                                writer,
                                                args);
                        writer.WriteEndDocument();
                    }
                }
            }
        }

        private void ApplayXSLTransformation(string resource,
                                             XmlDocument doc,
                                             XsltArgumentList args)
        {
            using (Stream resourceStream = GetResourceStream(resource, true))
            {
                ApplayXSLTransformation(resourceStream, doc, args);
            }
        }

        /// <summary>
        /// Transforms doc through a temporary file and then reloads doc from that file, so the
        /// caller's document object holds the result afterwards. The null settings and resolver
        /// keep script and document() disabled and leave imports and includes unresolved.
        /// </summary>
        private void ApplayXSLTransformation(Stream resource,
                                             XmlDocument doc,
                                             XsltArgumentList args)
        {
            XslCompiledTransform xsl = new XslCompiledTransform();
            xsl.Load(new XmlTextReader(resource), null, null);

            string buffer = GetTempFileName();
            m_filesToDelete.Add(buffer, "After transformation from resource");
            // The writer is flushed before the file stream closes, because the writer itself is
            // never disposed.
            using (FileStream tmp = File.OpenWrite(buffer))
            {
              XmlTextWriter writer = new XmlTextWriter(tmp, System.Text.Encoding.UTF8);
              writer.WriteStartDocument();
              xsl.Transform(doc, args, writer);
              writer.WriteEndDocument();
              writer.Flush();
            }

            using (TextReader tmp = new StreamReader(buffer, System.Text.Encoding.UTF8))
            {
                doc.Load(tmp);
            }

        }

        private void ApplayXSLTransformation(string resource,
                                             XmlReader doc,
                                             XmlWriter res,
                                             XsltArgumentList args)
        {
            using (Stream resourceStream = GetResourceStream(resource, true))
            {
                ApplayXSLTransformation(resourceStream, doc, res, args);
            }
        }

        /// <summary>
        /// The caller owns the reader and the writer; this method only compiles the stylesheet and
        /// transforms into them.
        /// </summary>
        private void ApplayXSLTransformation(Stream resource,
                                             XmlReader doc,
                                             XmlWriter res,
                                             XsltArgumentList args)
        {
          XslCompiledTransform xsl = new XslCompiledTransform();
          xsl.Load(new XmlTextReader(resource), null, null);
          xsl.Transform(doc, args, res);
        }

        private void applyAutorespondersTransformation(XmlDocument doc)
        {
          AutorespondersTransformer transformer = new AutorespondersTransformer();
          transformer.Transform(doc);
        }

        /// <summary>
        /// Embedded resources are looked up by their full manifest name, and a missing one throws
        /// ApplicationException. Otherwise the name is treated as a file path under PMM in the
        /// product root and opened for reading.
        /// </summary>
        public static Stream GetResourceStream(string resource, bool internalRes)
        {
            if(internalRes)
            {
                Stream content = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
                if (content == null)
                {
                    throw new ApplicationException(String.Format("Unable to find resource '{0}'", resource));
                }
                return content;
            }

            string externalRes = Path.Combine(Path.Combine(PSAConfig.ProductRootDirectory,"PMM"), resource);
            return File.OpenRead(externalRes);
        }

        /// <summary>
        /// Removes every registered temporary file. In debug mode the files are kept and each is
        /// logged with its description; a failed delete is logged and the loop goes on.
        /// </summary>
        public void Dispose()
        {
            foreach(string path in m_filesToDelete.Keys)
            {
                if(PSAConfig.DebugMode)
                {
                    Log.Write(LogType.LOG_DEBUG, string.Format("Temporary file '{0}' is keeped. Delete it manually. Description: {1}", path, m_filesToDelete[path]));
                }
                else
                {
                  try
                  {
                    if (File.Exists(path))
                    {
                      File.Delete(path);
                    }
                  }
                  catch(Exception exception)
                  {
                    Log.Write(LogType.LOG_DEBUG, string.Format("Unable to delete temporary file '{0}':\n{1}", path, exception));
                  }
                }
            }
        }
    }
}
