/*
 * Reshapes a dump document so that site application packages live in one server-level
 * siteapppackages list, with application items generated for them. Transform runs two phases.
 * First, it moves packages embedded in each siteapp and resolves ref elements, and LinkPkg records
 * each siteapp's package in m_packagesOfSiteApps. Second, it walks clients, creating
 * APSApplicationItem nodes under packages and APSClientApplicationItem nodes under clients, and
 * stamps capp_item_id on every siteapp. A free package gets one item per siteapp, while a
 * commercial package shares a single server item across all clients and a single client item per
 * client. m_doc is set only while Transform runs.
 */
using System.Collections.Generic;
using System.Xml;

namespace zalnotor
{
    /// <summary>Class for convert 9 dump XML to replase table 'applications' to
    /// tables for 10 version</summary>
    internal sealed class SiteAppsTransformer : IXmlDumpTransformer
    {
        /// <summary>
        /// The document being transformed, used by LinkPkg and the item-creating helpers. It is
        /// nulled in finally, so these helpers work only during a Transform call.
        /// </summary>
        private XmlDocument m_doc;
        /// <summary>
        /// Links each siteapp node, by reference, to its resolved package. GetPkgNode reads it in
        /// both phases.
        /// </summary>
        private Dictionary<XmlNode, XmlNode> m_packagesOfSiteApps = new Dictionary<XmlNode, XmlNode>();

        /// <summary>
        /// Main method for XML file transformation
        /// </summary>
        /// <param name="doc">XML file</param>
        public void Transform(XmlDocument doc)
        {
            try
            {
                m_doc = doc;
                // Clearing the map stops a reused instance from carrying links from a previous
                // document.
                m_packagesOfSiteApps.Clear();

                // Requires a psadump root element; the server and siteapppackages containers below
                // it are created on demand.
                XmlNode root = doc.SelectSingleNode("/psadump");
                XmlNode serverNode = root.SelectSingleNode("./server");
                if (serverNode == null)
                {
                    serverNode = doc.CreateElement("server");
                    root.AppendChild(serverNode);
                }

                XmlNode serverpkgs = serverNode.SelectSingleNode("./siteapppackages");
                if (serverpkgs == null)
                {
                    serverpkgs = doc.CreateElement("siteapppackages");
                    serverNode.AppendChild(serverpkgs);
                }

                //Remove all references
                foreach (XmlNode node in GetArrayList(serverpkgs.SelectNodes("./ref")))
                {
                    // The loop iterates a copied list, so removing nodes does not disturb the
                    // selection being walked.
                    serverpkgs.RemoveChild(node);
                }

                // process every site app node in Zalnotor
                foreach (XmlNode saNode in doc.SelectNodes("//siteapp"))
                {
                    // Move package to root of XML
                    foreach (XmlNode pkgNode in GetArrayList(saNode.SelectNodes("./siteapppackage")))
                    {
                        // The package is detached before being appended, so it ends up only in the
                        // server-level list.
                        saNode.RemoveChild(pkgNode);
                        if (serverpkgs != null)
                        {
                            serverpkgs.AppendChild(pkgNode);
                        }
                        // Linking runs after the move, so the whole-document search in LinkPkg
                        // already sees this package in its new place. With several embedded
                        // packages, each link overwrites the last, and the final one wins.
                        LinkPkg(saNode, pkgNode);

                        // Marks the siteapp with the resolved package, which may be a higher
                        // release than the one just moved.
                        MarkSiteAppNode(saNode, GetPkgNode(saNode));
                    }

                    // Link package to site application
                    foreach (XmlNode refPkgNode in GetArrayList(saNode.SelectNodes("./ref[@table='siteapppackages']")))
                    {
                        // The ref element is removed in every case, whether or not it resolves.
                        saNode.RemoveChild(refPkgNode);
                        XmlNode pkgNode;
                        // A reference without a value attribute, or to a package missing from the
                        // dump, is dropped with no package linked.
                        if (refPkgNode.Attributes["value"] != null)
                        {
                            pkgNode = doc.SelectSingleNode(string.Format("//siteapppackage[@id='{0}']",
                                refPkgNode.Attributes["value"].Value));

                            if (pkgNode != null)
                            {
                                LinkPkg(saNode, pkgNode);
                            }
                            // If the referenced package is missing, this re-marks the siteapp with
                            // any package linked earlier, or does nothing if there is none.
                            MarkSiteAppNode(saNode, GetPkgNode(saNode));
                        }
                    }
                }

                string serverItemId;
                string clientItemId;

                {
                    // Shared by every client, so a commercial package gets one server item across
                    // the whole dump.
                    Dictionary<XmlNode, XmlNode> serveritems = new Dictionary<XmlNode, XmlNode>();

                    // Package counter for server app items
                    int idCounter = 0;
                    // Package counter for client app items
                    int cidCounter = 0;

                    // Only siteapps under /psadump/clients/client receive items and a
                    // capp_item_id.
                    foreach (XmlNode clientNode in doc.SelectNodes("/psadump/clients/client"))
                    {
                        Dictionary<XmlNode, XmlNode> clientitems = new Dictionary<XmlNode, XmlNode>();

                        // process all site applications of the client
                        foreach (XmlNode siteAppNode in clientNode.SelectNodes(".//siteapp"))
                        {
                            // Both counters advance on every siteapp, even when no item is created
                            // or a cached item is reused. For example, two siteapps on one
                            // commercial package yield server id "1" twice, and the next new item
                            // gets "3".
                            serverItemId = AddServerItem(siteAppNode, serveritems, (++idCounter).ToString());
                            // The client item points at the server item id. That client item id
                            // then becomes the siteapp's capp_item_id, or "0" when no package is
                            // linked.
                            clientItemId = AddClientItem(siteAppNode, clientNode, clientitems, (++cidCounter).ToString(), serverItemId);

                            ((XmlElement)siteAppNode).SetAttribute("capp_item_id", clientItemId);
                        }
                    }
                }
            }
            finally
            {
                // Runs even when the transform throws, so a failed call leaves no document
                // reference behind.
                m_doc = null;
            }
        }

        /// <summary>
        /// Returns "0" for a siteapp with no linked package. Otherwise it returns the id of a new
        /// item, or of the item cached for a commercial package.
        /// </summary>
        private string AddServerItem(XmlNode siteAppNode, Dictionary<XmlNode, XmlNode> commerceItems, string id)
        {
            XmlNode pkgNode = GetPkgNode(siteAppNode);

            if (pkgNode == null)
            {
                return "0";
            }

            XmlElement serverItemNode = null;

            if (IsPkgFree(pkgNode))
            {
                // Each free package create own application item
                serverItemNode = CreateServerItemNode(pkgNode, id, "true");
            }
            else if (!commerceItems.ContainsKey(pkgNode))
            {
                // First of commerce package is site application item
                serverItemNode = CreateServerItemNode(pkgNode, id, "false");

                // Caching the first item makes later siteapps on the same commercial package reuse
                // its id.
                commerceItems[pkgNode] = serverItemNode;
            }
            else
            {
                // Other package instances are linked to create node
                serverItemNode = (XmlElement)commerceItems[pkgNode];
            }

            return serverItemNode.Attributes["id"].Value;
        }

        /// <summary>
        /// Appends a new item under the package's APSApplicationItems child, creating that child if
        /// needed. The package must carry an id attribute.
        /// </summary>
        private XmlElement CreateServerItemNode(XmlNode pkgNode, string id, string shared)
        {
            XmlElement itemNode = m_doc.CreateElement("APSApplicationItem");
            itemNode.SetAttribute("id", id);
            itemNode.SetAttribute("pkg_id", pkgNode.Attributes["id"].Value);
            itemNode.SetAttribute("shared", shared);
            itemNode.SetAttribute("disabled", "false");

            XmlNode pkgItemsNode = pkgNode.SelectSingleNode("./APSApplicationItems");
            if (pkgItemsNode == null)
            {
                pkgItemsNode = m_doc.CreateElement("APSApplicationItems");
                pkgNode.AppendChild(pkgItemsNode);
            }
            pkgItemsNode.AppendChild(itemNode);

            return itemNode;
        }

        /// <summary>
        /// Mirrors AddServerItem, but the cache passed in is per client, so each client gets its
        /// own shared item for a commercial package. New items are also tagged with package
        /// details.
        /// </summary>
        private string AddClientItem(XmlNode siteAppNode, XmlNode clientNode, Dictionary<XmlNode, XmlNode> commerceItems, string id, string serverItemId)
        {
            XmlNode pkgNode = GetPkgNode(siteAppNode);

            if (pkgNode == null)
            {
                return "0";
            }

            XmlElement clientItemNode = null;

            if (IsPkgFree(pkgNode))
            {
                // Each free package create own application item
                clientItemNode = CreateClientItemNode(clientNode, id, serverItemId);

                // The package details go on the new client item, not on the siteapp.
                MarkClientSiteAppNode(clientItemNode, pkgNode);
            }
            else if (!commerceItems.ContainsKey(pkgNode))
            {
                // First of commerce package is site application item
                clientItemNode = CreateClientItemNode(clientNode, id, serverItemId);

                MarkClientSiteAppNode(clientItemNode, pkgNode);

                commerceItems[pkgNode] = clientItemNode;
            }
            else
            {
                // Other package instances are linked to create node
                clientItemNode = (XmlElement)commerceItems[pkgNode];
            }

            return clientItemNode.Attributes["id"].Value;
        }

        /// <summary>
        /// Appends the item under the client's APSClientApplicationItems child, creating that child
        /// if needed. The client node must carry an id attribute.
        /// </summary>
        private XmlElement CreateClientItemNode(XmlNode clientNode, string id, string serverItemId)
        {
            XmlElement itemNode = m_doc.CreateElement("APSClientApplicationItem");
            itemNode.SetAttribute("id", id);
            itemNode.SetAttribute("client_id", clientNode.Attributes["id"].Value);
            itemNode.SetAttribute("app_item_id", serverItemId);
            itemNode.SetAttribute("instances_limit", "-1");

            XmlNode pkgItemsNode = clientNode.SelectSingleNode("./APSClientApplicationItems");
            if (pkgItemsNode == null)
            {
                pkgItemsNode = m_doc.CreateElement("APSClientApplicationItems");
                clientNode.AppendChild(pkgItemsNode);
            }

            pkgItemsNode.AppendChild(itemNode);

            return itemNode;
        }

        /// <summary>
        /// Snapshots a node selection so callers can remove or move the nodes while looping. Each
        /// node is cast to XmlElement.
        /// </summary>
        private List<XmlElement> GetArrayList(System.Collections.IEnumerable enumerable)
        {
            List<XmlElement> li = new List<XmlElement>();
            foreach (XmlElement node in enumerable)
            {
                li.Add(node);
            }
            return li;
        }

        /// <summary>
        /// A package is free when access_level is absent or exactly "0". Any other value, such as
        /// "1", makes it commercial.
        /// </summary>
        private bool IsPkgFree(XmlNode pkgNode)
        {
            XmlAttribute al = pkgNode.Attributes["access_level"];
            if (al == null) return true;
            if (al.Value == "0") return true;

            return false;
        }

        /// <summary>
        /// Returns null both for siteapps never linked and for those mapped to null.
        /// </summary>
        private XmlNode GetPkgNode(XmlNode siteAppNode)
        {
            if (!m_packagesOfSiteApps.ContainsKey(siteAppNode))
            {
                return null;
            }
            if (m_packagesOfSiteApps[siteAppNode] == null)
            {
                return null;
            }
            return m_packagesOfSiteApps[siteAppNode];
        }

        /// <summary>
        /// Copies the package's name, version and release onto the siteapp, with release also going
        /// to app_release. Missing package attributes leave the siteapp's existing ones untouched.
        /// </summary>
        private void MarkSiteAppNode(XmlNode sAppNode, XmlNode pkgNode)
        {
            if (sAppNode == null || pkgNode == null) return;

            if (pkgNode.Attributes["name"] != null)
            {
                ((XmlElement)sAppNode).SetAttribute("package-name", pkgNode.Attributes["name"].Value);
            }
            if (pkgNode.Attributes["version"] != null)
            {
                ((XmlElement)sAppNode).SetAttribute("package-version", pkgNode.Attributes["version"].Value);
            }
            if (pkgNode.Attributes["release"] != null)
            {
                ((XmlElement)sAppNode).SetAttribute("package-release", pkgNode.Attributes["release"].Value);
                ((XmlElement)sAppNode).SetAttribute("app_release", pkgNode.Attributes["release"].Value);
            }
        }

        /// <summary>
        /// Same copy as MarkSiteAppNode, but without app_release.
        /// </summary>
        private void MarkClientSiteAppNode(XmlNode sAppNode, XmlNode pkgNode)
        {
            if (sAppNode == null || pkgNode == null) return;

            if (pkgNode.Attributes["name"] != null)
            {
                ((XmlElement)sAppNode).SetAttribute("package-name", pkgNode.Attributes["name"].Value);
            }
            if (pkgNode.Attributes["version"] != null)
            {
                ((XmlElement)sAppNode).SetAttribute("package-version", pkgNode.Attributes["version"].Value);
            }
            if (pkgNode.Attributes["release"] != null)
            {
                ((XmlElement)sAppNode).SetAttribute("package-release", pkgNode.Attributes["release"].Value);
            }
        }

        /// <summary>
        /// Links the siteapp to the highest-release package whose name and version match, searching
        /// the whole document.
        /// </summary>
        private void LinkPkg(XmlNode sAppNode, XmlNode pkgNode)
        {
            string name = "";
            string version = "";
            // A missing release parses to int.MinValue, so any candidate with a parseable release
            // outranks it.
            string release = int.MinValue.ToString();

            if (pkgNode.Attributes["name"] != null)
            {
                name = pkgNode.Attributes["name"].Value;
            }
            if (pkgNode.Attributes["version"] != null)
            {
                version = pkgNode.Attributes["version"].Value;
            }
            if (pkgNode.Attributes["release"] != null)
            {
                release = pkgNode.Attributes["release"].Value;
            }

            int rint = 0;
            // An unparseable release parses to 0. For example, with a starting release of "3" and
            // candidates "5" and "abc", rint becomes 5 and "abc" is ignored.
            int.TryParse(release, out rint);

            XmlNode foundPkgNode = pkgNode;

            // Find last version of package
            foreach (XmlNode node in m_doc.SelectNodes(string.Format("//siteapppackage[@name='{0}'][@version='{1}'][@release]", name, version)))
            {
                int rint2 = 0;
                int.TryParse(node.Attributes["release"].Value, out rint2);

                // The comparison is strict, so on ties the earliest package kept wins, starting
                // with pkgNode itself.
                if (rint2 > rint)
                {
                    rint = rint2;
                    foundPkgNode = node;
                }
            }

            m_packagesOfSiteApps[sAppNode] = foundPkgNode;
        }
    }
}
