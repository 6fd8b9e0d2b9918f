using Zenlelio.Micro.Imaging;

namespace Zenlelio.Micro.EvtaLix.Controls.Cws.Shared
{
    /// <summary>
    /// Helpers for documents the correlative views build on worker threads.
    /// </summary>
    internal static class DocumentExtensions
    {
        /// <summary>
        /// Hands the document to the application's dispatcher before the host lists and shows it.
        /// </summary>
        public static ImageDocument WithAppDispatcher(this ImageDocument document)
        {
            document.Dispatcher = System.Windows.Application.Current?.Dispatcher ?? document.Dispatcher;
            return document;
        }
    }
}
