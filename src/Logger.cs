/*
 * Static front for one log4net logger. Each level method passes its text to LogMessage. LogMessage
 * checks a config switch and the log4net level, then masks passwords. It then prefixes the text
 * with ApplicationPrefix, an optional "DB." or "SQL." part and the calling class and method found
 * by walking the stack. Finally it writes to log4net and raises DoAfterLog with that final text.
 * RedactPasswords is also called directly by Database when it builds command strings.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Reflection;
using log4net;

namespace Velviro.DataAccess
{
    public static class Logger
    {
        public delegate void DoAfterLogHandler(string message, Logger.ErrorLevel errorLevel, Exception exception);

        /// <summary>
        /// The numbers order Info below Debug, but nothing compares them. LogMessage checks each
        /// level against its own log4net flag.
        /// </summary>
        public enum ErrorLevel
        {
            Info = 0
            , Debug = 1
            , Warn = 2
            , Error = 3
            , Fatal = 4
        }

        /// <summary>
        /// In a static field initializer the current method is the type initializer, so every
        /// message goes to a single logger named after Logger itself.
        /// </summary>
        private static readonly ILog Log4NetLog = LogManager.GetLogger
            (MethodBase
                .GetCurrentMethod()
                .DeclaringType);

        /// <summary>
        /// One shared writer for the whole process. It forwards text to Debug only while debug
        /// logging is enabled.
        /// </summary>
        public static readonly LogWriter LogWriter = new LogWriter();

        public static event DoAfterLogHandler DoAfterLog; // this event gets fired whenever the Velviro.DataAccess logger logs anything. Use this to save log events to whatever back-end you'd like.

        public static bool DoAfterLogHandlerExists => (DoAfterLog != null);

        /// <summary>
        /// A public mutable static that starts every message. Changing it affects all later
        /// messages from every caller.
        /// </summary>
        public static string ApplicationPrefix = "PP";

        public static bool IsLoggerDisabled
        {
            get
            {
                var isLoggingDisabled = false;

                // AppSettings is read on every log call. The string ToBool overload without
                // extended values only accepts what bool.TryParse does, so "true" disables logging
                // but "1" or "yes" does not.
                if(ConfigurationManager.AppSettings["Velviro.DataAccess.Logger.Disabled"] != null)
                {
                    isLoggingDisabled = ConfigurationManager.AppSettings["Velviro.DataAccess.Logger.Disabled"].ToBool(false);
                }

                return isLoggingDisabled;
            }
        }

        /// <summary>
        /// These flags come straight from the log4net configuration.
        /// </summary>
        public static bool IsInfoEnabled => Log4NetLog.IsInfoEnabled;
        public static bool IsWarnEnabled => Log4NetLog.IsWarnEnabled;
        public static bool IsDebugEnabled => Log4NetLog.IsDebugEnabled;
        public static bool IsErrorEnabled => Log4NetLog.IsErrorEnabled;
        public static bool IsFatalEnabled => Log4NetLog.IsFatalEnabled;

        public static void Debug(string message)
        {
            LogMessage(ErrorLevel.Debug, message);
        }

        public static void Debug(string message, Exception exception)
        {
            LogMessage(ErrorLevel.Debug, message, exception);
        }

        public static void Info(string message)
        {
            LogMessage(ErrorLevel.Info, message);
        }

        public static void Info(string message, Exception exception)
        {
            LogMessage(ErrorLevel.Info, message, exception);
        }

        public static void Warn(string message)
        {
            LogMessage(ErrorLevel.Warn, message);
        }

        public static void Warn(string message, Exception exception)
        {
            LogMessage(ErrorLevel.Warn, message, exception);
        }

        public static void Error(string message)
        {
            LogMessage(ErrorLevel.Error, message);
        }

        public static void Error(string message, Exception exception)
        {
            LogMessage(ErrorLevel.Error, message, exception);
        }

        public static void Fatal(string message)
        {
            LogMessage(ErrorLevel.Fatal, message);
        }

        public static void Fatal(string message, Exception exception)
        {
            LogMessage(ErrorLevel.Fatal, message, exception);
        }
        
        public static string RedactPasswords(string message)
        {
            if (message == null) return null;

            // Connection-string keywords are masked first, then each stored-procedure "@Password="
            // value. Values as GetSprocString writes them end at a comma: for example, "\n
            // @Password='x',\n @Id=5" becomes "\n @Password='****',\n @Id=5".
            message = RedactPwds(message);

            var index = message.IndexOf("@Password=", StringComparison.OrdinalIgnoreCase);
            while (index >= 0)
            {
                var front = message.Substring(0, index);
                var commaIndex = message.IndexOf(",", index, StringComparison.OrdinalIgnoreCase);
                var back = commaIndex > -1 ? message.Substring(commaIndex) : string.Empty;
                message = front + "@Password='****'" + back;
                // Searching again from index + 1 skips the keyword just masked, so the loop always
                // moves forward and ends.
                index = message.IndexOf("@Password=", index + 1, StringComparison.OrdinalIgnoreCase);
            }
            return message;
        }

        /// <summary>
        /// Masks each "pwd=" and "password=", up to the next semicolon or the end.
        /// </summary>
        public static string RedactPwds(string message)
        {
            if (message == null) return null;

            // A worked example: "Server=s;Password=abc;Pwd=x" becomes
            // "Server=s;password='****';pwd='****'". Masking ends at the next semicolon, and the
            // keyword is rewritten in lower case whatever its original case.
            foreach (var keyword in new[] { "pwd=", "password=" })
            {
                var keywordIndex = message.IndexOf(keyword, StringComparison.OrdinalIgnoreCase);
                while (keywordIndex >= 0)
                {
                    // "password=" is masked only as a keyword of its own, not at the end of a longer
                    // name such as the "@Password" parameter, which RedactPasswords masks.
                    var previous = keywordIndex > 0 ? message[keywordIndex - 1] : ';';
                    // "pwd=" is masked wherever it appears, even inside a longer word.
                    if (keyword == "pwd=" || !(char.IsLetterOrDigit(previous) || previous == '@'))
                    {
                        var front = message.Substring(0, keywordIndex);
                        var semicolonIndex = message.IndexOf(";", keywordIndex, StringComparison.OrdinalIgnoreCase);
                        var back = semicolonIndex > -1 ? message.Substring(semicolonIndex) : string.Empty;
                        message = front + keyword + "'****'" + back;
                    }
                    // The search continues from just past the keyword, so the inserted mask, which
                    // holds no keyword, is never matched again.
                    keywordIndex = message.IndexOf(keyword, keywordIndex + 1, StringComparison.OrdinalIgnoreCase);
                }
            }
            return message;
        }

        /// <summary>
        /// Finds the first frame whose declaring type's short Name equals classNameToFind, then the
        /// first later frame from a different type. That frame, moved framesToAdd further up the
        /// stack, is taken as the caller. Any class with that short name matches, whatever its
        /// namespace. On false the ref values are left unchanged.
        /// </summary>
        private static bool GetCallingInfoForNextItemInStackTrace(StackFrame[] stackFrames, ref string callingMethodClassName, ref string callingMethodName, string classNameToFind, int framesToAdd = 0)
        {
            var returnval = false;
            var targetMethodIndex = int.MaxValue;

            if (stackFrames != null)
            {
                // go upstack until you find the first class name that matches, and stop there
                for (var i = 0; i < stackFrames.Length && targetMethodIndex == int.MaxValue; i++)
                {
                    var methodbase = stackFrames[i].GetMethod();

                    if (methodbase.DeclaringType != null && classNameToFind.Equals(methodbase.DeclaringType.Name))
                    {
                        // continue up stack until you find the first class name that's different
                        while (i < stackFrames.Length)
                        {
                            methodbase = stackFrames[i].GetMethod();
                            if (methodbase.DeclaringType != null && !classNameToFind.Equals(methodbase.DeclaringType.Name))
                            {
                                // voila, this is the calling stackframe!
                                targetMethodIndex = i + framesToAdd;
                                break;
                            }

                            i++;
                        }
                    }
                }

                // targetMethodIndex stays at int.MaxValue when nothing matched, so this test
                // fails. It also fails when framesToAdd moves past the last frame.
                if (stackFrames.Length > targetMethodIndex)
                {
                    var method = stackFrames[targetMethodIndex].GetMethod();
                    if (method != null)
                    {
                        if (method.DeclaringType != null)
                        {
                            callingMethodClassName = method.DeclaringType.Name;
                            callingMethodName = method.Name;

                            returnval = true;
                        }
                    }
                }

            }

            return returnval;
        }

        private static void GetCallingInfo(out string callingMethodClassName, out string callingMethodName, out string subPrefix)
        {
            callingMethodName = "undefined";
            callingMethodClassName = "undefined";
            subPrefix = string.Empty;
            var stackTrace = new StackTrace();
            var stackFrames = stackTrace.GetFrames();

            // A worked case: a subclass's getObject calls GetReader, which calls
            // LogDebugSqlParameters, then Logger.Debug. The first "Database" frame is
            // LogDebugSqlParameters, and the first non-Database frame after it is getObject. The
            // message then starts "PP.DB.<subclass>.getObject: ".
            if (GetCallingInfoForNextItemInStackTrace(stackFrames, ref callingMethodClassName, ref callingMethodName, "Database"))
            {
                subPrefix = "DB.";
            }
            else if (GetCallingInfoForNextItemInStackTrace(stackFrames, ref callingMethodClassName, ref callingMethodName, "SqlProvider", 1))
            {
                subPrefix = "SQL.";
            }
            else
            {
                // Fallback: take the caller from a fixed stack depth, which cannot be right in all cases
                // (for example when the Logger is called indirectly rather than via Logger.Debug() etc.).

                if (stackFrames != null && stackFrames.Length > 3)
                {
                    // Frames 0 to 2 are GetCallingInfo, LogMessage and the public level method, so
                    // frame 3 is whoever called that method.
                    var method = stackFrames[3].GetMethod();
                    if (method != null)
                    {
                        callingMethodName = method.Name;
                        if (method.DeclaringType != null) callingMethodClassName = method.DeclaringType.Name;
                    }

                }
            }
        }

        private static void LogMessage(ErrorLevel errorLevel, string message, Exception exception = null)
        {
            // The config switch is checked before the level, so a disabled logger skips log4net
            // and DoAfterLog entirely.
            if (IsLoggerDisabled) return;

            switch (errorLevel)
            {
                case ErrorLevel.Info:
                    if (!IsInfoEnabled) return;
                    break;
                case ErrorLevel.Debug:
                    if (!IsDebugEnabled) return;
                    break;
                case ErrorLevel.Warn:
                    if (!IsWarnEnabled) return;
                    break;
                case ErrorLevel.Error:
                    if (!IsErrorEnabled) return;
                    break;
                case ErrorLevel.Fatal:
                    if (!IsFatalEnabled) return;
                    break;
            }

            // Masking runs before the prefix is added, so log4net and DoAfterLog both receive the
            // masked text.
            message = RedactPasswords(message);

            string callingMethodClassName, callingMethodName, subPrefix;
            GetCallingInfo(out callingMethodClassName, out callingMethodName, out subPrefix);
            // For example, with the defaults the result has the form "PP.DB.Class.Method: text",
            // or "PP.Class.Method: text" when neither class is found on the stack.
            message = ApplicationPrefix + "." + subPrefix + callingMethodClassName + "." + callingMethodName + ": " + message;

            switch (errorLevel)
            {
                case ErrorLevel.Info:
                    if (exception == null)
                        Log4NetLog.Info(message);
                    else
                        Log4NetLog.Info(message, exception);
                    break;
                case ErrorLevel.Debug:
                    if (exception == null)
                        Log4NetLog.Debug(message);
                    else
                        Log4NetLog.Debug(message, exception);
                    break;
                case ErrorLevel.Warn:
                    if (exception == null)
                        Log4NetLog.Warn(message);
                    else
                        Log4NetLog.Warn(message, exception);
                    break;
                case ErrorLevel.Error:
                    if (exception == null)
                        Log4NetLog.Error(message);
                    else
                        Log4NetLog.Error(message, exception);
                    break;
                case ErrorLevel.Fatal:
                    if (exception == null)
                        Log4NetLog.Fatal(message);
                    else
                        Log4NetLog.Fatal(message, exception);
                    break;
            }

            // Raised only after the log4net write, and only for messages that passed both checks
            // above. It receives the same prefixed text and the original exception.
            DoAfterLog?.Invoke(message, errorLevel, exception);
        }
    }
}
