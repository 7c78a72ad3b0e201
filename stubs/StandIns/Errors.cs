// Stand-in for the controller API's error types and the pendant's trace helpers.
using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace DRAVEVIO.Robotics.Dcl
{
    /// <summary>Return codes of the controller API, each with its own value.</summary>
    public enum ReturnCodeRobAPI
    {
        E_SYSTEM_ID_MISMATCH = -1050000,
        E_TEMPLATE_ID_MISMATCH,
        E_RESTORE_DIR_NOT_COMPLETE,
        E_RESTORE_CFG_NOK,
        E_CONFIG_IS_NOT_COMPLETE,
        E_FS_DIRECTORY_NOT_EMPTY,
        E_FS_REMOTE_ERROR,
        E_MAX_LIMIT,
        E_EXECUTION_STATE_REJECT,
        E_BACKUP_GENERAL_FILE_ERROR,
        E_BACKUP_DEVICE_FULL,
        E_RESTORE_INVALID_PATH,
        E_BACKUP_DEVICE_INVALID,
        E_BACKUP_UNABLE_CREATE_DIR,
        E_RESTORE_DIR_NOT_EXIST,
        E_BACKUP_DIR_NOT_EMPTY,
        E_PATH_TOO_LONG,
        E_CFG_VERSION_ERROR,
        E_RESTORE_CS_ERROR,
        E_MODE_REJECT,
        E_RESTORE_MASTER_REJECT,
        E_BACKUP_IN_PROGRESS,
        E_UAS_REJECT,
        E_MASTER_REJECT
    }

    /// <summary>A failure of the controller API; HResult carries its return code.</summary>
    public class GeneralException : Exception
    {
        public GeneralException(int hResult, string message, Exception inner = null) : base(message, inner)
        {
            HResult = hResult;
        }

        public GeneralException(ReturnCodeRobAPI code, string message = null) : this((int)code, message ?? code.ToString())
        {
        }
    }

    public static class ExceptionHelp
    {
        /// <summary>Throws a GeneralException around the cause.</summary>
        public static void GenerateException(object source, string method, Exception cause)
        {
            throw new GeneralException(cause.HResult, Where(source, method) + cause.Message, cause);
        }

        /// <summary>Throws the exception on, wrapped with the extra text when one is given.</summary>
        public static void ReThrowException(object source, string method, Exception e, string extra = null)
        {
            if (extra == null && e is GeneralException)
            {
                ExceptionDispatchInfo.Capture(e).Throw();
            }
            throw new GeneralException(e.HResult, Where(source, method) + e.Message + extra, e);
        }

        public static void HandleException(object source, string method, Exception e)
        {
            Trace.WriteLine(Where(source, method) + e);
        }

        public static void TraceHandledSystemExceptions(object source, string method, Exception e, string text)
        {
            Trace.WriteLine(Where(source, method) + text + " " + e.Message);
        }

        static string Where(object source, string method)
        {
            return string.Format("[{0}.{1}] ", source == null ? "?" : source.GetType().Name, method);
        }
    }

    public static class DclConsole
    {
        public static void WriteLine(string text)
        {
            Trace.WriteLine(text);
        }
    }
}

namespace DRAVEVIO.Robotics.WinCore
{
    public static class NetTrace
    {
        public static void Write(string format, params object[] args)
        {
            Trace.Write(string.Format(format, args));
        }
    }
}
