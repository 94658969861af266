/*
 * Rewrites a converted backup in three passes over XML files: ProcessContent, then ProcessInfos,
 * then PostProcess. ProcessContent streams the main dump, turns each content cid into a reference
 * to a zip file and returns the archive actions that build those zips. ProcessInfos cuts each
 * object's subtree out of an info file into its own info file under the root directory, then
 * repeats on that new file, optionally writing .discovered marker files. PostProcess copies a file
 * again and URL-decodes certificate parts. The passes share m_readerContext, the mail actions that
 * a mailsystem cid creates for later mailbox and autoresponder cids, and m_fileSizes, which
 * CollectSize and Rollback read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using zalnotor.Actions;
using psaobsolete;
using psacommon;
using System.Web;

namespace zalnotor
{
    /// <summary>
    /// One instance carries state from one pass to the next and from one call to the next: the
    /// webuser counter, the mail actions and the map of written files. Using the same instance for
    /// every file of one dump keeps generated names distinct and lets Rollback see every info file
    /// written.
    /// </summary>
    internal class LateProcesser
    {
        /// <summary>
        /// Chooses which special element handlers processElement applies. ProcessContent replaces
        /// limit, cron and vdirs, and PostProcess decodes certificate parts. ProcessInfos has no
        /// handlers, so it only copies start tags and attributes.
        /// </summary>
        public enum ElementProcessStage
        {
            ProcessContent,
            ProcessInfos,
            PostProcess
        }

        /// <summary>
        /// Appended by appendZipSuffix to every generated zip name and by processInfos to every
        /// info file name, so files produced from one dump share the same suffix.
        /// </summary>
        private readonly string m_dumpTimeStamp;
        /// <summary>
        /// Keys written by writeContext (lastElementName, lastText, lastDomainName,
        /// lastSubDomainName, lastDomType, lastWebUserName, lastSappPrefix, lastSappName). A value
        /// stays until a later node overwrites it, so addCids and getContentFilePath read the most
        /// recent one seen. ExtractContextInfo logs and returns null on a missing key, while direct
        /// indexing throws KeyNotFoundException.
        /// </summary>
        private IDictionary<string, string> m_readerContext;
        /// <summary>
        /// Maps a full file path to its size. processInfos adds every info file it writes, and
        /// callers can add other files through SetFileSize. CollectSize sums the entries under a
        /// directory, and Rollback deletes every key.
        /// </summary>
        private IDictionary<string, long> m_fileSizes = new Dictionary<string, long>();
        /// <summary>
        /// Keeps webuser home zip names distinct within this instance: the first webuser gets
        /// converted_webuser_home_0, the next converted_webuser_home_1, and so on.
        /// </summary>
        private int m_webusercount;
        private string m_rootDir;

        /// <summary>
        /// Created when a mail cid sits directly under mailsystem. Later mailbox cids add their
        /// files to this same action, so the mailsystem cid must be processed before any mailbox
        /// cid, or those calls have no action to add to.
        /// </summary>
        private SubpathArchiveAction m_mailsystemIndependentContentAction;
        /// <summary>
        /// Same pattern as the mail action but for attaches: a mailsystem-level cid creates it, and
        /// autoresponders cids add their files to it afterwards.
        /// </summary>
        private SubpathArchiveAction m_mailsystemAttachmentsContentAction;
        /// <summary>
        /// Path and zip names saved from the mailsystem-level cids. Mailbox and autoresponder cids
        /// reuse them, so their output cids point at the shared zip instead of one of their own.
        /// </summary>
        private string m_contentPath;
        private string m_mailContentFilename;
        private string m_attachmentsContentFilename;

        /// <summary>
        /// Shared archive stream. processCronElement and processVdirsElement move it to a recorded
        /// entry position before reading, so its position after either call is whatever that
        /// entry's read left.
        /// </summary>
        private ZipInputStream m_zip;
        /// <summary>
        /// Entry name to recorded stream position, looked up by the file name that cron and vdirs
        /// elements carry.
        /// </summary>
        private Dictionary<string, Converter.ZipEntryCache> m_entriesPositions;

        public LateProcesser(string dumpTimeStamp, string rootDir, ZipInputStream zip,
            Dictionary<string, Converter.ZipEntryCache> entriesPositions)
        {
            m_dumpTimeStamp = dumpTimeStamp;
            m_rootDir = rootDir;
            m_readerContext = new Dictionary<string, string>();
            m_zip = zip;
            m_entriesPositions = entriesPositions;
        }

        /// <summary>
        /// Copies from to to node by node. Each switch case advances the reader itself, and a false
        /// Read ends the method. Content elements are loaded whole, split and rewritten, and each
        /// cid adds an archive action to actions. Other elements push a name and an optional
        /// descriptor on the way in and pop them at their end tag, so the stacks always describe
        /// the open ancestors. actions is assigned before the first Read, so an empty input returns
        /// an empty list.
        /// </summary>
        public void ProcessContent(string from, string to, out List<IArchiveAction> actions)
        {
            // Cleared per call so domain or text values from an earlier file cannot leak into
            // names built for this one.
            m_readerContext = new Dictionary<string, string>();

            using (XmlReader reader = XmlReader.Create(from))
            using (XmlTextWriter writer = new XmlTextWriter(to, Encoding.UTF8))
            {
                writer.Formatting = Formatting.Indented;
                // PathFromRoot of the innermost open described element. It becomes each cid's path
                // attribute and the directory part of each action's zip target, and it is empty
                // when no described element is open.
                string currentPath = "";

                actions = new List<IArchiveAction>();
                Stack<ReaderObjectDescriptor> descriptors = new Stack<ReaderObjectDescriptor>();
                Stack<string> elementNames = new Stack<string>();

                // An input with no nodes returns with nothing written.
                if (!reader.Read())
                {
                    return;
                }

                while (!reader.EOF)
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            if (reader.Name == "content")
                            {
                                #region content CID
                                //it is possible for complete <vault> element may appers in backup, that include all subscriptions

                                XmlDocument mainCids = new XmlDocument();
                                // ReadOuterXml moves the reader past the end of the content
                                // element, so this branch does not call Read and the loop goes on
                                // with the next node.
                                mainCids.LoadXml(reader.ReadOuterXml());

                                // A snapshot is iterated because createPhostingCid appends clones
                                // next to the original cid. Walking the live selection could visit
                                // those clones again and split them a second time.
                                foreach (XmlNode cid in CloneNodesList(mainCids.SelectNodes("//cid")))
                                {
                                    // Name of the innermost open element other than content, for
                                    // example phosting or mailbox. splitCids and getCidType both
                                    // choose their case by it.
                                    string lastElementName = "";
                                    if (elementNames.Count > 0)
                                    {
                                        lastElementName = elementNames.Peek();
                                    }

                                    // Null means the cid is kept as it is. Otherwise the list
                                    // holds clones that createPhostingCid already appended beside
                                    // the original.
                                    IList<XmlNode> splitedCids = splitCids(cid, lastElementName);

                                    if (splitedCids == null)
                                    {
                                        processCid(cid, currentPath, lastElementName, descriptors, actions);
                                    }
                                    else
                                    {
                                        //cid uses the whole hosting filesystem, which doesn't contain subdirs or subscriptions
                                        //and we need to split cid structure, for having single dir in every zip file

                                        cid.ParentNode.RemoveChild(cid);
                                        // The original was removed after createPhostingCid had
                                        // read its arcname, so only the per-directory clones
                                        // remain in the document and reach the output.
                                        foreach (XmlNode splitedCid in splitedCids)
                                        {
                                            processCid(splitedCid, currentPath, lastElementName, descriptors, actions);
                                        }
                                    }
                                }

                                // Writes the content element as changed by processCid, including
                                // the zip file name appended to each content-file, plus any split
                                // clones.
                                mainCids.WriteContentTo(writer);
                                #endregion
                            }
                            else
                            {

                                // Stack.ToArray lists the top first, so the descriptor reader
                                // receives the innermost ancestor at index 0.
                                ReaderObjectDescriptor descriptor = ReaderObjectDescriptor.Read(reader,
                                    new List<ReaderObjectDescriptor>(descriptors.ToArray()));
                                // Returns to the element node in case the descriptor read left the
                                // reader on an attribute. IsEmptyElement and Name below must be
                                // read from the element itself.
                                reader.MoveToElement();
                                // Empty elements produce no EndElement node, and the end tags of
                                // limit, cron and vdirs are passed by processElement and the Read
                                // below, so their names are never pushed. This keeps the push and
                                // pop of names balanced.
                                if (!reader.IsEmptyElement && reader.Name != "limit" && reader.Name != "cron" && reader.Name != "vdirs")
                                {
                                    elementNames.Push(reader.Name);
                                }

                                // Writes the start tag with its attributes. For limit, cron and
                                // vdirs it writes a whole replacement element and consumes the
                                // original's content instead.
                                processElement(reader, writer, descriptor, ElementProcessStage.ProcessContent);

                                // Runs after processElement so lastElementName names this element
                                // when its text arrives, and so domain, subdomain and webuser
                                // names are recorded for the cids inside it.
                                writeContext(reader);

                                // Like its name, an empty element's descriptor is not pushed, since
                                // no EndElement would pop it.
                                if (descriptor != null && !reader.IsEmptyElement)
                                {
                                    descriptors.Push(descriptor);
                                    // Children now build their paths under this object.
                                    currentPath = descriptor.PathFromRoot;
                                }

                                if (!reader.Read())
                                {
                                    return;
                                }
                            }
                            break;
                        // The end tag is recorded first so the sapp-prefix and sapp-name values
                        // are stored before addCids needs them. addCids may write an extra content
                        // element that must fall inside the element being closed, which is why it
                        // runs before WriteEndElement.
                        case XmlNodeType.EndElement:
                            writeContext(reader);
                            IArchiveAction rootCidContent = addCids(reader, currentPath, writer);
                            if (rootCidContent != null)
                            {
                                actions.Add(rootCidContent);
                            }
                            

                            // Closes the element opened by processElement. Empty elements and the
                            // three replaced elements never reach this point, because their start
                            // tags pushed nothing.
                            writer.WriteEndElement();

                            // Matches the push made at the start tag.
                            elementNames.Pop();
                            // A non-null result means this end tag belongs to an element whose
                            // descriptor was pushed. It is popped, and currentPath falls back to
                            // the parent's path, or to empty at the top level.
                            ReaderObjectDescriptor descriptorEnd = ReaderObjectDescriptor.Read(
                                reader, false, new List<ReaderObjectDescriptor>(descriptors.ToArray()));
                            if (descriptorEnd != null)
                            {
                                descriptors.Pop();
                                currentPath = descriptors.Count > 0 ? descriptors.Peek().PathFromRoot : string.Empty;
                            }
                            if (!reader.Read())
                            {
                                return;
                            }
                            break;
                        case XmlNodeType.Text:
                        case XmlNodeType.CDATA:
                            // CDATA is written as plain text. The text of a password element is
                            // decrypted before it is written.
                            // writeContext records lastElementName before any text node is
                            // reached.
                            if (m_readerContext["lastElementName"] == "password")
                            {
                                // For a text node, reader.Name is empty, so the writeContext call
                                // below resets lastElementName to an empty string. That is why the
                                // password check runs before it.
                                writer.WriteString(DecryptPassword(reader.Value));
                            }
                            else
                            {
                                writer.WriteString(reader.Value);
                            }

                            writeContext(reader);

                            if (!reader.Read())
                            {
                                return;
                            }
                            break;
                        // Whitespace, comments, processing instructions and the declaration are
                        // skipped without being written; the indented writer lays out the output
                        // on its own.
                        default:
                            if (!reader.Read())
                            {
                                return;
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Values without the prefix pass through unchanged. Otherwise the rest of the string is
        /// Base64-decoded, which throws FormatException on invalid Base64, and the array is passed
        /// to psa.decryptLegacy8xPasswords. The same array is then read as UTF-16 little-endian
        /// text (Encoding.Unicode), so the result depends on what that call leaves in it.
        /// </summary>
        private static string DecryptPassword(string password)
        {
            const string prefix = "$enc$";
            if (!password.StartsWith(prefix))
            {
                // it can be a hashed password check value, leave it as is
                return password;
            }

            byte[] enc = Convert.FromBase64String(password.Substring(prefix.Length));
            psa.decryptLegacy8xPasswords(enc);

            return Encoding.Unicode.GetString(enc);
        }

        /// <summary>
        /// Returns null for an empty stack instead of letting Peek throw InvalidOperationException.
        /// </summary>
        private static ReaderObjectDescriptor GetlastDescriptor(Stack<ReaderObjectDescriptor> descriptors)
        {
            if (descriptors.Count == 0)
            {
                return null;
            }
            return descriptors.Peek();
        }

        /// <summary>
        /// Keeps the context that later steps read. Every node overwrites lastElementName,
        /// including text, whose name is empty. Start tags of domain, subdomain and webuser store
        /// their name attribute. lastDomType remembers whether a domain or a subdomain was opened
        /// most recently.
        /// </summary>
        private void writeContext(XmlReader reader)
        {
            m_readerContext["lastElementName"] = reader.Name;
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    switch (reader.Name)
                    {
                        case "domain":
                            m_readerContext["lastDomainName"] = GetAttribute(reader, "name");
                            m_readerContext["lastDomType"] = "domain";
                            break;

                        case "subdomain":
                            m_readerContext["lastSubDomainName"] = GetAttribute(reader, "name");
                            m_readerContext["lastDomType"] = "subdomain";
                            break;

                        case "webuser":
                            m_readerContext["lastWebUserName"] = GetAttribute(reader, "name");
                            break;

                    }
                    break;
                case XmlNodeType.EndElement:
                    switch (reader.Name)
                    {
                        // Copies the most recent text seen, which for a non-empty sapp-prefix
                        // element is its own text, because the end tag follows that text directly.
                        case "sapp-prefix":
                            m_readerContext["lastSappPrefix"] = m_readerContext["lastText"];
                            break;
                        case "sapp-name":
                            m_readerContext["lastSappName"] = m_readerContext["lastText"];
                            break;
                    }
                    break;
                case XmlNodeType.Text:
                case XmlNodeType.CDATA:
                    // Text and CDATA both count as the latest text.
                    m_readerContext["lastText"] = reader.Value;
                    break;
            }
        }

        /// <summary>
        /// Called at every end tag, and acts only on webuser and sapp-installed. For those it
        /// writes a generated content/cid element inside the closing element and returns an action
        /// that archives a directory of the hosting tree. Every other end tag, or a missing context
        /// value, gives null and nothing is written.
        /// </summary>
        private IArchiveAction addCids(XmlReader reader, string currentPath, XmlWriter writer)
        {
            switch (reader.Name)
            {
                case "webuser":
                    string webuserName = ExtractContextInfo("lastWebUserName");
                    if (webuserName == null)
                    {
                        return null;
                    }

                    // With counter 0 and timestamp T this gives converted_webuser_home_0_T.zip.
                    // The counter is raised right after, so the next webuser gets _1.
                    string zipFile = appendZipSuffix(String.Format("converted_webuser_home_{0}", m_webusercount), null);
                    m_webusercount++;
                    // The source directory is relative: for webuser w in domain d it is
                    // d/web_users/w, joined with the platform separator by Path.Combine.
                    string realPath = Path.Combine(Path.Combine(ExtractContextInfo("lastDomainName"), "web_users"), webuserName);

                    createCid(writer, currentPath, "webuser_home", zipFile);

                    // The zip is placed under currentPath, the same path written into the cid, so
                    // the cid and the archive refer to the same location.
                    return ArchiveActionCreator.Create(realPath, true, Path.Combine(currentPath, zipFile));
                case "sapp-installed":
                    string sappPrefix = ExtractContextInfo("lastSappPrefix");
                    if (sappPrefix == null)
                    {
                        return null;
                    }
                    string domainPath = "";
                    string type = ExtractContextInfo("lastDomType");
                    if (type == null)
                    {
                        return null;
                    }
                    // A domain uses its own directory. A subdomain resolves to d/subdomains/s
                    // using the last domain and subdomain names seen. Any other value is logged
                    // and no cid is written.
                    switch (type)
                    {
                        case "domain":
                            domainPath = ExtractContextInfo("lastDomainName");
                            break;
                        case "subdomain":
                            domainPath = Path.Combine(ExtractContextInfo("lastDomainName"), Path.Combine("subdomains", ExtractContextInfo("lastSubDomainName")));
                            break;
                        default:
                            Log.Write(LogType.error, string.Format("Unexpected dom type {0}", type));
                            return null;
                    }


                    // For prefix p and timestamp T the source is domainPath/vault_scripts/p and
                    // the zip converted_sapp-scripts_p_T.zip.
                    string realPath2 = Path.Combine(Path.Combine(domainPath, "vault_scripts"), sappPrefix);
                    string zipFile2 = appendZipSuffix("converted_sapp-scripts", sappPrefix);

                    createCid(writer, currentPath, "sapp-scripts", zipFile2);

                    return ArchiveActionCreator.Create(realPath2, true, Path.Combine(currentPath, zipFile2));
                
            }

            return null;
        }

        /// <summary>
        /// Makes a missing key a logged error with a null result, which callers treat as "write
        /// nothing".
        /// </summary>
        private string ExtractContextInfo(string name)
        {
            if (!m_readerContext.ContainsKey(name))
            {
                Log.Write(LogType.error, string.Format("No variable '{0}' in context", name));
                return null;
            }
            return m_readerContext[name];
        }

        /// <summary>
        /// Writes &lt;content&gt;&lt;cid type
        /// path&gt;&lt;content-file&gt;name&lt;/content-file&gt;&lt;/cid&gt;&lt;/content&gt; at the
        /// writer's current position, which is inside the element being closed.
        /// </summary>
        private void createCid(XmlWriter writer, string path, string type, string fileName)
        {
            writer.WriteStartElement("content");
            writer.WriteStartElement("cid");
            writer.WriteAttributeString("type", type);
            writer.WriteAttributeString("path", path);
            
            writer.WriteElementString("content-file", fileName);

            writer.WriteEndElement();
            writer.WriteEndElement();

        }

        /// <summary>
        /// Copies the selection into a list so the document can be changed while the list is
        /// walked.
        /// </summary>
        private IEnumerable<XmlNode> CloneNodesList(XmlNodeList xmlNodeList)
        {
            List<XmlNode> ret = new List<XmlNode>(xmlNodeList.Count);
            foreach (XmlNode child in xmlNodeList)
            {
                ret.Add(child);
            }
            return ret;
        }

        /// <summary>
        /// A cid whose first description is a single dump of a whole hosting area is replaced by
        /// one clone per fixed subdirectory: seven for phosting, two for anonftp, and seven under
        /// subdomains/name for a subdomain. The suffixes match the EndsWith tests in getCidType, so
        /// each clone later gets its own type, such as docroot or ftp_pub. Any other case returns
        /// null.
        /// </summary>
        private IList<XmlNode> splitCids(XmlNode cid, string lastElementName)
        {
            // Only this cid's own content-file decides whether it is split.
            XmlNode contentDescr = cid.SelectSingleNode("./content-file");
            if (contentDescr == null)
            {
                return null;
            }
            XmlNode first = contentDescr.SelectSingleNode("./*");
            if (first == null)
            {
                return null;
            }

            switch (lastElementName)
            {
                case "phosting":
                    if (first.Name == "dump")
                    {

                        List<XmlNode> cids = new List<XmlNode>();
                        cids.Add(createPhostingCid(cid, "httpdocs"));
                        cids.Add(createPhostingCid(cid, "httpsdocs"));
                        cids.Add(createPhostingCid(cid, "cgi-bin"));
                        cids.Add(createPhostingCid(cid, "private"));
                        cids.Add(createPhostingCid(cid, "statistics\\anon_ftpstat"));
                        cids.Add(createPhostingCid(cid, "statistics\\ftpstat"));
                        cids.Add(createPhostingCid(cid, "statistics\\webstat"));
                        return cids;
                    }
                    break;
                case "anonftp":
                    if (first.Name == "dump")
                    {
                        List<XmlNode> cids = new List<XmlNode>();
                        cids.Add(createPhostingCid(cid, "anon_ftp/pub"));
                        cids.Add(createPhostingCid(cid, "anon_ftp/incoming"));
                        return cids;
                    }
                    break;
                case "subdomain":
                    if (first.Name == "dump")
                    {
                        List<XmlNode> cids = new List<XmlNode>();
                        // Indexed directly. writeContext stored lastSubDomainName when the
                        // enclosing subdomain start tag was read.
                        string pathPrefix = Path.Combine("subdomains", m_readerContext["lastSubDomainName"]);
                        cids.Add(createPhostingCid(cid, Path.Combine(pathPrefix, "httpdocs")));
                        cids.Add(createPhostingCid(cid, Path.Combine(pathPrefix, "httpsdocs")));
                        cids.Add(createPhostingCid(cid, Path.Combine(pathPrefix, "cgi-bin")));
                        cids.Add(createPhostingCid(cid, Path.Combine(pathPrefix, "private")));
                        cids.Add(createPhostingCid(cid, Path.Combine(pathPrefix, "statistics\\anon_ftpstat")));
                        cids.Add(createPhostingCid(cid, Path.Combine(pathPrefix, "statistics\\ftpstat")));
                        cids.Add(createPhostingCid(cid, Path.Combine(pathPrefix, "statistics\\webstat")));
                        return cids;
                    }
                    break;
            }

            return null;
        }

        /// <summary>
        /// Deep-clones the cid, sets the clone's arcname to the original arcname joined with name,
        /// and appends the clone to the original's parent so it is written with the content
        /// element. If either arcname is missing, the error is logged and the clone is returned
        /// without being attached, so it is processed but never written.
        /// </summary>
        private XmlNode createPhostingCid(XmlNode cid, string name)
        {

            XmlNode cidClone = cid.Clone();
            // The arcname on the original is read, and the clone's arcname gets the subdirectory
            // appended. For example, "dom" with "httpdocs" becomes "dom\\httpdocs".
            XmlNode arcnameNode = cid.SelectSingleNode("./content-file/dump/@arcname");
            if (arcnameNode == null)
            {
                Log.Write(LogType.error, "Attribute 'arcname' not found on descendants of element 'cid'");
                return cidClone;
            }
            XmlNode arcName = cidClone.SelectSingleNode("./content-file/dump/@arcname");
            if (arcName == null)
            {
                Log.Write(LogType.error, "Attribute 'arcname' not found on descendants of new element 'cid'");
                return cidClone;
            }
            arcName.Value = Path.Combine(arcnameNode.Value, name);

            cid.ParentNode.AppendChild(cidClone);

            return cidClone;
        }

        /// <summary>
        /// Handles one cid. It returns early when there is no content-file or it has no child
        /// descriptions. Otherwise it works out the type, sets the path attribute, and either
        /// creates a new archive action or adds items to a mailsystem action. Finally it appends
        /// the zip file name as text to content-file. getContentFilePath reads
        /// lastDescriptor.FileName, so a described ancestor must be open.
        /// </summary>
        private void processCid(
            XmlNode cid, string currentPath, string lastElementName, Stack<ReaderObjectDescriptor> descriptors, 
            List<IArchiveAction> actions)
        {
            // if cid has no content - skip
            XmlNode contentFileNode = cid.SelectSingleNode("./content-file");

            if (contentFileNode == null)
            {
                return; 
            }

            XmlNodeList contentDescriptions = contentFileNode.SelectNodes("./*");


            if (contentDescriptions.Count == 0)
            {
                return;
            }

            // Maps each listed file name to whether it is a directory. Descriptions without a
            // usable name are left out.
            Dictionary<string, bool> extractContentDescription = LateProcesser.extractContentDescription(contentDescriptions);
            ReaderObjectDescriptor lastDescriptor = null;
            if (descriptors.Count > 0)
            {
                lastDescriptor = descriptors.Peek();
            }
            // An enclosing element that determines the type overrides the cid's own type
            // attribute. Otherwise the existing attribute, which may be absent and so null, is
            // kept.
            string cidType = getCidType(contentDescriptions, lastElementName);
            if (cidType != null)
            {
                setCidType(cid, cidType);
            }
            else
            {
                cidType = cid.Attributes["type"] != null ? cid.Attributes["type"].Value : null;
            }

            // For example, descriptor file name dom, type docroot and timestamp T give
            // dom_docroot_T.zip.
            string toZipFile = getContentFilePath(lastDescriptor, cidType, null);

            ArchiveAction toZipContent = null;
            switch (cidType)
            {
                case "web-app":
                    setCidPath(currentPath, cid);

                    // Each listed file is added below under a new name: app-name plus .war, placed
                    // in the same directory as the listed file.
                    toZipContent = ArchiveActionCreator.Create(Path.Combine(currentPath, toZipFile));

                    foreach (string relativeFilePath in extractContentDescription.Keys)
                    {
                        string src = Path.Combine(Path.GetDirectoryName(relativeFilePath),
                                                                   cid.Attributes["app-name"].Value + ".war");

                        toZipContent.AddItem(new RenamedArchiveActionItem(toZipContent,
                                                                          extractContentDescription[relativeFilePath],
                                                                          relativeFilePath, src));
                    }

                    // Removed only after the loop, which needs it for every item, so the output
                    // cid no longer carries app-name. The cid must have this attribute for the
                    // loop above to work.
                    cid.Attributes.Remove(cid.Attributes["app-name"]);
                    break;
                case "mailnative":
                case "mailmsg":
                    switch (lastElementName)
                    {
                        case "mailsystem":
                            m_mailsystemIndependentContentAction =
                                SubpathArchiveActionCreator.Create(Path.Combine(currentPath, toZipFile));
                            toZipContent = m_mailsystemIndependentContentAction;

                            m_contentPath = currentPath;
                            m_mailContentFilename = toZipFile;

                            setCidPath(m_contentPath, cid);
                            cid.Attributes["type"].Value = "domainmail";
                            break;
                        case "mailbox":
                            List<ReaderObjectDescriptor> objectDescriptors = new List<ReaderObjectDescriptor>(
                                descriptors.ToArray());
                            string mailAddress = string.Format("{0}@{1}", objectDescriptors[0].ObjectName,
                                                               objectDescriptors[1].ObjectName);
                            foreach (string relativeFilePath in extractContentDescription.Keys)
                            {
                                m_mailsystemIndependentContentAction.AddItem(mailAddress,
                                                                             extractContentDescription[
                                                                                 relativeFilePath], relativeFilePath);
                            }

                            // Adds MailMigrator.xml with an empty subpath to the shared mail
                            // action on every mailbox cid.
                            m_mailsystemIndependentContentAction.AddItem("", false, "MailContent/MailMigrator.xml");

                            setCidPath(m_contentPath, cid);
                            // No new action is made here, because toZipContent stays null. The
                            // text appended below names the mailsystem zip, and the path is the
                            // mailsystem's path, so every mailbox cid points at the shared
                            // archive.
                            toZipFile = m_mailContentFilename;

                            break;
                        default:

                            throw new ConverterFatalException(ConverterErrorCodes.WrongXmlStructure,
                                                              string.Format("Unexpected placment of '{0}' cid: {1}",
                                                                            cidType, lastElementName));
                    }
                    break;
                case "attaches":
                    switch (lastElementName)
                    {
                        case "mailsystem":
                            m_mailsystemAttachmentsContentAction =
                                SubpathArchiveActionCreator.Create(Path.Combine(currentPath, toZipFile));
                            toZipContent = m_mailsystemAttachmentsContentAction;

                            m_contentPath = currentPath;
                            m_attachmentsContentFilename = toZipFile;

                            setCidPath(m_contentPath, cid);
                            break;
                        case "autoresponders":
                            List<ReaderObjectDescriptor> objectDescriptors = new List<ReaderObjectDescriptor>(
                                descriptors.ToArray());
                            // Built the same way as the mailbox address: innermost descriptor name
                            // @ parent descriptor name.
                            string mailAddress = string.Format("{0}@{1}", objectDescriptors[0].ObjectName,
                                                               objectDescriptors[1].ObjectName);
                            foreach (string relativeFilePath in extractContentDescription.Keys)
                            {
                                m_mailsystemAttachmentsContentAction.AddItem(mailAddress,
                                                                             extractContentDescription[
                                                                                 relativeFilePath], relativeFilePath);
                            }

                            setCidPath(m_contentPath, cid);
                            // Like mailbox cids, autoresponder cids reuse the mailsystem attaches
                            // zip name and add no action of their own.
                            toZipFile = m_attachmentsContentFilename;

                            break;
                        default:

                            throw new ConverterFatalException(ConverterErrorCodes.WrongXmlStructure,
                                                              string.Format("Unexpected placment of 'attaches' cid: {0}",
                                                                            lastElementName));
                    }
                    break;
                default:
                    setCidPath(currentPath, cid);

                    // The whole name-to-isDir map goes to one archive placed at currentPath/zip
                    // name.
                    toZipContent = ArchiveActionCreator.Create(extractContentDescription, Path.Combine(currentPath, toZipFile));

                    break;
            }

            if (toZipContent != null)
            {
                actions.Add(toZipContent);
            }

            // The file name is added as a text node after the existing description children, so
            // content-file keeps them and now also names its zip.
            contentFileNode.AppendChild(contentFileNode.OwnerDocument.CreateTextNode(toZipFile));
        }

        /// <summary>
        /// Builds FileName[_sappName]_cidType[_custom]_timestamp.zip. With FileName dom, type
        /// sapp-distrib, sapp name wp and timestamp T this gives dom_wp_sapp-distrib_T.zip. A null
        /// cidType joins as an empty string, which gives dom__T.zip.
        /// </summary>
        private string getContentFilePath(ReaderObjectDescriptor lastDescriptor, string cidType, string custom)
        {
            string contentFilePath = lastDescriptor.FileName;

            if (cidType == "sapp-distrib")
            {
                // The sapp name is taken from the most recent sapp-name end tag. If there is none,
                // only an info entry is logged and the name is built without it.
                if (!m_readerContext.ContainsKey("lastSappName") || string.IsNullOrEmpty(m_readerContext["lastSappName"]))
                {
                    Log.Write(LogType.info, "Unable to determine sapp name for cid of type sapp-distrib");
                }
                else
                {
                    contentFilePath = contentFilePath + "_" + m_readerContext["lastSappName"];
                }
            }

            contentFilePath = contentFilePath + "_" + cidType;

            return appendZipSuffix(contentFilePath, custom);
        }

        /// <summary>
        /// For example ("converted_sapp-scripts", "p") gives converted_sapp-scripts_p_T.zip, and a
        /// null or empty custom leaves out that part and its underscore.
        /// </summary>
        private string appendZipSuffix(string ret, string custom)
        {
            if (!string.IsNullOrEmpty(custom))
            {
                ret = ret + "_" + custom;
            }
            ret = ret + "_" + m_dumpTimeStamp;
            ret += ".zip";
            return ret;
        }

        #region Cid processing

        /// <summary>
        /// The cast needs an element node. Cids selected by //cid or cloned from them are elements.
        /// </summary>
        private static void setCidType(XmlNode cid, string cidType)
        {
            ((XmlElement) cid).SetAttribute("type", cidType);
        }

        private static void setCidPath(string path, XmlNode cid)
        {
            ((XmlElement)cid).SetAttribute("path", path);
        }

        /// <summary>
        /// Picks a cid type from the enclosing element. Hosting areas are recognised by the arcname
        /// suffix of the first description, and the tests run in order: anon_ftpstat is checked
        /// before ftpstat, because a name ending in anon_ftpstat also ends in ftpstat. A null
        /// result lets processCid keep the cid's own type attribute. processCid returns before
        /// calling this on an empty list, so index 0 exists.
        /// </summary>
        private string getCidType(XmlNodeList contentDescriptions, string lastElementName)
        {
            XmlNode first = null;
            switch (lastElementName)
            {
                case "webapp":
                    return "web-app";
                case "sb-reseller":
                    return "sb-reseller";
                case "sb-domain":
                    return "sb-domain";
                case "skin":
                    return "skin";
                case "subdomain":
                case "phosting":
                    first = contentDescriptions[0];
                    if (first.Name == "dump")
                    {
                        XmlAttribute arcname = first.Attributes["arcname"];
                        if (arcname != null)
                        {
                            if (arcname.Value.EndsWith("httpdocs")) return "docroot";
                            if (arcname.Value.EndsWith("httpsdocs")) return "docroot_ssl";
                            if (arcname.Value.EndsWith("anon_ftpstat")) return "anon_ftpstat";
                            if (arcname.Value.EndsWith("ftpstat")) return "ftp_stat";
                            if (arcname.Value.EndsWith("webstat")) return "webstat";
                            if (arcname.Value.EndsWith("cgi-bin")) return "cgi";
                            if (arcname.Value.EndsWith("private")) return "private";
                        }
                        // A dump with an unrecognised or missing arcname is logged and gets no
                        // derived type.
                        Log.Write(LogType.info, "Content description is malformed: " + first.OuterXml);
                        return null;
                    }
                    // An errordocs description marks error documents. Other non-dump descriptions
                    // fall out of the switch and return null.
                    if (first.Name == "errordocs") return "error_docs";
                    break;
                case "anonftp":
                    first = contentDescriptions[0];
                    if (first.Name == "dump")
                    {
                        XmlAttribute arcname = first.Attributes["arcname"];
                        if (arcname != null)
                        {
                            if (arcname.Value.EndsWith("anon_ftp/pub")) return "ftp_pub";
                            if (arcname.Value.EndsWith("anon_ftp/incoming")) return "ftp_incoming";
                        }
                    }
                    Log.Write(LogType.info, "Content description is malformed: " + first.OuterXml);
                    break;
                case "sapp-package":
                    return "sapp-distrib";
                case "sapp-installed":
                    return "sapp-scripts";
            }
            return null;
        }

        /// <summary>
        /// A dump entry is a directory only when type is directory, and its name is the arcname
        /// attribute. Any other description is a file named by its file attribute, or else by its
        /// inner text. Empty names are dropped. Dictionary.Add throws ArgumentException on a
        /// repeated name, so names within one content-file must be distinct.
        /// </summary>
        private static Dictionary<string, bool> extractContentDescription(XmlNodeList contentDescriptions)
        {
            Dictionary<string, bool> ret = new Dictionary<string, bool>();

            foreach (XmlNode item in contentDescriptions)
            {
                string filename = string.Empty;
                bool isDir;
                if (item.Name == "dump")
                {
                    XmlAttribute type = item.Attributes["type"];
                    isDir = type != null && type.Value == "directory";
                    XmlAttribute arcname = item.Attributes["arcname"];
                    if (arcname == null)
                    {
                        Log.Write(LogType.error, "Attribute 'arcname' not found");

                    }
                    else
                    {
                         filename = arcname.Value;                       
                    }
                }
                else
                {
                    isDir = false;
                    XmlAttribute fileAttr = item.Attributes["file"];
                    filename = fileAttr != null ? fileAttr.Value : item.InnerText;
                }
                if (!string.IsNullOrEmpty(filename))
                {
                    ret.Add(filename, isDir);
                }
            }
            return ret;   
        }

        #endregion

        /// <summary>
        /// Starts the recursion. The empty root name means the first described group found is
        /// extracted, and the empty parent path means the prefix check below matches any object
        /// path.
        /// </summary>
        public void ProcessInfos(string infoXmlFilename, bool createDiscovered)
        {
            processInfos(infoXmlFilename, string.Empty, string.Empty, createDiscovered);
        }

        /// <summary>
        /// Walks one info file with a stack of open descriptors. An element whose descriptor needs
        /// an info XML and whose group differs from rootName, the group this file already
        /// describes, is copied to its own file. That file is
        /// rootDir/objectPath/FileName_info_T.xml, wrapped in migration-dump, with cid paths made
        /// relative. Its size is recorded and the method runs again on the new file, so deeper
        /// objects are extracted level by level.
        /// </summary>
        private void processInfos(string infoXmlFilename, string rootName, string parentPath, bool createDiscovered)
        {
            using (XmlReader reader = XmlReader.Create(infoXmlFilename))
            {
                Stack<ReaderObjectDescriptor> descriptors = new Stack<ReaderObjectDescriptor>();
                if (!reader.Read())
                {
                    return;
                }

                bool discoveredCreated = false;

                while (!reader.EOF)
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:

                            ReaderObjectDescriptor descriptor = ReaderObjectDescriptor.Read(reader,
                                                                                            descriptors.ToArray());
                            // An empty element has no EndElement to pop its descriptor.
                            if (descriptor != null && !reader.IsEmptyElement)
                            {
                                descriptors.Push(descriptor);
                            }

                            if (descriptor != null && descriptor.NeedInfoXml)
                            {
                                // At most one discovered directory per info file. It is created on
                                // the first described element, beside the file and named after the
                                // file without its extension.
                                if (createDiscovered && !discoveredCreated)
                                {
                                    createDiscoveredDirectory(descriptor, Path.GetDirectoryName(infoXmlFilename),
                                        Path.GetFileNameWithoutExtension(infoXmlFilename));
                                    discoveredCreated = true;
                                }
                                if (descriptor.GroupDir != rootName)
                                {
                                    string objectRelativePath = descriptor.PathFromRoot;
                                    string innerPath =
                                        Path.Combine(descriptor.GroupDir, descriptor.ObjectDir);

                                    // Example: parentPath resellers/r1/clients/c1 and object path
                                    // clients/c1/domains/d1 with innerPath domains/d1. The old
                                    // prefix is clients/c1, the new prefix is what precedes it in
                                    // parentPath (resellers/r1), and the result is
                                    // resellers/r1/clients/c1/domains/d1. The arithmetic assumes
                                    // parentPath ends with the old prefix.
                                    if (!objectRelativePath.StartsWith(parentPath))
                                    {
                                        //need prefix correction
                                        string oldPrefix = objectRelativePath.Substring(0, objectRelativePath.Length - innerPath.Length).TrimEnd('/', '\\');
                                        string newPrefix = parentPath.Substring(0,
                                                                                parentPath.Length -
                                                                                oldPrefix.Length).TrimEnd('/', '\\');

                                        objectRelativePath = Path.Combine(newPrefix, objectRelativePath);
                                    }

                                    string infoDirPath = Path.Combine(m_rootDir, objectRelativePath);
                                    if (!Directory.Exists(infoDirPath))
                                    {
                                        Directory.CreateDirectory(infoDirPath);
                                    }

                                    // Another info file for the same object and timestamp gets the
                                    // same name, so it would overwrite the earlier one.
                                    string infoFileName = descriptor.FileName + "_info_" + m_dumpTimeStamp;

                                    string infoFilePath = Path.Combine(infoDirPath, infoFileName + ".xml");

                                    using (
                                        var origInfoReader = reader.ReadSubtree()
                                        )
                                    using (XmlTextWriter writer = new XmlTextWriter(infoFilePath, Encoding.UTF8))
                                    {
                                        writer.Formatting = Formatting.Indented;
                                        writer.WriteStartDocument();

                                        writer.WriteStartElement("migration-dump");
                                        writer.WriteAttributeString("agent-name", "pre9-backup-converter");
                                        writer.WriteAttributeString("dump-version", "9.0");
                                        writer.WriteAttributeString("dump-original-version", "8.6");

                                        // The subtree reader yields only this element. When it is
                                        // disposed, the outer reader is left on this element's end
                                        // tag, and nested objects inside it are handled by the
                                        // recursive call instead of this loop.
                                        changePaths(origInfoReader,
                                                    writer, innerPath);

                                        writer.WriteEndElement();
                                    }

                                    FileInfo finfo = new FileInfo(infoFilePath);
                                    // Recorded so CollectSize counts the file and Rollback can
                                    // delete it.
                                    m_fileSizes[infoFilePath] = finfo.Length;

                                    processInfos(infoFilePath, descriptor.GroupDir, objectRelativePath, createDiscovered);
                                }
                            }

                            // After a subtree copy the reader already stands on the end tag.
                            // Reading again would skip it, and the EndElement case would never pop
                            // this element's descriptor.
                            if (reader.NodeType != XmlNodeType.EndElement)
                            {
                                if (!reader.Read())
                                {
                                    return;
                                }
                            }
                            break;
                        case XmlNodeType.EndElement:

                            ReaderObjectDescriptor descriptorEnd = ReaderObjectDescriptor.Read(reader, false,
                                                                                               new List
                                                                                                   <ReaderObjectDescriptor>
                                                                                                   (descriptors.ToArray()));
                            // Only an end tag whose element produced a descriptor pops, which
                            // mirrors the push for non-empty described elements above.
                            if (descriptorEnd != null)
                            {
                                descriptors.Pop();
                            }

                            if (!reader.Read())
                            {
                                return;
                            }
                            break;
                        default:
                            if (!reader.Read())
                            {
                                return;
                            }
                            break;
                    }
                }

                
            }
        }

        /// <summary>
        /// Copies fromPath to toPath. Certificate parts are URL-decoded and other elements are
        /// copied with their attributes; comments and whitespace are dropped. There is no Read
        /// before the loop: the reader starts on node type None, and the default case performs the
        /// first Read.
        /// </summary>
        public void PostProcess(string fromPath, string toPath)
        {
            using (XmlReader reader = XmlReader.Create(fromPath))
            using (XmlTextWriter writer = new XmlTextWriter(toPath, Encoding.UTF8))
            {
                writer.Formatting = Formatting.Indented;
                writer.WriteStartDocument();

                while (!reader.EOF)
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            reader.MoveToElement();
                            // A null descriptor means no guid attribute is added in this pass.
                            processElement(reader, writer, null, ElementProcessStage.PostProcess);

                            if (!reader.Read())
                            {
                                return;
                            }
                            break;
                        case XmlNodeType.EndElement:

                            // Closes an element opened by processElement. Certificate elements
                            // never get here, because ReadString leaves the reader on their end
                            // tag and the Read above moves past it.
                            writer.WriteEndElement();

                            if (!reader.Read())
                            {
                                return;
                            }
                            break;
                        case XmlNodeType.Text:
                        case XmlNodeType.CDATA:
                            writer.WriteString(reader.Value);

                            if (!reader.Read())
                            {
                                return;
                            }
                            break;
                        default:
                            if (!reader.Read())
                            {
                                return;
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Creates an empty marker file named guid_name in rootDir/.discovered, creating the
        /// directory first if needed.
        /// </summary>
        private void createRootDiscoveredItem(string guid, string name)
        {
            string discoveredDir = Path.Combine(m_rootDir, ".discovered");
            if (!Directory.Exists(discoveredDir))
            {
                Directory.CreateDirectory(discoveredDir);
            }

            string itemDir = Path.Combine(discoveredDir, guid + "_" + name);
            createFile(itemDir);
        }

        /// <summary>
        /// Under dir/.discovered/backupName it creates empty files whose names carry values: owner,
        /// owner type, GUID when the descriptor has one, object id and size. The matching root
        /// marker is added only when a GUID exists. Existing markers are kept as they are.
        /// </summary>
        private void createDiscoveredDirectory(ReaderObjectDescriptor elementDescriptor, string dir, string backupName)
        {
            string discoveredDir = Path.Combine(dir, ".discovered");
            if (!Directory.Exists(discoveredDir))
            {
                Directory.CreateDirectory(discoveredDir);
            }

            discoveredDir = Path.Combine(discoveredDir, backupName);
            if (!Directory.Exists(discoveredDir))
            {
                Directory.CreateDirectory(discoveredDir);
            }

            string ownerFile = Path.Combine(discoveredDir, "owner_00000000-0000-0000-0000-000000000000");
            createFile(ownerFile);

            string ownerTypeFile = Path.Combine(discoveredDir, "ownertype_server");
            createFile(ownerTypeFile);

            string guidFile;
            if (!string.IsNullOrEmpty(elementDescriptor.ObjectGuid))
            {
                guidFile = Path.Combine(discoveredDir, "GUID_" + elementDescriptor.ObjectGuid);
                createFile(guidFile);
            }

            string objectIdFile = Path.Combine(discoveredDir, "objectid_" + elementDescriptor.ObjectGuidName);
            createFile(objectIdFile);

            // The size counts only files registered through SetFileSize or written here that lie
            // under dir.
            string sizeFile = Path.Combine(discoveredDir, "size_" + CollectSize(dir));
            // For example, entries dir/a.zip of 100 bytes and dir/sub/b.xml of 50 bytes give
            // size_150.
            createFile(sizeFile);

            if (!string.IsNullOrEmpty(elementDescriptor.ObjectGuid))
            {
                createRootDiscoveredItem(elementDescriptor.ObjectGuid, elementDescriptor.ObjectGuidName);
            }
        }


        /// <summary>
        /// Registers a file written elsewhere so its size counts toward a discovered size and
        /// Rollback deletes it. A later call for the same path replaces the size.
        /// </summary>
        public void SetFileSize(string path, long size)
        {
            m_fileSizes[path] = size;
        }

        /// <summary>
        /// Matching on dir plus a separator keeps files in a sibling such as dir2 out of the total,
        /// while files in subdirectories of dir are still counted.
        /// </summary>
        private long CollectSize(string dir)
        {
            long ret = 0;
            foreach (var fileSize in m_fileSizes)
            {
                if (fileSize.Key.StartsWith(dir + Path.DirectorySeparatorChar))
                {
                    ret += fileSize.Value;
                }
            }
            return ret;
        }

        /// <summary>
        /// Creates a zero-length file and leaves an existing file untouched. Only its name carries
        /// information.
        /// </summary>
        private static void createFile(string path)
        {
            if (!File.Exists(path))
            {
                using (File.OpenWrite(path))
                {
                    
                }
            }
        }

        /// <summary>
        /// Copies a subtree to writer. Each cid is loaded whole and its path is made relative to
        /// pathPrefix, with / and \ treated alike when comparing. Other elements go through
        /// processElement, and all other nodes are copied by WriteNode, which also moves the reader
        /// on. Example: prefix domains/d1 and path domains/d1/site become site, and a path equal to
        /// the prefix becomes empty.
        /// </summary>
        private void changePaths(XmlReader reader, XmlWriter writer, string pathPrefix)
        {
            if (!reader.Read())
            {
                return;
            }
            while (!reader.EOF)
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        if (reader.Name == "cid")
                        {
                            XmlDocument doc = new XmlDocument();
                            // ReadOuterXml moves the reader past the cid, so no Read follows in
                            // this branch.
                            doc.LoadXml(reader.ReadOuterXml());

                            XmlAttribute pathAttr = doc.DocumentElement.Attributes["path"];
                            // A cid without a path attribute is logged and left out of the output,
                            // since WriteRaw runs only in the else branch.
                            if (pathAttr == null)
                            {
                                Log.Write(LogType.error, "Attribute 'path' not found on element 'cid'");
                            }
                            else
                            {
                                string fullPath = pathAttr.Value;

                                if (fullPath.Replace('\\', '/').StartsWith(pathPrefix.Replace('\\', '/')))
                                {
                                    // Skips the prefix and the separator after it. When the path
                                    // is exactly the prefix, prefixEnd is past the end and the
                                    // path becomes empty.
                                    int prefixEnd = pathPrefix.Length + 1;
                                    if (prefixEnd > fullPath.Length)
                                    {
                                        pathAttr.Value = "";
                                    }
                                    else
                                    {
                                        pathAttr.Value = fullPath.Substring(prefixEnd, fullPath.Length - prefixEnd);
                                    }
                                }

                                // Written raw, so this cid keeps its own compact serialization
                                // instead of the writer's indentation.
                                writer.WriteRaw(doc.OuterXml);
                            }
                        }else
                        {
                            processElement(reader, writer, null, ElementProcessStage.ProcessInfos);

                            if (!reader.Read())
                            {
                                return;
                            }
                        }
                        break;
                    default:
                        writer.WriteNode(reader, false);
                        break;
                }
            }
        }

        private static string GetAttribute(XmlReader reader, string name)
        {
            return GetAttribute(reader, name, false);
        }

        /// <summary>
        /// The lookup goes to XmlUtils.GetAttribute with the required flag, and the one-argument
        /// overload always passes false.
        /// </summary>
        private static string GetAttribute(XmlReader reader, string name, bool required)
        {
            return XmlUtils.GetAttribute(reader, name, required);
        }


        #region Element processing

        /// <summary>
        /// A stage-specific handler writes the whole element and consumes its content, and then no
        /// end tag is expected from the caller. Otherwise the start tag and attributes are written.
        /// An empty element has no EndElement node, so it is closed here; non-empty elements are
        /// closed by the caller at their end tag.
        /// </summary>
        private void processElement(
            XmlReader reader, XmlWriter writer, ReaderObjectDescriptor elementDescriptor, ElementProcessStage stage)
        {
            string elementName = reader.Name;
            if (stage == ElementProcessStage.ProcessContent)
            {
                switch (elementName)
                {
                    case "limit":
                        ProcessLimit(reader, writer, elementDescriptor);
                        return;
                    case "cron":
                        processCronElement(reader, writer, elementDescriptor);
                        return;
                    case "vdirs":
                        processVdirsElement(reader, writer, elementDescriptor);
                        return;
                }
            }
            if (stage == ElementProcessStage.PostProcess)
            {
                switch (elementName)
                {
                    case "certificate-data":
                    case "signing-request":
                    case "ca-certificate":
                    case "private-key":
                        ProcessCertificatePart(reader, writer, elementDescriptor);
                        return;
                }
            }
            
            writer.WriteStartElement(elementName);
            ProcessAttributes(reader, writer, elementDescriptor);
            if (reader.IsEmptyElement)
            {
                writer.WriteEndElement();
            }
        }

        private void processCronElement(XmlReader reader, XmlWriter writer, ReaderObjectDescriptor elementDescriptor)
        {
            // ReadString takes the file name and leaves the reader on the cron end tag, so the
            // caller's next Read moves past the element. No end tag is written for it.
            string innerFileName = reader.ReadString();
            // A missing entry is logged and nothing is written for the element, which ReadString
            // has already consumed, so it drops out of the output.
            if (!m_entriesPositions.ContainsKey(innerFileName))
            {
                Log.Write(LogType.warning, string.Format("Unable to find sheduler tasks file {0}", innerFileName));
                return;
            }

            // Positions the shared stream on the named entry before reading. Disposing a
            // StreamReader closes its stream, and the reader below is never disposed, so m_zip
            // stays open for later entries.
            m_zip.Position = m_entriesPositions[innerFileName].position;
            m_zip.ResetEntry();
            m_zip.GetNextEntry(false);

            // The entry is read as text and re-encoded as UTF-8 before Base64, so characters
            // outside ASCII are kept.
            string stringData = new StreamReader(m_zip).ReadToEnd();
            // The replacement cron element holds the entry's text as Base64 of UTF-8 bytes. The
            // original element's attributes are not copied.
            writer.WriteElementString(
                "cron", Convert.ToBase64String(Encoding.UTF8.GetBytes(stringData)));
        }

        private void processVdirsElement(XmlReader reader, XmlWriter writer, ReaderObjectDescriptor elementDescriptor)
        {
            // The archive entry is named by the file attribute of the vdirs element.
            string innerFileName = reader.GetAttribute("file");
            if (!m_entriesPositions.ContainsKey(innerFileName))
            {
                Log.Write(LogType.warning,
                          string.Format("Unable to virtual directories file {0} in archive", innerFileName));
                return;
            }

            m_zip.Position = m_entriesPositions[innerFileName].position;
            m_zip.ResetEntry();
            m_zip.GetNextEntry(false);

            new StreamReader(m_zip).ReadToEnd();

            writer.WriteStartElement("virtual-directories");
            // WriteNode copies the vdirs node with its attributes through a subtree reader, which
            // leaves the reader on the element's last node for the caller's next Read.
            using (XmlReader vdirs = reader.ReadSubtree())
            {
                // The output is a virtual-directories element wrapping a full copy of the original
                // vdirs element, with its attributes and children.
                writer.WriteNode(vdirs, true);
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Replaces the element with one of the same name whose text is URL-decoded; '+' becomes a
        /// space and %XX sequences become characters. Attributes are not copied. If decoding
        /// throws, the raw text is written and an info entry is logged. ReadString leaves the
        /// reader on the end tag, so PostProcess's next Read passes it.
        /// </summary>
        private static void ProcessCertificatePart(XmlReader reader, XmlWriter writer, ReaderObjectDescriptor elementDescriptor)
        {
            string elName = reader.Name;
            string certPart = reader.ReadString();
            try
            {
                certPart = HttpUtility.UrlDecode(certPart);
            }
            catch (Exception ex)
            {
                Log.Write(LogType.info, string.Format(
                    "Unable to url decode content of element '{1}'{0}" +
                    "Error info:{0}" +
                    "{2}", 
                    Environment.NewLine, elName, ex));
            }

            writer.WriteElementString(elName, certPart);
            
            reader.MoveToElement();
        }

        /// <summary>
        /// Writes a limit element that keeps only its name attribute and its text. An expiration
        /// value is converted from Unix seconds to a yyyy-MM-dd date; 86400, for example, lands one
        /// day after the epoch start. A missing name, an unparsable number or a negative value
        /// leaves the element out entirely. The number is parsed with the current culture.
        /// </summary>
        private static void ProcessLimit(
            XmlReader reader, XmlWriter writer, ReaderObjectDescriptor elementDescriptor)
        {
            if(!reader.MoveToFirstAttribute())
            {
                Log.Write(LogType.info, "Unable to move to limit attributes");
                return;
            }
            // GetAttribute reads by name from the whole element, even though the reader is
            // positioned on the first attribute.
            string attrName = reader.GetAttribute("name");
            if (attrName == null)
            {
                Log.Write(LogType.info, "Name attribute for limit element not found");
                return;
            }

            if (!reader.MoveToElement())
            {
                Log.Write(LogType.info, "Unable to move back to limit element");
                return;
            }


            string elName = reader.Name;
            // ReadString leaves the reader on the end tag, so ProcessContent's next Read moves
            // past it and never pushes or pops anything for limit.
            string limitValue = reader.ReadString();

            if (attrName == "expiration")
            {
                double expTimeUnix;
                if (!double.TryParse(limitValue, out expTimeUnix))
                {
                    Log.Write(LogType.info, string.Format("Unable to convert expiration '{0}' to timestamp", limitValue));
                    return;
                }
                if (expTimeUnix < 0)
                {
                    return;
                }
                DateTime expTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                expTime = expTime.AddSeconds(expTimeUnix);
                limitValue = expTime.ToString("yyyy-MM-dd");
            }

            writer.WriteStartElement(elName);

            writer.WriteAttributeString("name", attrName);
            writer.WriteString(limitValue);
            
            writer.WriteEndElement();

        }

        /// <summary>
        /// Copies every attribute. When the descriptor has an XsdGuid and the element has no guid
        /// attribute, it adds guid with the descriptor's ObjectGuid; elements without attributes
        /// get it too. MoveToElement returns the reader to the element because IsEmptyElement is
        /// false on an attribute node, and processElement checks it next.
        /// </summary>
        private static void ProcessAttributes(XmlReader reader, XmlWriter writer, ReaderObjectDescriptor elementDescriptor)
        {
            bool guidPresent = false;

            if (reader.MoveToFirstAttribute())
            {
                do
                {
                    if (reader.Name == "guid")
                    {
                        guidPresent = true;
                    }

                    writer.WriteAttributeString(reader.Name, reader.Value);
                }
                while (reader.MoveToNextAttribute());

                if (!guidPresent && elementDescriptor != null && !string.IsNullOrEmpty(elementDescriptor.XsdGuid))
                {
                    Log.Write(LogType.debug, string.Format("Write guid {0} for {1}{2}", elementDescriptor.ObjectGuid, elementDescriptor.GroupDir, elementDescriptor.ObjectGuidName));
                    writer.WriteAttributeString("guid", elementDescriptor.ObjectGuid);
                }

                reader.MoveToElement();
            }
            else if (elementDescriptor != null && !string.IsNullOrEmpty(elementDescriptor.XsdGuid))
            {
                Log.Write(LogType.debug, string.Format("Write guid {0} for {1}", elementDescriptor.ObjectGuid, elementDescriptor.ObjectGuidName));
                writer.WriteAttributeString("guid", elementDescriptor.ObjectGuid);
            }
        }

        #endregion

        /// <summary>
        /// Deletes each file recorded in m_fileSizes: the info files processInfos wrote and any
        /// registered through SetFileSize. Each failure is logged and the loop goes on to the next
        /// file. Directories, discovered marker files and the map entries themselves are left as
        /// they are.
        /// </summary>
        public void Rollback()
        {
            foreach (var pair in m_fileSizes)
            {
                try
                {
                    if (File.Exists(pair.Key))
                    {
                        File.Delete(pair.Key);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(LogType.info, ex);
                }

            }

        }
    }
}
