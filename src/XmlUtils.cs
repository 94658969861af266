using System;
using System.Xml;

namespace zalnotor
{
    internal static class XmlUtils
    {
        /// <summary>
        /// Get attribute from XmlReader
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string GetAttribute(XmlReader reader, string name)
        {
            // Missing attributes give null rather than an error.
            return GetAttribute(reader, name, false);
        }

        /// <summary>
        /// Get attribute from XmlReader
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="name"></param>
        /// <param name="required"></param>
        /// <returns></returns>
        public static string GetAttribute(XmlReader reader, string name, bool required)
        {
            string value = reader.GetAttribute(name);
            // Only a required attribute turns null into an error; an empty value passes.
            if (required && (value == null))
                throw new ConverterException(ConverterErrorCodes.WrongXmlStructure,
                    String.Format("No attribute '{0}' on '{1}' element", name, reader.Name));

            return value;
        }
    }
}
