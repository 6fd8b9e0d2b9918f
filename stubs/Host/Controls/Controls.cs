// Stand-in for the host application's localizer (Zenlelio.Micro) and message box
// (Zenlelio.Micro.Controls).
using System.Collections.Concurrent;
using System.Windows;

namespace Zenlelio.Micro
{
    public partial class Localizer
    {
        private readonly ConcurrentDictionary<string, string> texts = new ConcurrentDictionary<string, string>();

        public static Localizer Instance { get; } = new Localizer();

        /// <summary>
        /// Returns the localised text for the id, or the given default when none is known.
        /// </summary>
        public string GetString(string id, string defaultText)
        {
            return this.texts.TryGetValue(id, out var text) ? text : defaultText;
        }
    }
}

namespace Zenlelio.Micro.Controls
{
    public static class ExtendedMessageBox
    {
        public static MessageBoxResult Show(string message, string caption, MessageBoxButton button, MessageBoxImage image)
        {
            return MessageBox.Show(message, caption, button, image);
        }

        public static MessageBoxResult Show(Window owner, string message, string caption, MessageBoxButton button)
        {
            return MessageBox.Show(owner, message, caption, button);
        }
    }
}
