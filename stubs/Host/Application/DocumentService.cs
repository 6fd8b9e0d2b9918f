// Stand-in for the host application's document services: holds the current document container
// and its viewer.
using Zenlelio.Micro.Document;
using Zenlelio.Micro.Interfaces;

namespace Zenlelio.Micro.Application
{
    public class DocumentService : IDocumentService, IDocumentContainerService
    {
        public DocumentContainer CurrentDocumentContainer { get; set; }

        public object CurrentDocumentViewer { get; set; }

        public DocumentBase CurrentDocument => this.CurrentDocumentContainer?.Document;
    }
}
