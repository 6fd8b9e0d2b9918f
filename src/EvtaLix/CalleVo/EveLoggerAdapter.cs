/*
 * Forwards the log calls of both the arivis .eve IEveLogger interface and the meshing Logger
 * interface to one ILog2 given at construction, so messages from the .eve libraries land in the
 * host log. The lowercase logError, logDebug and logInfo go to the same levels as the capitalized
 * Error, Debug and Info. Overloads with an exception append it to the message after a space rather
 * than passing it separately.
 */
namespace Zenlelio.Micro.EvtaLix.CalleVo
{
    using System;

    using Zenlelio.Micro.Diagnostics;

    using arivis.eve;
    using arivis.eve.meshing;

    /// <summary>
    /// Adapts the <see cref="ILog2"/> interface to the <see cref="IEveLogger"/> interface.
    /// </summary>
    internal class EveLoggerAdapter : IEveLogger, Logger
    {
        #region Private Fields

        /// <summary>
        /// The internal logger
        /// </summary>
        private readonly ILog2 internalLogger;

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="EveLoggerAdapter"/> class.
        /// </summary>
        /// <param name="internalLogger">
        /// The internal logger.
        /// </param>
        internal EveLoggerAdapter(ILog2 internalLogger)
        {
            // The check runs before the assignment, so construction fails at once and no
            // forwarding method needs its own null check on internalLogger.
            if (internalLogger == null)
            {
                throw new ArgumentNullException("internalLogger");
            }

            this.internalLogger = internalLogger;
        }

        #endregion

        #region IEveLogger Members

        /// <summary>
        /// Implements the arivis.eve.IEveLogger interface.     
        /// </summary>		
        public void logError(string message)
        {
            this.internalLogger.Error(message);
        }

        /// <summary>
        /// Implements the arivis.eve.IEveLogger interface.     
        /// </summary>		
        public void logDebug(string message)
        {
            this.internalLogger.Debug(message);
        }

        /// <summary>
        /// Implements the arivis.eve.IEveLogger interface.     
        /// </summary>		
        public void logInfo(string message)
        {
            this.internalLogger.Info(message);
        }

        /// <summary>
        /// Implements the arivis.eve.meshing.Logger interface.     
        /// </summary>		
        public void Debug(string message)
        {
            this.internalLogger.Debug(message);
        }

        public void Debug(string message, Exception exception)
        {
            // Concatenation turns the exception into its ToString text, with its type, message and
            // stack trace; a null exception leaves only a trailing space.
            this.internalLogger.Debug(message + " " + exception);
        }

        public void DebugFormat(string format, params object[] args)
        {
            // Format and arguments pass through unformatted, so the ILog2 implementation does the
            // formatting.
            this.internalLogger.DebugFormat(format, args);
        }

        public void Error(string message)
        {
            this.internalLogger.Error(message);
        }

        public void Error(string message, Exception exception)
        {
            this.internalLogger.Error(message + " " + exception);
        }

        public void ErrorFormat(string format, params object[] args)
        {
            this.internalLogger.ErrorFormat(format, args);
        }

        public void Warning(string message)
        {
            // ILog2 calls this level Warn, so all three Warning overloads map onto Warn or
            // WarnFormat.
            this.internalLogger.Warn(message);
        }

        public void Warning(string message, Exception exception)
        {
            this.internalLogger.Warn(message + " " + exception);
        }

        public void WarningFormat(string format, params object[] args)
        {
            this.internalLogger.WarnFormat(format, args);
        }

        public void Info(string message)
        {
            this.internalLogger.Info(message);
        }

        public void Info(string message, Exception exception)
        {
            this.internalLogger.Info(message + " " + exception);
        }

        public void InfoFormat(string format, params object[] args)
        {
            this.internalLogger.InfoFormat(format, args);
        }

        public IEveLogger GetLogger(string name)
        {
            // The name is ignored and callers share this one adapter, so no per-name or per-type
            // logger is kept; the Type overload below does the same.
            return this;
        }

        public IEveLogger GetLogger(Type type)
        {
            return this;
        }
        #endregion
    }
}
