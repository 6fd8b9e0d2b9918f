/*
 * Declares access to the current document, its view name, viewer and container. It also declares a
 * concurrent map of DocumentContext objects keyed by string, and a pending ContextAwareSetting
 * slot with set, take and get operations.
 */
using arivis.browser.remote.interop;
using System.Collections.Concurrent;
using Zenlelio.Micro.Application;
using Zenlelio.Micro.Imaging.ViewModels;

namespace Zenlelio.Micro.AlraNor
{
    public interface IV4DDocumentProvider
    {
        string CurrentDocument { get; }
        string CurrentViewName { get; }
        ImageViewModel CurrentDocumentViewer { get; }
        DocumentContainer CurrentDocumentContainer { get; }
        /// <summary>
        /// ConcurrentDictionary lets several threads read and update the map without outside
        /// locking.
        /// </summary>
        ConcurrentDictionary<string, DocumentContext> DocumentContexts { get; }
        string CreateUniqueFilename(string originalFileName);
        DocumentContext CreateOrGetDocumentContext(ViewerType viewerType, string file);
        void SetRemainingRemoteSetting(ContextAwareSetting setting);
        bool TryTakeRemainingRemoteSetting(DocumentContext context, out ContextAwareSetting setting);
        bool TryGetRemainingRemoteSetting(DocumentContext context, out ContextAwareSetting setting);
    }
}
