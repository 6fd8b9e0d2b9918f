// Stand-in for host namespaces the 3D view's files import without using a type from them.
namespace Zenlelio.Micro.Interop.External { internal static class NamespaceMarker { } }
namespace Zenlelio.Micro.Imaging.GUI { internal static class NamespaceMarker { } }
namespace Zenlelio.Micro.Imaging.Connectivity { internal static class NamespaceMarker { } }
namespace Zenlelio.Micro.Imaging.Properties { internal static class NamespaceMarker { } }
namespace Zenlelio.Micro.Imaging.Processing.Parameterization { internal static class NamespaceMarker { } }
