// Stand-in for the host application's job updates and open-document list (Zenlelio.Micro).
using System;
using System.Collections.Generic;
using Zenlelio.Micro.Document;

namespace Zenlelio.Micro
{
    public partial class ProgressJob
    {
        public event EventHandler Updated;

        public static ProgressJob Create(Func<double> progress, Func<string> details, Action cancel = null)
        {
            return new ProgressJob(null, cancel);
        }

        /// <summary>
        /// Tells the host's job list to read the progress and details again.
        /// </summary>
        public void Update()
        {
            this.Updated?.Invoke(this, EventArgs.Empty);
        }
    }

    public class OpenDocumentsManager
    {
        public static OpenDocumentsManager Instance { get; } = new OpenDocumentsManager();

        public List<DocumentBase> OpenDocuments { get; } = new List<DocumentBase>();

        public void AddDocument(DocumentBase document)
        {
            this.OpenDocuments.Add(document);
        }
    }
}
