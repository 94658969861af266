using System;
using System.Runtime.Serialization;
using zalnotor;

namespace zalnotor
{
	/// <summary>
	/// Represents fatal converter exception
	/// </summary>
    public class ConverterFatalException : ConverterException
    {
		/// <summary>
		/// Constructor
		/// </summary>
        public ConverterFatalException(int code)
            : base(code)
        {
        }

		/// <summary>
		/// Constructor
		/// </summary>
        public ConverterFatalException(int code, String message)
            : base(code, message)
        {
        }

		/// <summary>
		/// Constructor
		/// </summary>
        public ConverterFatalException(int code, String message, Exception ex)
            : base(code, message, ex)
        {
        }

		/// <summary>
		/// Constructor
		/// </summary>
		public ConverterFatalException(SerializationInfo info, StreamingContext context) : base(info, context){}
	}
}
