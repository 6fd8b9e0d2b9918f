/*
 * Adapts a shared log4net-backed logger to the amber ILog interface. Each message is tagged with
 * the source name given at construction, and DEBUG, WARN and ERROR entries are forwarded as one
 * formatted line.
 */
using System;
using arivis.amber;
using Zenlelio.Micro.Diagnostics;

namespace Zenlelio.Micro.EvtaLix.CalleVo.Correlative
{
    /// <summary>
    /// Class that wraps our log4net logger into the amber ILog interface.
    /// </summary>
    class ZenLog : ILog
    {
        /// <summary>
        /// All instances share this one logger, so every source writes under one category and is
        /// told apart only by the name text.
        /// </summary>
        public static readonly ILog2 Logger = Log4NetWrapper.GetLogger(typeof(Correlative3dController));

        string name;

        public ZenLog(string name)
        {
            this.name = name;
            
        }

        /// <summary>
        /// Always reports DEBUG, whatever the underlying logger is set to.
        /// </summary>
        public LogLevel LogLevel => arivis.amber.LogLevel.DEBUG;

        public void Log(LogLevel logLevel, string message, Exception ex, params object[] args)
        {
            // A null exception is written as "n/a" so the line format stays fixed.
            string exceptionMessage = (ex != null) ? ex.ToString() : "n/a";
            switch (logLevel)
            {
                case arivis.amber.LogLevel.DEBUG:
                    Logger.Debug($"Source: {name} - Message: {message} - Exception: {exceptionMessage}");
                    break;

                // INFO entries produce no output, and neither do levels not listed here.
                case arivis.amber.LogLevel.INFO:
                    break;

                case arivis.amber.LogLevel.WARN:
                    Logger.Warn($"Source: {name} - Message: {message} - Exception: {exceptionMessage}");
                    break;

                case arivis.amber.LogLevel.ERROR:
                    Logger.Error($"Source: {name} - Message: {message} - Exception: {exceptionMessage}");
                    break;
                default:
                    break;
            }
        }
    }
}
