using System.Collections.Generic;

using System.Xml;

namespace zalnotor
{
    /// <summary>Reading mail name from XML</summary>
    internal sealed class ReaderMailDescriptor : ReaderObjectWithoutInfoDescriptor
    {
        /// <summary>CONSTRUCTOR</summary>
        /// <param name="reader"></param>
        /// <param name="needAttrs"></param>
        public ReaderMailDescriptor(XmlReader reader, bool needAttrs, IList<ReaderObjectDescriptor> parents)
            : base(reader, needAttrs, parents)
        {
            // The parent list decides which owner this mail name's identifier and folder are built
            // from.
            m_parents = parents;
        }

        /// <summary>Return main directory name 
        /// where information about object store</summary>
        public override string GroupDir
        {
            get { return "mailnames"; }
        }

        protected override string objectTypeNameInGuid
        {
            get { return "_mn_"; }
        }
    }
}
