using System;
using NLog;

namespace DaltaDor.Bootstrapper
{
    /// <summary>
    /// The program's logging calls, written to the NLog configuration that
    /// ProgramHelper.InitializeLogs sets. Templates take named holes, e.g. "{Path}".
    /// </summary>
    public static class Log
    {
        private static readonly Logger logger = LogManager.GetLogger("Bootstrapper");

        public static void Debug(string template, params object[] args) => logger.Debug(template, args);

        public static void Information(string template, params object[] args) => logger.Info(template, args);

        public static void Warning(string template, params object[] args) => logger.Warn(template, args);

        public static void Warning(Exception exception, string template, params object[] args) => logger.Warn(exception, template, args);

        public static void Error(string template, params object[] args) => logger.Error(template, args);

        public static void Error(Exception exception, string template, params object[] args) => logger.Error(exception, template, args);
    }
}
