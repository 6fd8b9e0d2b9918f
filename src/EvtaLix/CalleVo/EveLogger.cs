using System;
using System.Threading;

using Zenlelio.Micro.Diagnostics;

using arivis.eve;
using arivis.eve.meshing;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
    /// <summary>
    /// Implements the <see cref="IEveLogger" /> interface of the arivis .eve libraries.
    /// </summary>
    /// <remarks>
    /// The Logger implements the interface initially required by the  .eve libraries (in order to publish log message in a thread safe manner.)
    /// </remarks>
    internal class EveLogger : IEveLogger, Logger
    {
        #region Fields

        private static readonly ILog2 Log = Log4NetWrapper.GetLogger(typeof(EveLogger));

        private readonly IVideoHardwareInfoService videoHardwareInfoService;

        /// <summary>
        /// The maximum number errors to show to the user.
        /// </summary>
        private const int MaxNumberOfErrorsToShow = 5;

        /// <summary>
        /// The maximum number of errors to log in the log file.
        /// </summary>
        private const int MaxNumberOfErrorsToLog = 50;

        /// <summary>
        /// The number of errors; this will not be reset, so the limits also apply across multi-processings.
        /// </summary>
        private int numberOfErrors;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="EveLogger"/> class.
        /// </summary>
        /// <param name="videoHardwareInfoService">The service providing video hardware diagnostics.</param>
        public EveLogger(IVideoHardwareInfoService videoHardwareInfoService)
        {
            this.videoHardwareInfoService = videoHardwareInfoService;
        }

        #endregion Constructors

        #region IEveLogger Implementation

        /// <summary>
        /// Implements the arivis.eve.IEveLogger interface.     
        /// </summary>		
        public void logError(string message)
        {
            // Interlocked gives each concurrent caller a distinct count. The count is never reset,
            // so the limits apply over the lifetime of this instance.
            var errorsLogged = Interlocked.Increment(ref this.numberOfErrors);

            // Errors 1 to 4 are shown to the user, and the 5th is shown with a notice. Errors 6 to
            // 49 go only to the log file, and the 50th goes there with a notice. Later errors are
            // dropped.
            if (errorsLogged < MaxNumberOfErrorsToShow)
            {
                LogErrorToUser(message);
            }
            else if (errorsLogged == MaxNumberOfErrorsToShow)
            {
                LogErrorToUser(message);
                LogErrorToUser("Too many errors: Further errors will only be written to the Log file.");
            }
            else if (errorsLogged < MaxNumberOfErrorsToLog)
            {
                LogErrorToLogFile(message);
            }
            else if (errorsLogged == MaxNumberOfErrorsToLog)
            {
                LogErrorToLogFile(message);
                LogErrorToLogFile("Too many errors: Further errors will not be logged.");
            }

            if (errorsLogged == 1)
            {
                // Only on the first error, so the video diagnostics are written once per instance.
                Log.Info(this.videoHardwareInfoService.GetVideoDiagnosticsText());
            }
        }

        /// <summary>
        /// Implements the arivis.eve.IEveLogger interface.     
        /// </summary>		
        public void logDebug(string message)
        {
            Log.Debug(message);
        }

        /// <summary>
        /// Implements the arivis.eve.IEveLogger interface.     
        /// </summary>		
        public void logInfo(string message)
        {
            // Info messages go both to the local event log as status and to the log file.
            LocalEventLog.Instance.Add(new UserInformation(UserInformationType.Status, message));
            Log.Info(message);
        }

        private static void LogErrorToLogFile(string message)
        {
            LocalEventLog.Instance.Add(LocalEventType.Error, message);
            Log.Error(message);
        }

        private static void LogErrorToUser(string message)
        {
            LocalEventLog.Instance.Add(new UserInformation(UserInformationType.UserInteractionRequested, message));
            Log.Error(message);
        }

        /// <summary>
        /// The meshing Logger members are empty, so messages sent through them by this instance are
        /// discarded.
        /// </summary>
        public void Debug(string message)
        {
        }

        public void Debug(string message, Exception exception)
        {
        }

        public void DebugFormat(string format, params object[] args)
        {
        }

        public void Error(string message)
        {
        }

        public void Error(string message, Exception exception)
        {
        }

        public void ErrorFormat(string format, params object[] args)
        {
        }

        public void Warning(string message)
        {
        }

        public void Warning(string message, Exception exception)
        {
        }

        public void WarningFormat(string format, params object[] args)
        {
        }

        public void Info(string message)
        {
        }

        public void Info(string message, Exception exception)
        {
        }

        public void InfoFormat(string format, params object[] args)
        {
        }

        public IEveLogger GetLogger(string name)
        {
            // The name is ignored. All callers share this instance and its error counter.
            return this;
        }

        public IEveLogger GetLogger(Type type)
        {
            return this;
        }

        #endregion IEveLogger Implementation
    }
}
