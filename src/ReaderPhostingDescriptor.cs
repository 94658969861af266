using System.Collections.Generic;
using System.Xml;

namespace zalnotor
{
    /// <summary>Reading physical hosting from XML</summary>
    internal sealed class ReaderPhostingDescriptor : ReaderObjectWithoutInfoDescriptor
    {
        /// <summary>CONSTRUCTOR</summary>
        /// <param name="reader"></param>
        /// <param name="needAttrs"></param>
        public ReaderPhostingDescriptor(XmlReader reader, bool needAttrs, IList<ReaderObjectDescriptor> parents)
            : base(reader, false, parents)
        {
        }

        /// <summary>Return main directory name 
        /// where information about object store</summary>
        public override string GroupDir
        {
            // Physical hosting data lives under this folder of the owning domain.
            get { return "phosting"; }
        }

        /// <summary>Return empty string because physical hosting object has
        /// own sub directory name</summary>
        protected override string ObjectId
        {
            get { return string.Empty; }
        }

        /// <summary>Return empty string because physical hosting object has
        /// no name</summary>
        public override string ObjectName
        {
            get
            {
                return string.Empty;
            }
        }

        /// <summary> Full unque name of object
        /// used for generating guid</summary>
        public override string ObjectGuidName
        {
            get
            {
                return "phosting";
            }
        }

        protected override string generateGuid()
        {
            // Without a parent list no identifier can be built, so an empty one is returned.
            if (m_parents == null) return string.Empty;
            // The first parent's identifier plus "_ph" gives the identifier, so one hosting per
            // owner maps to one value.
            if (m_parents.Count > 0) return m_parents[0].ObjectGuid + objectTypeNameInGuid;

            // With an empty parent list the base rule decides.
            return base.generateGuid();
        }

        protected override string objectTypeNameInGuid
        {
            get { return "_ph"; }
        }
    }

}
