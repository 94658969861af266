/*
 * Decides whether a conversion error stops the run. With the static Force flag set, the error is
 * logged as a warning and printed, and the caller continues. Otherwise it is logged and rethrown
 * as ConverterFatalException, keeping a ConverterException's code. ForceFatalException ignores the
 * flag.
 */
using System;
using psacommon;

namespace zalnotor
{

    internal static class ExceptionsProcesser
    {
        static bool m_force;

        public static bool Force
        {
            get { return m_force; }
            set { m_force = value; }
        }

        #region private
        /// <summary>
        /// Under force nothing is thrown, so the caller's next statement runs; the other branch
        /// always throws.
        /// </summary>
        static void ProcessException(Exception ex, bool force)
        {
            if (force)
            {
                string force_msg = "Warning: " + ex.Message + Environment.NewLine +
                                   "restore of the converted backup may be unsuccessful in future";
                Log.Write(LogType.LOG_WARNING, new ConverterException(ConverterErrorCodes.ExceptionJustForLogError, force_msg, ex));
                Console.WriteLine(force_msg);
            }
            else
            {
              int code = ConverterErrorCodes.UnknownError;
                ConverterException convEx = ex as ConverterException;
                if (convEx != null)
                {
                    code = convEx.Code;
                }
                Log.Write(LogType.LOG_EXCEPTION, ex);

                throw new ConverterFatalException(code, "FATAL ERROR: " + ex.Message + Environment.NewLine +
                                   "Please check your backup file or try to use --force option", ex);
            }
        }


        #endregion

        #region public
        public static void ProcessException(Exception ex)
        {
            ProcessException(ex, m_force);
        }

        public static void ForceFatalException(Exception ex)
        {
            ProcessException(ex, false);
        }

        #endregion
    }
}
