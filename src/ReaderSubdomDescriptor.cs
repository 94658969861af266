/*
 * Describes a subdomain read from the dump XML, stored under "subdomains" with guid tag "_sb_".
 * Its name is normalized from the ASCII IDN form of the raw name rather than the raw text alone.
 */
using System.Collections.Generic;
using System.Xml;

namespace zalnotor
{
    /// <summary>Reading subdomain name from XML</summary>
    internal sealed class ReaderSubdomDescriptor : ReaderObjectWithoutInfoDescriptor
    {
        /// <summary>CONSTRUCTOR</summary>
        /// <param name="reader"></param>
        /// <param name="needAttrs"></param>
        public ReaderSubdomDescriptor(XmlReader reader, bool needAttrs, IList<ReaderObjectDescriptor> parents)
            : base(reader, needAttrs, parents)
        {
            // Keeps the parent chain for the base class's path and guid logic.
            m_parents = parents;
        }

        /// <summary>Return main directory name 
        /// where information about object store</summary>
        public override string GroupDir
        {
            get { return "subdomains"; }
        }

        protected override string objectTypeNameInGuid
        {
            get { return "_sb_"; }
        }

        /// <summary>
        /// Converts the name to its ASCII form through s_idnMapping, then hands both forms, the id
        /// and the limit 25 to the base four-argument overload.
        /// </summary>
        protected override string normalizeString(string str, string id)
        {
            string strIdn = s_idnMapping.GetAscii(str);
            return normalizeString(strIdn, str, id, 25);
        }

    }
}
