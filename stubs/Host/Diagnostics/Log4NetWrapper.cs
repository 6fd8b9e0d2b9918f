// Stand-in for the host application's logging wrapper; hands every call on to log4net.
using System;
using log4net;

namespace Zenlelio.Micro.Diagnostics
{
    public interface ILog2
    {
        void Info(object message);

        void Warn(object message);

        void Error(object message);

        void ErrorFormat(string format, params object[] args);

        void Debug(object message);

        void DebugFormat(string format, params object[] args);

        void InfoFormat(string format, params object[] args);

        void WarnFormat(string format, params object[] args);

        /// <summary>
        /// Logs at debug level that the named method starts.
        /// </summary>
        void DebugEntry(string methodName);

        /// <summary>
        /// Logs at debug level that the named method ends.
        /// </summary>
        void DebugExit(string methodName);
    }

    public static class Log4NetWrapper
    {
        public static ILog2 GetLogger(Type type)
        {
            return new Logger(LogManager.GetLogger(type));
        }

        private sealed class Logger : ILog2
        {
            private readonly ILog log;

            public Logger(ILog log)
            {
                this.log = log;
            }

            public void Info(object message) => this.log.Info(message);

            public void Warn(object message) => this.log.Warn(message);

            public void Error(object message) => this.log.Error(message);

            public void ErrorFormat(string format, params object[] args) => this.log.ErrorFormat(format, args);

            public void Debug(object message) => this.log.Debug(message);

            public void DebugFormat(string format, params object[] args) => this.log.DebugFormat(format, args);

            public void InfoFormat(string format, params object[] args) => this.log.InfoFormat(format, args);

            public void WarnFormat(string format, params object[] args) => this.log.WarnFormat(format, args);

            public void DebugEntry(string methodName) => this.log.Debug("Entering " + methodName);

            public void DebugExit(string methodName) => this.log.Debug("Leaving " + methodName);
        }
    }
}
