namespace zalnotor
{
    /// <summary>Kind of error which occurred in Converter</summary>
    internal static class ConverterErrorCodes
    {
        /// <summary>
        /// Exception just for creating message in log
        /// </summary>
        public const int ExceptionJustForLogError = 1;

        /// <summary>Unknown error</summary>
        public const int UnknownError = 1;        
        /// <summary>Error reading XML from dump source file</summary>
        public const int XmlAttributeReadingError = 2;
        /// <summary>Wrong structure of XML in dump source file</summary>
        public const int WrongXmlStructure = 3;        

        /// <summary>Service error while zip file recreating.
        /// If kind of this error passed to result code of program,
        /// Zalnotor removes backup source file after converting.
        /// This error no passed to result code</summary>
        public const int ArchiveRepackError = 10;
        /// <summary>Service error. This error no passed to result code</summary>
        public const int DeprecatedDumpVersion = 114;
        /// <summary>Non error. This warning no passed to result code.
        /// This error might create when repacking archive failed because 9
        /// version dump archive store mail messages which because of 'From'
        /// header in message body</summary>
        public const int NativeMailContentSkipped = 115;

    }
}
