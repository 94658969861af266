/*
 * Describes objects read from backup XML and turns their names into directory paths, file names
 * and GUIDs. Read creates a subclass for a known element name at the reader's current node.
 * Descriptors with parents read the id, name and guid attributes, append their directory to the
 * first parent's path and build a missing GUID from the second parent. normalizeString makes names
 * filesystem-safe; clients and domains are first converted to ASCII with IdnMapping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace zalnotor
{
    #region ReaderObjectDescriptor
    internal abstract class ReaderObjectDescriptor
    {
        /// <summary>
        /// Converts Unicode names to their ASCII form, so a non-ASCII label becomes an xn-- label
        /// before the character filter runs.
        /// </summary>
        protected static readonly IdnMapping s_idnMapping = new IdnMapping();
        /// <summary>
        /// Characters replaced by fixed text; the static constructor fills it.
        /// </summary>
        static readonly Dictionary<char, string> s_dangerousSymbols;

        public abstract string GroupDir { get; }
        public virtual bool NeedInfoXml { get { return true; } }
        protected abstract string ObjectId { get; }
        public abstract string ObjectName { get; }
        public abstract string ObjectGuid { get; }

        /// <summary>
        /// A trailing dot is replaced before normalizing, so a name of "site." gives "site_dot";
        /// Windows drops trailing dots from directory names.
        /// </summary>
        public string ObjectDir
        {
            get
            {
                string objectName = ObjectName;
                if (!String.IsNullOrEmpty(objectName) && objectName.EndsWith("."))
                {
                    objectName = objectName.Substring(0, objectName.Length - 1) + "_dot";
                }
                return normalizeString(objectName, ObjectId);
            }
        }

        public virtual string PathFromRoot
        {
            get
            {
                return Path.Combine(GroupDir,
                                    ObjectDir);
            }
        }

        public virtual string ObjectGuidName
        {
            get
            {
                return normalizeString(ObjectName, ObjectId);
            }
        }

        /// <summary>
        /// An object without a name gets plain "converted"; otherwise the normalized name gets a
        /// prefix, so "a b" gives converted_a_b.
        /// </summary>
        public string FileName
        {
            get
            {
                if (String.IsNullOrEmpty(ObjectName))
                {
                    return "converted";
                }
                return "converted_" + normalizeString(ObjectName, ObjectId);
            }
        }

        public virtual string XsdGuid
        {
            get
            {
                return ObjectGuid;
            }
        }

        protected virtual string generateGuid()
        {
            return Guid.NewGuid().ToString();
        }

        public static ReaderObjectDescriptor Read(XmlReader reader,
                                                  IList<ReaderObjectDescriptor> parents)
        {
            return Read(reader, true, parents);
        }

        /// <summary>
        /// Accepts both start and end tags, so a descriptor can also be built when the reader
        /// reaches a closing element. Names match case-insensitively, and other names or node types
        /// return null. ReaderDumpDescriptor is not created here.
        /// </summary>
        public static ReaderObjectDescriptor Read(XmlReader reader,
                                                  bool needAttrs,
                                                  IList<ReaderObjectDescriptor> parents)
        {
            switch (reader.NodeType)
            {
            case XmlNodeType.Element:
            case XmlNodeType.EndElement:
                switch (reader.Name.ToLower())
                {
                case "server":
                    return new ReaderServerDescriptor(reader, needAttrs, parents);
                case "admin":
                    return new ReaderAdminDescriptor(reader, needAttrs, parents);
                case "client":
                    return new ReaderClientDescriptor(reader, needAttrs,  parents);
                case "domain":
                    return new ReaderDomainDescriptor(reader, needAttrs, parents);
                case "phosting":
                    return new ReaderPhostingDescriptor(reader, needAttrs, parents);
                case "subdomain":
                    return new ReaderSubdomDescriptor(reader, needAttrs, parents);
                case "mailuser":
                    return new ReaderMailDescriptor(reader, needAttrs, parents);
                case "database":
                    return new ReaderDatabaseDescriptor(reader, needAttrs, parents);
                }
                break;
            }
            return null;
        }

        protected virtual string normalizeString(string str, string id)
        {
            return normalizeString(str, str, id, 25);
        }

        /// <summary>
        /// Keeps letters, digits, '-' and '.', replaces the symbols in s_dangerousSymbols with
        /// their text and anything else with '_'. Only a result longer than maxLen is cut and given
        /// '_' plus the id, keeping the total at maxLen. For example, with maxLen 25 and id 12, a
        /// 30-character result keeps 22 characters and ends in _12; shorter results get no id.
        /// Char.IsLetterOrDigit also accepts non-ASCII letters.
        /// </summary>
        protected string normalizeString(string str, string strOrig, string id, int maxLen)
        {
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < str.Length; ++i)
            {
                string replacement = null;
                char symbol = str[i];
                if (s_dangerousSymbols.TryGetValue(symbol, out replacement))
                {
                    result.Append(replacement);
                }
                else if (Char.IsLetterOrDigit(symbol) || symbol == '-' || symbol == '.')
                {
                    result.Append(symbol);
                }
                else
                {
                    result.Append("_");
                }
            }

            string obj_dir = result.ToString();
            string idSeparator = !string.IsNullOrEmpty(id) ? "_" + id : "";
            if (obj_dir.Length > maxLen)
            {
                obj_dir = obj_dir.Substring(0, maxLen - idSeparator.Length) + idSeparator;
            }
            return obj_dir;
        }

        /// <summary>
        /// For example, "a&amp;b" becomes "a-and-b" and "x:y" becomes "x-y".
        /// </summary>
        static ReaderObjectDescriptor()
        {
            s_dangerousSymbols = new Dictionary<char, string>();
            s_dangerousSymbols[' '] = "_";
            s_dangerousSymbols[':'] = "-";
            s_dangerousSymbols['>'] = "-gt-";
            s_dangerousSymbols['<'] = "-lt-";
            s_dangerousSymbols['|'] = "_";
            s_dangerousSymbols['&'] = "-and-";
            s_dangerousSymbols['!'] = "_";
        }
    }
    #endregion

    #region ReaderObjectWithoutAttributesDescriptor
    /// <summary>
    /// Group, id and name are all empty, so ObjectDir and PathFromRoot are empty strings as well.
    /// </summary>
    internal abstract class ReaderObjectWithoutAttributesDescriptor : ReaderObjectDescriptor
    {
        public override string GroupDir
        {
            get { return String.Empty; }
        }

        protected override string ObjectId
        {
            get { return String.Empty; }
        }

        public override string ObjectName
        {
            get { return String.Empty; }
        }
    }
    #endregion

    #region ReaderObjectWithParentsDescriptor
    internal abstract class ReaderObjectWithParentsDescriptor : ReaderObjectDescriptor
    {
        /// <summary>
        /// Index 0 is used to build PathFromRoot; index 1 supplies the GUID prefix in generateGuid.
        /// </summary>
        protected IList<ReaderObjectDescriptor> m_parents;

        protected override string ObjectId
        {
            get { return m_objectId; }
        }

        public override string ObjectName
        {
            get { return m_objectName; }
        }

        public override string ObjectGuid
        {
            get { return m_objectGuid; }
        }

        /// <summary>
        /// Called from the base constructor when the guid attribute is absent. With no parents list
        /// the GUID is empty. With at least two parents and an id, it is parent 1's GUID, the type
        /// name and the id joined; otherwise it is a random GUID.
        /// </summary>
        protected override string generateGuid()
        {
            if (m_parents == null)
            {
                return String.Empty;
            }
            if (m_parents.Count > 1 && !String.IsNullOrEmpty(ObjectId))
            {
                return m_parents[1].ObjectGuid + objectTypeNameInGuid + ObjectId;
            }
            return base.generateGuid();
        }

        /// <summary>
        /// Recursive through parent 0. A domain d1 whose parent 0 is client c1 yields clients, c1,
        /// domains, d1 joined with the path separator.
        /// </summary>
        public override string PathFromRoot
        {
            get
            {
                string result = Path.Combine(GroupDir,
                                             ObjectDir);
                if (m_parents != null && m_parents.Count > 0)
                {
                    return Path.Combine(m_parents[0].PathFromRoot,
                                        result);
                }
                return result;
            }
        }

        protected abstract string objectTypeNameInGuid { get; }

        #region private
        string m_objectId;
        string m_objectName;
        string m_objectGuid;

        #endregion

        #region public
        public ReaderObjectWithParentsDescriptor(XmlReader reader,
                                                 bool needAttrs,
                                                 IList<ReaderObjectDescriptor> parents)
        {
            m_parents = parents;
            // Read before the guid, since generateGuid uses ObjectId; a missing id becomes an
            // empty string.
            m_objectId = XmlUtils.GetAttribute(reader, "id") ?? String.Empty;
            m_objectName = XmlUtils.GetAttribute(reader, "name", needAttrs);
            m_objectGuid = XmlUtils.GetAttribute(reader, "guid") ?? generateGuid();

        }
        #endregion
    }
    #endregion

    #region ReaderDumpDescriptor
    /// <summary>
    /// Reads nothing; its path, name and GUID are all empty.
    /// </summary>
    internal sealed class ReaderDumpDescriptor : ReaderObjectWithoutAttributesDescriptor
    {
        public ReaderDumpDescriptor(XmlReader reader,
                                    bool needAttrs,
                                    IList<ReaderObjectDescriptor> parents)
        {
        }

        public override string ObjectGuid
        {
            get { return String.Empty; }
        }
    }
    #endregion

    #region ReaderAdminDescriptor
    /// <summary>
    /// The admin has no attributes. generateGuid returns the fixed ObjectGuid, and ObjectGuidName
    /// is always "admin" instead of a normalized name.
    /// </summary>
    internal class ReaderAdminDescriptor : ReaderObjectWithoutAttributesDescriptor
    {
        public ReaderAdminDescriptor(XmlReader reader,
                                     bool needAttrs,
                                     IList<ReaderObjectDescriptor> parents)
        {
        }

        public override string ObjectGuid
        {
            get { return "00000000-0000-0000-0000-000000000000"; }
        }

        public override string ObjectGuidName
        {
            get { return "admin"; }
        }

        protected override string generateGuid()
        {
            return ObjectGuid;
        }
    }
    #endregion

    #region ReaderServerDescriptor
    internal sealed class ReaderServerDescriptor : ReaderAdminDescriptor
    {
        public ReaderServerDescriptor(XmlReader reader,
                                      bool needAttrs,
                                      IList<ReaderObjectDescriptor> parents)
            : base(reader, needAttrs, parents)
        {
        }

        /// <summary>
        /// Same as the admin except that the XSD GUID is empty.
        /// </summary>
        public override string XsdGuid
        {
            get { return ""; }
        }
    }
    #endregion

    #region ReaderClientDescriptor
    internal sealed class ReaderClientDescriptor : ReaderObjectWithParentsDescriptor
    {
        #region public
        public ReaderClientDescriptor(XmlReader reader,
                                      bool needAttrs,
                                      IList<ReaderObjectDescriptor> parents)
            : base(reader, needAttrs,  parents)
        {
        }
        #endregion

        /// <summary>
        /// Client names are converted to ASCII before filtering and limited to 25 characters.
        /// </summary>
        protected override string normalizeString(string str, string id)
        {
            string result = s_idnMapping.GetAscii(str);
            return normalizeString(result,
                                   str,
                                   id,
                                   25);
        }

        #region data
        public override string GroupDir
        {
            get { return "clients"; }
        }

        protected override string objectTypeNameInGuid
        {
            get { throw new NotSupportedException(); }
        }
        #endregion
    }
    #endregion

    #region ReaderDomainDescriptor
    internal sealed class ReaderDomainDescriptor : ReaderObjectWithParentsDescriptor
    {
        public ReaderDomainDescriptor(XmlReader reader,
                                      bool needAttrs,
                                      IList<ReaderObjectDescriptor> parents)
            : base(reader, needAttrs, parents)
        {
        }

        public override string GroupDir
        {
            get { return "domains"; }
        }

        /// <summary>
        /// Domains allow up to 47 characters, so a longer ASCII name is cut to 47 characters
        /// including '_' and the id.
        /// </summary>
        protected override string normalizeString(string str, string id)
        {
            string result = s_idnMapping.GetAscii(str);
            return normalizeString(result,
                                   str,
                                   id,
                                   47);
        }

        protected override string objectTypeNameInGuid
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// A domain always gets a random GUID when its guid attribute is missing, whatever its
        /// parents are.
        /// </summary>
        protected override string generateGuid()
        {
            return Guid.NewGuid().ToString();

        }
    }
    #endregion

    #region ReaderObjectWithoutInfoDescriptor
    /// <summary>
    /// Passes needAttrs as false whatever the caller gives, and reports that no info XML is needed.
    /// </summary>
    internal abstract class ReaderObjectWithoutInfoDescriptor : ReaderObjectWithParentsDescriptor
    {
        public override bool NeedInfoXml
        {
            get { return false; }
        }

        public ReaderObjectWithoutInfoDescriptor(XmlReader reader,
                                         bool needAttrs,
                                         IList<ReaderObjectDescriptor> parents)
            : base(reader, false, parents)
        {
        }
    }
    #endregion
}
