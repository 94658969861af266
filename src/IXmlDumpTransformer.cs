/*
 * Contract for a step that rewrites a loaded dump XML document in place.
 */
using System.Xml;

namespace zalnotor
{
    internal interface IXmlDumpTransformer
    {
        void Transform(XmlDocument xmlDoc);
    }
}
