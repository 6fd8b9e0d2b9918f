// Stand-in for the host application's document container, routed command manager and
// application info.
using System.Collections.Concurrent;
using System.Windows.Input;
using Zenlelio.Micro.Document;

namespace Zenlelio.Micro.Application
{
    public class DocumentContainer
    {
        public DocumentContainer(DocumentBase document)
        {
            this.Document = document;
        }

        public DocumentBase Document { get; }
    }

    public class ApplicationCommandManager
    {
        private readonly ConcurrentDictionary<string, RoutedCommand> commands = new ConcurrentDictionary<string, RoutedCommand>();

        public static ApplicationCommandManager Instance { get; } = new ApplicationCommandManager();

        /// <summary>
        /// Returns the routed command registered under the name, creating it on first request.
        /// </summary>
        public ICommand OpenRoutedCommand(string name)
        {
            return this.commands.GetOrAdd(name, n => new RoutedCommand(n, typeof(ApplicationCommandManager)));
        }
    }
}

namespace Zenlelio.Micro
{
    public class ApplicationInfo
    {
        public static ApplicationInfo Instance { get; } = new ApplicationInfo();

        public string Version => typeof(ApplicationInfo).Assembly.GetName().Version.ToString();
    }
}
