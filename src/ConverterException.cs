using System;
using System.Runtime.Serialization;

namespace zalnotor
{
    /// <summary>
    /// Base class for all converter exceptions
    /// </summary>
    public class ConverterException : Exception
    {
        /// <summary>
        /// Not saved to or restored from SerializationInfo, so an instance rebuilt by the
        /// serialization constructor reports Code 0.
        /// </summary>
        private int m_code;

		/// <summary>
		/// Constructor
		/// </summary>
        public ConverterException(int code)
        {
            m_code = code;
        }

		/// <summary>
		/// Constructor
		/// </summary>
        public ConverterException(int code, String message)
            : base(message)
        {
            m_code = code;
        }

		/// <summary>
		/// Constructor
		/// </summary>
        public ConverterException(int code, String message, Exception ex)
            : base(message, ex)
        {
            m_code = code;
        }

		/// <summary>
		/// Constructor
		/// </summary>
        public ConverterException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
		
		/// <summary>
		/// Gets the error code
		/// </summary>
        public int Code
        {
            // Any int is accepted as a code; fatal failures are told apart by the
            // ConverterFatalException type, not by this value.
            get { return m_code; }
        }
    }
}
