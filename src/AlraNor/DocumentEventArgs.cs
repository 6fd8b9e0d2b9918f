using System;
using arivis.browser.remote.interop;

namespace Zenlelio.Micro.AlraNor
{
    /// <summary>
    /// Carries the document context of a shared copy to event handlers; the context is fixed at
    /// construction and exposed read-only.
    /// </summary>
    public class DocumentEventArgs : EventArgs
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="DocumentEventArgs" /> class.
        /// </summary>
        /// <param name="documentContext">The document context.</param>
        public DocumentEventArgs(DocumentContext documentContext)
        {
            DocumentContext = documentContext;
        }

        public DocumentContext DocumentContext { get; }
    }
}
