// Stand-in for the remote analysis application's WCF contracts (arivis.browser.remote).
using System.ServiceModel;
using System.Windows;
using arivis.browser.remote.interop;

namespace arivis.browser.remote
{
    /// <summary>
    /// Basic service every remote endpoint offers.
    /// </summary>
    [ServiceContract]
    public interface IBasicRemoteService
    {
        [OperationContract]
        string GetIntrospection();
    }

    /// <summary>
    /// Callback contract hosted by the plug-in, through which the remote application reports
    /// documents and its own state.
    /// </summary>
    [ServiceContract]
    public interface INotifiableClient : IBasicRemoteService
    {
        [OperationContract]
        void DocumentOpened(DocumentContext documentContext);

        [OperationContract]
        void DocumentClosed(DocumentContext documentContext);

        [OperationContract]
        void Vision4DOnline();

        [OperationContract]
        void Vision4DOffline();

        [OperationContract]
        string GetAppVersion();

        [OperationContract]
        string GetAPIVersion();
    }

    /// <summary>
    /// The remote application itself.
    /// </summary>
    [ServiceContract]
    public interface IRemoteApp : ICommunicationObject
    {
        [OperationContract]
        bool Ping();
    }

    /// <summary>
    /// The remote application's 2D viewer.
    /// </summary>
    [ServiceContract]
    public interface IRemote2dViewer : ICommunicationObject
    {
        [OperationContract]
        bool DocumentOpened(DocumentContext context);

        [OperationContract]
        void ImportDocument(DocumentContext context);

        [OperationContract]
        void SetActive(DocumentContext context);

        [OperationContract]
        void SetRGBMergeMode(DocumentContext context, RGBMergeMode mode);

        [OperationContract]
        void SetPlane(DocumentContext context, int plane);

        [OperationContract]
        void SetTime(DocumentContext context, int time);

        [OperationContract]
        void SetChannelProperties(DocumentContext context, ChannelProperties[] channels);

        [OperationContract]
        void SetZoom(DocumentContext context, float zoom);

        [OperationContract]
        void SetViewport(DocumentContext context, Rect viewport);
    }

    /// <summary>
    /// The remote application's 3D viewer.
    /// </summary>
    [ServiceContract]
    public interface IRemote3dViewer : ICommunicationObject
    {
        [OperationContract]
        bool DocumentOpened(DocumentContext context);

        [OperationContract]
        void SetActive(DocumentContext context);

        [OperationContract]
        void SetRGBMergeMode(DocumentContext context, RGBMergeMode mode);

        [OperationContract]
        void SetTime(DocumentContext context, int time);

        [OperationContract]
        void SetCameraProperties(DocumentContext context, CameraProperties camera);

        [OperationContract]
        void SetProjectionProperties(DocumentContext context, ProjectionProperties projection);

        [OperationContract]
        void SetSceneProperties(DocumentContext context, SceneProperties scene);

        [OperationContract]
        void SetClippingProperties(DocumentContext context, ClippingProperties[] clipping);

        [OperationContract]
        void SetChannelProperties(DocumentContext context, ChannelProperties[] channels);

        [OperationContract]
        void SetOpacityGradation(DocumentContext context, OpacityGradation[] opacity);

        [OperationContract]
        void SetLightingProperties(DocumentContext context, LightingProperties lighting);

        [OperationContract]
        void SetRenderMode(DocumentContext context, RenderMode mode);

        [OperationContract]
        void SetBackground(DocumentContext context, Color3 color);

        [OperationContract]
        void SetIsoSurfaces(DocumentContext context, IsoSurfaceProperties[] isoSurfaces);
    }

    /// <summary>
    /// The remote application's pipeline service.
    /// </summary>
    [ServiceContract]
    public interface IPipelineService : ICommunicationObject
    {
        [OperationContract]
        void SetPipeline(Pipeline pipeline, DocumentContext context);
    }
}
