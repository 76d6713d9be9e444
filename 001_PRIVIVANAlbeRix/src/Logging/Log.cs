/*
 * The framework's named loggers. Each PRIVIVANLog wraps the NLog logger of the same name; its
 * calls come back here through LogIt, which hands the info to the NLog Logger.Log overload that
 * matches OverloadId. SetLogConfiguration loads an NLog XML file, and GetLogFilePath lists the
 * files that the file targets of a logger's rules write to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Targets.Wrappers;

namespace PRIVIVAN.AlbeRix.Logging
{
    public static class Log
    {
        public static PRIVIVANLog AppLog { get; } = Create("AppLog");

        public static PRIVIVANLog LibLog { get; } = Create("LibLog");

        public static PRIVIVANLog EndPointLog { get; } = Create("EndPointLog");

        public static PRIVIVANLog ProtocolLog { get; } = Create("ProtocolLog");

        /// <summary>
        /// Loads an NLog XML configuration file; the loggers above pick it up at once.
        /// </summary>
        public static void SetLogConfiguration(string file)
        {
            LogManager.Configuration = new XmlLoggingConfiguration(file);
        }

        /// <summary>
        /// The file names of the file targets that the rules of the given logger write to.
        /// </summary>
        public static IList<string> GetLogFilePath(PRIVIVANLog log)
        {
            var paths = new List<string>();
            var config = LogManager.Configuration;
            if (config == null)
                return paths;

            var info = new LogEventInfo(LogLevel.Info, log.Name, "");
            foreach (var rule in config.LoggingRules.Where(r => r.NameMatches(log.Name)))
            {
                foreach (var target in rule.Targets)
                {
                    var file = Unwrap(target) as FileTarget;
                    if (file != null && file.FileName != null)
                    {
                        var path = file.FileName.Render(info);
                        if (!paths.Contains(path))
                            paths.Add(path);
                    }
                }
            }

            return paths;
        }

        internal static void LogIt(PRIVIVANLogInfo info)
        {
            var logger = LogManager.GetLogger(info.Name);
            switch (info.OverloadId)
            {
                case 1: logger.Log(info.Level, info.Value); break;
                case 2: logger.Log(info.Level, info.FormatProvider, info.Value); break;
                case 3: logger.Log(info.Level, info.MessageFunc); break;
                case 4: logger.Log(info.Level, info.Exception, info.Message); break;
                case 5: logger.Log(info.Level, info.FormatProvider, info.Message, info.Args); break;
                case 6: logger.Log(info.Level, info.Message); break;
                case 7: logger.Log(info.Level, info.Message, info.Args); break;
                case 8: logger.Log(info.Level, info.FormatProvider, info.Message, info.Value); break;
                case 9: logger.Log(info.Level, info.Message, info.Value); break;
                case 10: logger.Log(info.Level, info.FormatProvider, info.Message, info.Value, info.Value2); break;
                case 11: logger.Log(info.Level, info.Message, info.Value, info.Value2); break;
                case 12: logger.Log(info.Level, info.FormatProvider, info.Message, info.Value, info.Value2, info.Value3); break;
                case 13: logger.Log(info.Level, info.Message, info.Value, info.Value2, info.Value3); break;
            }
        }

        private static PRIVIVANLog Create(string name)
        {
            return new PRIVIVANLog(name, LogManager.GetLogger(name));
        }

        private static Target Unwrap(Target target)
        {
            while (target is WrapperTargetBase)
                target = ((WrapperTargetBase)target).WrappedTarget;
            return target;
        }
    }
}
