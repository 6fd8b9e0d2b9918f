// Stand-in for the scene engine's logging and progress interfaces (arivis.amber).
using System;
using System.Threading;

namespace arivis.amber
{
    public enum LogLevel
    {
        DEBUG,
        INFO,
        WARN,
        ERROR
    }

    public interface ILog
    {
        LogLevel LogLevel { get; }

        void Log(LogLevel logLevel, string message, Exception ex, params object[] args);
    }

    public interface ILogProvider
    {
        ILog GetLog(string name);
    }

    public interface IProgressMonitor
    {
        void BeginTask(string taskName, int workItems);

        void Worked(int amount);

        void SetDetails(string details);

        void Done();
    }

    public interface ICancellationSource
    {
        CancellationToken Token { get; }
    }
}
