/*
 * Connects the local image viewer to an external V4D application through WCF named-pipe services.
 * A lazily created singleton subscribes to the NotifiableClient document and online events.
 * OpenDocumentAsync builds a 2D or 3D context and view setting from the current viewer. If V4D is
 * online and already has the document, it applies the setting and an optional pipeline right away.
 * Otherwise it parks them as a remaining remote setting and has V4D import the file or starts V4D
 * as a process; V4DDocumentOpened later takes the parked setting and applies it.
 */
using arivis.browser.remote;
using arivis.browser.remote.interop;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using Zenlelio.Micro.AlraNor.Interop;
using Zenlelio.Micro.Diagnostics;
using Zenlelio.Micro.Imaging.ViewModels;
using Zenlelio.Micro.Imaging3D.ViewModels;

namespace Zenlelio.Micro.AlraNor
{
    /// <summary>
    ///     Remote class of IV4DRemote for communication, receiving Message Notifications and starting V4D.
    /// </summary>
    public class RemoteV4D
    {
        #region private members

        /// <summary>
        /// Handle of the V4D process started by OpenDocumentAsync; it stays null until such a
        /// start, the previous handle is disposed before a new one is assigned, and it is passed to
        /// SetForeground before each settings or import call.
        /// </summary>
        private Process v4dInstance;

        /// <summary>
        /// Created on the first StartListeningToV4D call and reused afterwards, so later opens call
        /// Start on the same client instead of building another.
        /// </summary>
        private NotifiableClient notifiableClient;

        /// <summary>
        /// Lazy&lt;T&gt; defers construction until Instance is first read and, in its default
        /// thread-safe mode, runs the private constructor once, so the event handlers below are
        /// subscribed only once.
        /// </summary>
        private static readonly Lazy<RemoteV4D> LazyInstance = new Lazy<RemoteV4D>(() => new RemoteV4D());

        private static readonly ILog2 Logger = Log4NetWrapper.GetLogger(typeof(RemoteV4D));
        /// <summary>
        /// Common signature of V4DRemoteApply2DSettings and V4DRemoteApply3DSettings, letting
        /// OpenDocumentAsync pick one while it inspects the view name and call it later without
        /// checking the view again.
        /// </summary>
        private delegate Task<bool> ApplySettingDelegate(DocumentContext context, ViewSetting setting);


        /// <summary>
        /// Private so that only LazyInstance can create the object, which keeps a single set of
        /// handlers attached to the NotifiableClient events.
        /// </summary>
        private RemoteV4D()
        {
            HelperService = new V4DHelperService();
            // Subscribed before any listening starts, so notifications that follow
            // StartListeningToV4D already find their handlers.
            NotifiableClient.DocumentOpened += V4DDocumentOpened;
            NotifiableClient.DocumentClosed += V4DDocumentClosed;
            NotifiableClient.Vision4DOnline += V4DOnline;
            NotifiableClient.Vision4DOffline += V4DOffline;
        }

        #endregion

        #region Static Members

        /// <summary>
        ///     The singleton instance
        /// </summary>
        public static RemoteV4D Instance => LazyInstance.Value;

        /// <summary>
        ///     The V4DHelper Service, handles the whole control of V4D.
        /// </summary>
        public V4DHelperService HelperService { get; set; }

        #endregion

        #region public Methods

        /// <summary>
        ///     Calls IsAvailable on the V4DHelperService
        /// </summary>
        /// <returns></returns>
        public bool IsAvailable()
        {
            return HelperService.IsAvailable();
        }

        /// <summary>
        ///     Will handle the V4D opening and sending the settings over to V4D
        /// </summary>
        /// <param name="pipeline"></param>
        /// <returns></returns>
        public async Task<bool> OpenDocumentAsync(Pipeline pipeline = null)
        {
            // The current file is the key under which the context is stored in DocumentContexts
            // and is later compared with the file returned by the access-rights check.
            var currentFile = HelperService.DocumentProvider.CurrentDocument;
            DocumentContext documentContext;
            ViewSetting viewSetting;
            ApplySettingDelegate applySetting;
            // Only the view names "2D" and "3D" are handled; any other view returns false before
            // anything is sent, parked or started.
            if (HelperService.DocumentProvider.CurrentViewName == "2D")
            {
                documentContext =
                    HelperService.DocumentProvider.CreateOrGetDocumentContext(ViewerType.Viewer2d, currentFile);
                var viewModel2d =
                    new ViewModel2d(HelperService.DocumentProvider.CurrentDocumentViewer as Image2dViewModel);
                // The setting is read through the IViewModel2d interface, and its clone is what is
                // either applied immediately or parked until V4D reports the document as opened.
                viewSetting = ((IViewModel2d)viewModel2d).Setting.Clone();
                applySetting = V4DRemoteApply2DSettings;
            }
            else if (HelperService.DocumentProvider.CurrentViewName == "3D")
            {
                documentContext =
                    HelperService.DocumentProvider.CreateOrGetDocumentContext(ViewerType.Viewer3d, currentFile);
                var viewModel3d =
                    new ViewModel3d(HelperService.DocumentProvider.CurrentDocumentViewer as Image3dViewModel);
                viewSetting = ((IViewModel3d)viewModel3d).Setting.Clone();
                applySetting = V4DRemoteApply3DSettings;
            }
            else return false;

            // Fast path: IsOnline pings first, so the document query is not attempted when nothing
            // answers on the pipe, and && skips it entirely when offline.
            if (IsOnline() && await IsV4DRemoteDocumentOpened(documentContext))
            {
                // Settings are applied before the pipeline, the same order V4DDocumentOpened uses
                // for parked settings.
                await applySetting(documentContext, viewSetting);
                if (pipeline != null)
                    await V4DRemoteApplyPipeline(documentContext, pipeline);
                return true;
            }

            // EnsureAccessRights may return a different path through its out parameter; if it
            // fails, nothing is parked or started and the method returns false.
            if (!HelperService.EnsureAccessRights(documentContext.CopyFile, out var targetFileWithRights))
                return false;
            // When the usable file differs from the current one, a new context replaces the stored
            // entry under the same key. This lets later lookups by the local file find the copy
            // V4D will open, while OriginalFile and ViewerType are carried over.
            if (targetFileWithRights != currentFile)
            {
                documentContext = new DocumentContext
                {
                    CopyFile = targetFileWithRights,
                    OriginalFile = documentContext.OriginalFile,
                    ViewerType = documentContext.ViewerType
                };
                HelperService.DocumentProvider.DocumentContexts[currentFile] = documentContext;
            }

            // Parked before listening starts and before V4D is started or asked to import, so the
            // DocumentOpened notification for this context can find it through
            // TryTakeRemainingRemoteSetting.
            HelperService.DocumentProvider.SetRemainingRemoteSetting(new ContextAwareSetting()
            {
                DocumentContext = documentContext,
                ViewSetting = viewSetting,
                SelectedPipeline = pipeline
            });
            StartListeningToV4D();

            if (IsOnline())
            {
                // When V4D is online but WCF import is not supported, nothing is sent here and the
                // parked setting waits for a document-opened notification.
                if (HelperService.SupportsWcfImport())
                    await V4DRemoteImportImage(documentContext);
            }
            else
            {
                // Disposing the old Process object only releases its handle; it does not end that
                // process.
                v4dInstance?.Dispose();
                // The start info is built from the context, and the new process is brought to the
                // front.
                v4dInstance = Process.Start(HelperService.GetProcessStartInfo(documentContext));
                HelperService.SetForeground(v4dInstance);
            }

            return true;
        }

        /// <summary>
        ///     Will start the listening thread to V4D
        /// </summary>
        public void StartListeningToV4D()
        {
            if (notifiableClient == null)
                notifiableClient = new NotifiableClient();
            notifiableClient.Start();
        }

        /// <summary>
        ///     Checks whether or not V4D is online.
        /// </summary>
        /// <returns>true if V4D is online</returns>
        public bool IsOnline()
        {
            var channelFac = ServiceStubFactory.CreateServiceStubFactory<IRemoteApp>();
            var stub = ServiceStubFactory.CreateServiceStub<IRemoteApp>(channelFac);

            try
            {
                // Ping's boolean is returned as is. Only the three WCF exception types below
                // become false; any other exception propagates after the finally block has
                // disposed the factory.
                var result = stub.Ping();
                stub.Close();
                return result;
            }
            catch (EndpointNotFoundException)
            {
                // Abort is used instead of Close because Close on a faulted WCF channel throws
                // again.
                stub.Abort();
                Logger.Info("Vision4D is not online");
                return false;
            }
            catch (TimeoutException ex)
            {
                stub.Abort();
                Logger.ErrorFormat("Ping on Vision4D timed out: {0}", ex.Message);
                return false;
            }
            catch (CommunicationException cex)
            {
                stub.Abort();
                Logger.ErrorFormat("Communication error while attempting to ping V4D: {0}", cex.Message);
                return false;
            }
            finally
            {
                // Runs on every path, so each ping's factory is released whether the ping
                // succeeded, failed or threw.
                ServiceStubFactory.DisposeFactory(channelFac);
            }
        }

        #endregion

        #region private Methods (eventhandler)

        /// <summary>
        ///     Eventhandler if a document is opened and sends the saved settings to V4D.
        /// </summary>
        /// <param name="sender">The Sender</param>
        /// <param name="args">The Document context</param>
        private async void V4DDocumentOpened(object sender, DocumentEventArgs args)
        {
            // Take removes the parked setting, so it is applied at most once; documents that open
            // without a parked setting are ignored.
            if (!HelperService.DocumentProvider.TryTakeRemainingRemoteSetting(args.DocumentContext, out var setting))
                return;

            // Two independent checks choose the apply method by ViewerType; a context of neither
            // type receives only the pipeline, if one was selected.
            if (setting.DocumentContext.ViewerType == ViewerType.Viewer2d)
                await V4DRemoteApply2DSettings(setting.DocumentContext, setting.ViewSetting);

            if (setting.DocumentContext.ViewerType == ViewerType.Viewer3d)
                await V4DRemoteApply3DSettings(setting.DocumentContext, setting.ViewSetting);

            // The pipeline is sent after the view settings, as in the fast path of
            // OpenDocumentAsync.
            if (setting.SelectedPipeline != null)
                await V4DRemoteApplyPipeline(setting.DocumentContext, setting.SelectedPipeline);
        }

        /// <summary>
        ///     Eventhandler if a document is closed and removed in the ImageViewerProvider.
        /// </summary>
        /// <param name="sender">The Sender</param>
        /// <param name="args">The Document context</param>
        private void V4DDocumentClosed(object sender, DocumentEventArgs args)
        {
            // Several local files can map to the same copy file, so every context whose full copy
            // path matches is removed. GetFullPath makes relative and absolute spellings of one
            // path compare equal.
            var copyFileCandidate = args.DocumentContext.CopyFile;
            // Discards any setting still parked for this context, so a later open of the same
            // context does not apply it.
            HelperService.DocumentProvider.TryTakeRemainingRemoteSetting(args.DocumentContext, out _);
            // Collect the keys of all contexts of this copy file
            var keysToRemove = HelperService.DocumentProvider.DocumentContexts
                .Where(kvp =>
                    Path.GetFullPath(kvp.Value.CopyFile)
                        .Equals(Path.GetFullPath(copyFileCandidate)))
                .Select(kvp => kvp.Key)
                .ToList();

            // Remove
            keysToRemove.ForEach(key =>
            {
                // TryRemove ignores keys that are already gone, so removing the collected list
                // cannot fail on a missing entry.
                HelperService.DocumentProvider.DocumentContexts.TryRemove(key, out _);
            });
        }

        /// <summary>
        ///     Eventhandler if V4D is offline.
        /// </summary>
        /// <param name="sender">The Sender</param>
        /// <param name="e">The empty EventArgs</param>
        private async void V4DOffline(object sender, EventArgs e)
        {
            await Task.Factory.StartNew(() =>
            {
            });
        }

        /// <summary>
        ///     Eventhandler if V4D is online.
        /// </summary>
        /// <param name="sender">The Sender</param>
        /// <param name="e">The empty EventArgs</param>
        private async void V4DOnline(object sender, EventArgs e)
        {
            // Without WCF import support nothing is done when V4D comes online.
            if (!HelperService.SupportsWcfImport())
                return;
            // Only contexts with a parked setting are imported; TryGet reads without removing, so
            // the setting stays for V4DDocumentOpened to apply once the import is reported.
            foreach (var docContext in HelperService.DocumentProvider.DocumentContexts.Values)
            {
                if (!HelperService.DocumentProvider.TryGetRemainingRemoteSetting(docContext, out _))
                    continue;

                // Imports run one after another, each awaited before the next context is checked.
                await V4DRemoteImportImage(docContext);
            }
        }

        #endregion

        #region private Methods (remote functions)

        /// <summary>
        ///     Remote function for checking if V4D has the DocumentContext already opened.
        /// </summary>
        /// <param name="context">The DocumentContext</param>
        /// <returns></returns>
        private async Task<bool> IsV4DRemoteDocumentOpened(DocumentContext context)
        {
            // Stays false if the viewer type is neither 2D nor 3D or if the remote call throws.
            bool result = false;

            if (context.ViewerType == ViewerType.Viewer2d)
            {
                var factory = ServiceStubFactory.CreateServiceStubFactory<IRemote2dViewer>();
                var stubViewer = ServiceStubFactory.CreateServiceStub(factory);

                // Task.Run moves the blocking WCF call off the calling thread; result is set
                // inside the lambda and read after the await.
                await Task.Run(() =>
                {
                    try
                    {
                        result = stubViewer.DocumentOpened(context);
                        stubViewer.Close();
                    }
                    catch (Exception e)
                    {
                        // Any exception aborts the channel and is logged, leaving result false, so
                        // a V4D that cannot be reached counts as not having the document open.
                        stubViewer.Abort();
                        Logger.ErrorFormat("Could not connect to Service: {0}", e);
                    }
                    finally
                    {
                        // The factory is disposed inside the task whether the query succeeded or
                        // not.
                        ServiceStubFactory.DisposeFactory(factory);
                    }
                });
            }
            else if (context.ViewerType == ViewerType.Viewer3d)
            {
                var factory = ServiceStubFactory.CreateServiceStubFactory<IRemote3dViewer>();
                var stubViewer = ServiceStubFactory.CreateServiceStub(factory);

                await Task.Run(() =>
                {
                    try
                    {
                        result = stubViewer.DocumentOpened(context);
                        stubViewer.Close();
                    }
                    catch (Exception e)
                    {
                        stubViewer.Abort();
                        Logger.ErrorFormat("Could not connect to Service: {0}", e);
                    }
                    finally
                    {
                        ServiceStubFactory.DisposeFactory(factory);
                    }
                });
            }
            else
            {
                Logger.ErrorFormat("No ViewerType specified!");
            }

            return result;
        }

        /// <summary>
        ///     Remote function for importing the valid Document in V4D.
        /// </summary>
        /// <param name="context">The Document context</param>
        /// <returns></returns>
        private async Task<bool> V4DRemoteImportImage(DocumentContext context)
        {
            HelperService.SetForeground(v4dInstance);
            // Returns early when V4D already shows the document, so the same context is not
            // imported twice, for example by both OpenDocumentAsync and V4DOnline.
            var open = await IsV4DRemoteDocumentOpened(context);
            if (open)
            {
                return true;
            }

            // The import always goes through the IRemote2dViewer contract, whatever the context's
            // ViewerType.
            await Task.Run(() =>
            {
                var channelFactory = ServiceStubFactory.CreateServiceStubFactory<IRemote2dViewer>();
                var imageViewer = ServiceStubFactory.CreateServiceStub(channelFactory);

                try
                {
                    imageViewer.ImportDocument(context);
                    imageViewer.Close();
                    return true;
                }
                catch (Exception e)
                {
                    imageViewer.Abort();
                    Logger.ErrorFormat("Error while sending settings to V4D: {0}", e);
                    return false;
                }
                finally
                {
                    ServiceStubFactory.DisposeFactory(channelFactory);
                }
            });

            return true;
        }

        /// <summary>
        ///     Remote function for setting the settings in the 2D ImageViewer in V4D.
        /// </summary>
        /// <param name="context">The Document context</param>
        /// <param name="setting">The ViewSettings</param>
        /// <returns></returns>
        private async Task<bool> V4DRemoteApply2DSettings(DocumentContext context, ViewSetting setting)
        {
            HelperService.SetForeground(v4dInstance);
            var setting2d = setting as ViewSetting2d;
            await Task.Run(() =>
            {
                var channelFactory = ServiceStubFactory.CreateServiceStubFactory<IRemote2dViewer>();
                var imageViewer = ServiceStubFactory.CreateServiceStub(channelFactory);

                try
                {
                    // The context is made active before its properties are set, followed by batch
                    // RGB merge mode, plane, time, channels, zoom and viewport.
                    imageViewer.SetActive(context);
                    // The 2D path uses Batch merge mode, while the 3D path uses Maximum.
                    imageViewer.SetRGBMergeMode(context, RGBMergeMode.Batch);
                    imageViewer.SetPlane(context, setting2d.Plane);
                    imageViewer.SetTime(context, setting2d.Time);
                    imageViewer.SetChannelProperties(context, setting2d.Channels.ToArray());
                    imageViewer.SetZoom(context, setting2d.Zoom);
                    imageViewer.SetViewport(context, setting2d.Viewport);

                    imageViewer.Close();
                    return true;
                }
                catch (Exception e)
                {
                    imageViewer.Abort();
                    Logger.ErrorFormat("Error while sending settings to V4D: {0}", e);
                    return false;
                }
                finally
                {
                    ServiceStubFactory.DisposeFactory(channelFactory);
                }
            });
            return true;
        }

        /// <summary>
        ///     Remote function for setting the settings in the 3D ImageViewer in V4D.
        /// </summary>
        /// <param name="context">The Document context</param>
        /// <param name="setting">The ViewSettings</param>
        /// <returns></returns>
        private async Task<bool> V4DRemoteApply3DSettings(DocumentContext context, ViewSetting setting)
        {
            HelperService.SetForeground(v4dInstance);
            var setting3d = setting as ViewSetting3d;
            // Unlike the 2D method, the factory and stub are created outside Task.Run, but the
            // factory is still disposed in the task's finally block.
            var channelFactory = ServiceStubFactory.CreateServiceStubFactory<IRemote3dViewer>();
            var imageViewer = ServiceStubFactory.CreateServiceStub(channelFactory);

            await Task.Run(() =>
            {
                try
                {
                    imageViewer.SetActive(context);
                    imageViewer.SetRGBMergeMode(context, RGBMergeMode.Maximum);
                    imageViewer.SetTime(context, setting3d.Time);

                    // Camera, projection, scene, clipping, channel, opacity, lighting, render mode
                    // and background are sent one call each, on one channel, after SetActive and
                    // time.
                    imageViewer.SetCameraProperties(context, setting3d.Camera);
                    imageViewer.SetProjectionProperties(context, setting3d.Projection);
                    imageViewer.SetSceneProperties(context, setting3d.SceneProperties);
                    imageViewer.SetClippingProperties(context, setting3d.Clipping.ToArray());
                    imageViewer.SetChannelProperties(context, setting3d.Channels.ToArray());
                    imageViewer.SetOpacityGradation(context, setting3d.Opacity.ToArray());
                    imageViewer.SetLightingProperties(context, setting3d.Lighting);
                    imageViewer.SetRenderMode(context, setting3d.RenderMode);
                    imageViewer.SetBackground(context, setting3d.Background);

                    // Iso surfaces are sent only when at least one of them is visible; otherwise
                    // the SetIsoSurfaces call is skipped.
                    if (setting3d.IsoSurfaces.Any(i => i.IsVisible))
                        imageViewer.SetIsoSurfaces(context, setting3d.IsoSurfaces.ToArray());

                    imageViewer.Close();
                    return true;
                }
                catch (Exception e)
                {
                    imageViewer.Abort();
                    // Only the exception message is logged here, whereas the 2D and import paths
                    // log the whole exception.
                    Logger.ErrorFormat("Error while sending settings to V4D: {0}", e.Message);
                    return false;
                }
                finally
                {
                    ServiceStubFactory.DisposeFactory(channelFactory);
                }
            });

            return true;
        }

        /// <summary>
        ///     Remote function for sending the selected pipeline over to V4D.
        /// </summary>
        /// <param name="context">The DocumentContext</param>
        /// <param name="pipeline">The Pipeline</param>
        /// <returns></returns>
        private async Task<bool> V4DRemoteApplyPipeline(DocumentContext context, Pipeline pipeline)
        {
            var channelFactory =
                ServiceStubFactory.CreateServiceStubFactory<IPipelineService>();
            var pipelineService = ServiceStubFactory.CreateServiceStub(channelFactory);

            // The pipeline and context are sent in one SetPipeline call; failures are aborted and
            // logged in the same way as the settings calls.
            await Task.Run(() =>
            {
                try
                {
                    pipelineService.SetPipeline(pipeline, context);
                    pipelineService.Close();
                    return true;
                }
                catch (Exception e)
                {
                    pipelineService.Abort();
                    Logger.ErrorFormat("Error while sending settings to V4D: {0}", e.Message);
                    return false;
                }
                finally
                {
                    ServiceStubFactory.DisposeFactory(channelFactory);
                }
            });

            return true;
        }

        #endregion
        private void OnApplicationExit(object sender, EventArgs args)
        {
            notifiableClient.Stop();
        }
    }
}
