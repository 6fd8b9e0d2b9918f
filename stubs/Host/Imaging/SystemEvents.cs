// Stand-in for the host application's local event log (Zenlelio.Micro.Imaging.SystemEvents): it
// keeps the messages shown to the user and the events written to the log.
using System;
using System.Collections.Concurrent;

namespace Zenlelio.Micro.Imaging.SystemEvents
{
    public enum UserInformationType
    {
        Status,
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
    }
}
