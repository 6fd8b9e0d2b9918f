/*
 * Tracks, for each opened source file, a context that pairs the file with a fresh copy path, and
 * holds pending settings keyed by that copy path until a caller takes them. Contexts live in a
 * concurrent dictionary keyed by the original file name, so repeated requests for one file reach
 * the same context and copy path. The settings dictionary is a plain one guarded by a single lock.
 * The current-document properties resolve the application's document services on every read,
 * through a lazily cached service provider.
 */
using arivis.browser.remote.interop;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Zenlelio.Micro.Application;
using Zenlelio.Micro.Imaging.ViewModels;
using Zenlelio.Micro.Interfaces;
using Zenlelio.Micro.Diagnostics;

namespace Zenlelio.Micro.AlraNor
{
    public class DocumentProvider : IV4DDocumentProvider
    {
        private static readonly ILog2 Logger = Log4NetWrapper.GetLogger(typeof(DocumentProvider));

        private IApplicationServiceProvider serviceProvider;

        /// <summary>
        /// Keyed by DocumentContext.CopyFile, so it holds at most one setting per copy path; every
        /// access happens under settingsLock.
        /// </summary>
        private readonly Dictionary<string, ContextAwareSetting> remainingRemoteSettings;
        private readonly object settingsLock = new object();

        public DocumentProvider()
        {
            this.remainingRemoteSettings = new Dictionary<string, ContextAwareSetting>();
            this.DocumentContexts = new ConcurrentDictionary<string, DocumentContext>();
        }

        public string CurrentDocument => ServiceProvider.GetService<IDocumentContainerService>().CurrentDocumentContainer.Document.FileInfo.FullName;

        public string CurrentViewName => (ServiceProvider.GetService<IDocumentService>().CurrentDocumentViewer as ImageViewModel).CurrentViewName;

        public ImageViewModel CurrentDocumentViewer => ServiceProvider.GetService<IDocumentService>().CurrentDocumentViewer as ImageViewModel;

        public DocumentContainer CurrentDocumentContainer => ServiceProvider.GetService<IDocumentContainerService>().CurrentDocumentContainer;

        public void SetRemainingRemoteSetting(ContextAwareSetting setting)
        {
            lock (this.settingsLock)
            {
                // Indexer assignment overwrites any setting already stored for the same copy path
                // instead of throwing.
                this.remainingRemoteSettings[setting.DocumentContext.CopyFile] = setting;
            }
        }

        /// <summary>
        /// Removes the setting it returns, so a second call for the same context returns false
        /// until SetRemainingRemoteSetting stores one again.
        /// </summary>
        public bool TryTakeRemainingRemoteSetting(DocumentContext context, out ContextAwareSetting setting)
        {
            setting = default(ContextAwareSetting);
            lock (this.settingsLock)
            {
                if (this.remainingRemoteSettings.ContainsKey(context.CopyFile))
                {
                    setting = this.remainingRemoteSettings[context.CopyFile];
                    this.remainingRemoteSettings.Remove(context.CopyFile);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Unlike TryTakeRemainingRemoteSetting, this leaves the entry in place, so repeated calls
        /// keep returning it.
        /// </summary>
        public bool TryGetRemainingRemoteSetting(DocumentContext context, out ContextAwareSetting setting)
        {
            setting = default(ContextAwareSetting);
            lock (this.settingsLock)
            {
                if (this.remainingRemoteSettings.ContainsKey(context.CopyFile))
                {
                    setting = this.remainingRemoteSettings[context.CopyFile];
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Creates or gets the document context.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <returns>The document context.</returns>
        public DocumentContext CreateOrGetDocumentContext(ViewerType viewerType, string file)
        {
            // The copy name is worked out on every call, also when an existing context is
            // returned; for C:\data\img.czi the first candidate is C:\data\img.czi.sis.
            var newFileName = CreateUniqueFilename(file + ".sis");
            if (DocumentContexts.ContainsKey(file))
            {
                return DocumentContexts[file];
            }
            else
            {
                var doc = new DocumentContext
                {
                    ViewerType = viewerType,
                    OriginalFile = file,
                    CopyFile = newFileName
                };

                // If another thread added the file first, its stored context is returned instead.
                return DocumentContexts.GetOrAdd(file, doc);
            }
        }

        /// <summary>
        /// Keys are the original file paths exactly as passed in, compared case-sensitively, so two
        /// spellings of one path give two contexts.
        /// </summary>
        public ConcurrentDictionary<string, DocumentContext> DocumentContexts { get; }


        /// <summary>
        /// Splits the name at its last extension and inserts (2), (3) and so on before it until no
        /// file exists at the candidate. With img.czi.sis and img.czi(2).sis present, the result is
        /// img.czi(3).sis in the same folder. The counter starts at 1 but is raised before its
        /// first use, so (1) is never produced. Any failure, such as an invalid path, is logged and
        /// rethrown wrapped with the file name.
        /// </summary>
        public string CreateUniqueFilename(string originalFileName)
        {
            try
            {
                var info = new FileInfo(originalFileName);
                var filenameWithoutExtension = Path.GetFileNameWithoutExtension(info.Name);
                var ext = Path.GetExtension(info.Name);
                var workfolder = info.DirectoryName;

                var filename = workfolder + Path.DirectorySeparatorChar + filenameWithoutExtension;
                var uniqueFilename = Path.GetFullPath(filename + ext);
                var unique = 1;
                while (File.Exists(uniqueFilename))
                {
                    unique++;
                    uniqueFilename = filename + "(" + Convert.ToString(unique) + ")" + ext;
                }
                return uniqueFilename;

            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Could not create a unique filename for original file {0} {1}", originalFileName, ex);
                throw new Exception("Could not create a unique filename for original file " + originalFileName + " ", ex);
            }
        }


        /// <summary>
        /// Reads ApplicationServiceProvider.Instance on first use and keeps it for all later reads.
        /// </summary>
        private IApplicationServiceProvider ServiceProvider
        {
            get
            {
                if (this.serviceProvider == null)
                {
                    this.serviceProvider = ApplicationServiceProvider.Instance;
                }

                return this.serviceProvider;
            }
        }

    }
}
