/*
 * Base64-encodes, as UTF-8, the subject attribute and the text child of every autoresponder
 * element in an XML dump, in place.
 */
using System.Xml;
using System;
using System.Text;

namespace zalnotor
{
    internal sealed class AutorespondersTransformer : IXmlDumpTransformer
    {
        private const string c_subjectXmlAttribute = "subject";
        public void Transform(XmlDocument xmlDoc)
        {
            foreach (XmlElement autorespNode in xmlDoc.SelectNodes("//autoresponder"))
            {
                if (autorespNode.HasAttribute(c_subjectXmlAttribute))
                {
                    // Example: subject "Hi" becomes "SGk=". Running the transform twice encodes
                    // the value twice.
                    byte[] subjectByteArray = UTF8Encoding.UTF8.GetBytes(autorespNode.Attributes[c_subjectXmlAttribute].Value);
                    autorespNode.Attributes[AutorespondersTransformer.c_subjectXmlAttribute].Value = Convert.ToBase64String(subjectByteArray);
                }

                // Only the first text child is encoded.
                XmlElement textNode = (XmlElement)autorespNode.SelectSingleNode("text");
                if (textNode != null)
                {
                    textNode.InnerText = Convert.ToBase64String(UTF8Encoding.UTF8.GetBytes(textNode.InnerText));
                }
            }
        }
    }
}
