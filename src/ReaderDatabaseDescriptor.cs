/*
 * Describes a database object read from the dump XML and gives its location and guid tag. The
 * directory is "databases" and the guid tag "_db_", both supplied to the base class. Its path
 * depends on the parent chain: the database sits under the directory of the first domain
 * descriptor among its parents. Without such a parent, path lookup fails with a fatal structure
 * error.
 */
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace zalnotor
{
    /// <summary>Reading database name from XML</summary>
    internal sealed class ReaderDatabaseDescriptor : ReaderObjectWithParentsDescriptor
    {
        /// <summary>CONSTRUCTOR</summary>
        /// <param name="reader"></param>
        /// <param name="needAttrs"></param>
        public ReaderDatabaseDescriptor(XmlReader reader, bool needAttrs, IList<ReaderObjectDescriptor> parents)
            : base(reader, needAttrs, parents)
        {
            // Keeps the parent chain that PathFromRoot searches for the owning domain.
            m_parents = parents;
        }

        /// <summary>Return main directory name 
        /// where information about object store</summary>
        public override string GroupDir
        {
            get { return "databases"; }
        }

        protected override string objectTypeNameInGuid
        {
            get { return "_db_"; }
        }

        /// <summary>Relative path from backup root directory
        /// without trailing directory separator character</summary>
        public override string PathFromRoot
        {
            get
            {
                // Parents are checked in list order, and the first ReaderDomainDescriptor wins.
                // For a domain whose PathFromRoot is "D", the result is D/databases/ObjectDir,
                // joined with Path.Combine.
                if (m_parents != null)
                {
                    foreach (var parent in m_parents)
                    {
                        if (parent is ReaderDomainDescriptor)
                        {
                            return Path.Combine(parent.PathFromRoot, Path.Combine(GroupDir, ObjectDir));
                        }
                    }
                }

                // Reached when the parent list is null or holds no domain descriptor, so a
                // database outside any domain stops conversion.
                throw new ConverterFatalException(ConverterErrorCodes.WrongXmlStructure, 
                    "Unable to determine domain which is own database");
            }
        }
    }
}
