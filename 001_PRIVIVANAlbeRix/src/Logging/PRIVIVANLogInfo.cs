/*
 * Carries one logging call from PRIVIVANLog to Log.LogIt as a plain record. Each constructor
 * matches one family of PRIVIVANLog overloads and copies the logger name, the level and that
 * call's payload into properties. It also sets OverloadId to a fixed number from 1 to 13 naming
 * the shape used. Properties a constructor does not take stay null, so a reader checks OverloadId
 * first to know which ones carry meaning.
 */
using System;

using System.ComponentModel;

namespace PRIVIVAN.AlbeRix.Logging
{
    internal class PRIVIVANLogInfo
    {
        public string Name { get; set; }

        public NLog.LogLevel Level { get; set; }

        /// <summary>
        /// Value has two meanings: for OverloadId 1 and 2 it is the logged object itself, and for 8
        /// through 13 it is the first format argument. Generic arguments from PRIVIVANLog arrive
        /// here typed as object.
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// Filled only for OverloadId 10 to 13, while Value3 is filled only for 12 and 13.
        /// </summary>
        public object Value2 { get; set; }

        public object Value3 { get; set; }

        public IFormatProvider FormatProvider { get; set; }

        public NLog.LogMessageGenerator MessageFunc { get; set; }

        public string Message { get; set; }

        public Exception Exception { get; set; }

        public object[] Args { get; set; }

        /// <summary>
        /// Set last in every constructor. The formatted-argument ids come in pairs, 8/9 for one
        /// argument, 10/11 for two and 12/13 for three, with the even id being the one that also
        /// stores a FormatProvider.
        /// </summary>
        public int OverloadId { get; set; }

        public long TimeCreated { get; set; }

        public PRIVIVANLogInfo(string name, NLog.LogLevel level, object value)
        {
            Name = name;
            Level = level;
            Value = value;
            OverloadId = 1;
        }

        public PRIVIVANLogInfo(string name, NLog.LogLevel level, IFormatProvider formatProvider, object value)
        {
            Name = name;
            Level = level;
            FormatProvider = formatProvider;
            Value = value;
            OverloadId = 2;
        }

        public PRIVIVANLogInfo(string name, NLog.LogLevel level, NLog.LogMessageGenerator messageFunc)
        {
            Name = name;
            Level = level;
            MessageFunc = messageFunc;
            OverloadId = 3;
        }

        /// <summary>
        /// Picked over the one-argument constructor only when the argument's static type is
        /// Exception. TraceException passes an Exception and gets id 4, while
        /// Trace&lt;TArgument&gt;(message, argument) passes a generic value that binds to object
        /// and gets id 9, even if it is an exception at run time.
        /// </summary>
        public PRIVIVANLogInfo(string name, NLog.LogLevel level, [Localizable(false)] string message, Exception exception)
        {
            Name = name;
            Level = level;
            Message = message;
            Exception = exception;
            OverloadId = 4;
        }

        /// <summary>
        /// Args holds the caller's params array reference as passed, so a null array stays null
        /// here.
        /// </summary>
        public PRIVIVANLogInfo(string name, NLog.LogLevel level, IFormatProvider formatProvider, [Localizable(false)] string message, params object[] args)
        {
            Name = name;
            Level = level;
            FormatProvider = formatProvider;
            Message = message;
            Args = args;
            OverloadId = 5;
        }

        /// <summary>
        /// A string-typed message resolves here (id 6) rather than to the object constructor or the
        /// params form with zero arguments. By contrast, a generic T from Trace&lt;T&gt; binds to
        /// the object constructor and gets id 1 even when T is string.
        /// </summary>
        public PRIVIVANLogInfo(string name, NLog.LogLevel level, [Localizable(false)] string message)
        {
            Name = name;
            Level = level;
            Message = message;
            OverloadId = 6;
        }

        public PRIVIVANLogInfo(string name, NLog.LogLevel level, [Localizable(false)] string message, params object[] args)
        {
            Name = name;
            Level = level;
            Message = message;
            Args = args;
            OverloadId = 7;
        }

        public PRIVIVANLogInfo(string name, NLog.LogLevel level, IFormatProvider formatProvider, [Localizable(false)] string message, object argument)
        {
            Name = name;
            Level = level;
            FormatProvider = formatProvider;
            Message = message;
            Value = argument;
            OverloadId = 8;
        }

        public PRIVIVANLogInfo(string name, NLog.LogLevel level, [Localizable(false)] string message, object argument)
        {
            Name = name;
            Level = level;
            Message = message;
            Value = argument;
            OverloadId = 9;
        }
         
        public PRIVIVANLogInfo(string name, NLog.LogLevel level, IFormatProvider formatProvider, [Localizable(false)] string message, object argument1, object argument2)
        {
            Name = name;
            Level = level;
            FormatProvider = formatProvider;
            Message = message;
            Value = argument1;
            Value2 = argument2;
            OverloadId = 10;
        }

        public PRIVIVANLogInfo(string name, NLog.LogLevel level, [Localizable(false)] string message, object argument1, object argument2)
        {
            Name = name;
            Level = level;
            Message = message;
            Value = argument1;
            Value2 = argument2;
            OverloadId = 11;
        }

        public PRIVIVANLogInfo(string name, NLog.LogLevel level, IFormatProvider formatProvider, [Localizable(false)] string message, object argument1, object argument2, object argument3)
        {
            Name = name;
            Level = level;
            FormatProvider = formatProvider;
            Message = message;
            Value = argument1;
            Value2 = argument2;
            Value3 = argument3;
            OverloadId = 12;
        }

        public PRIVIVANLogInfo (string name, NLog.LogLevel level, [Localizable(false)] string message, object argument1, object argument2, object argument3)
        {
            Name = name;
            Level = level;
            Message = message;
            Value = argument1;
            Value2 = argument2;
            Value3 = argument3;
            OverloadId = 13;
        }
    }
}
