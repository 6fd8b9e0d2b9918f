// Stand-in for the host application's local event log (Zenlelio.Micro): it keeps the messages shown
// to the user and the events written to the log.
using System;
using System.Collections.Concurrent;

namespace Zenlelio.Micro
{
    public enum UserInformationType
    {
        Status,
        Information,
        Warning,
        UserError,
        UserInteractionRequested
    }

    public enum LocalEventType
    {
        Error
    }

    public class UserInformation
    {
        public UserInformation(UserInformationType type, string message)
        {
            this.Type = type;
            this.Message = message;
        }

        public UserInformationType Type { get; }

        public string Message { get; }
    }

    public class LocalEventLog
    {
        public static LocalEventLog Instance { get; } = new LocalEventLog();

        public ConcurrentQueue<UserInformation> UserInformations { get; } = new ConcurrentQueue<UserInformation>();

        public ConcurrentQueue<Tuple<LocalEventType, string>> Events { get; } = new ConcurrentQueue<Tuple<LocalEventType, string>>();

        public void Add(UserInformation information)
        {
            this.UserInformations.Enqueue(information);
        }

        public void Add(LocalEventType type, string message)
        {
            this.Events.Enqueue(Tuple.Create(type, message));
        }

        public void Add(LocalEventType type, Exception exception)
        {
            this.Add(type, exception?.ToString());
        }
    }
}
