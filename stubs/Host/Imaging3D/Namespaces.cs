// Stand-in for host namespaces the 3D view's files import without using a type from them.
namespace Zenlelio.Micro.CustomActivities { internal static class NamespaceMarker { } }
namespace Zenlelio.Micro.RichTextProperties { internal static class NamespaceMarker { } }
namespace Zenlelio.Micro.Scanning { internal static class NamespaceMarker { } }
namespace Zenlelio.Micro.Scanning.Video { internal static class NamespaceMarker { } }
namespace Zenlelio.Micro.IxAccessors { internal static class NamespaceMarker { } }
namespace Zenlelio.Micro.Imaging3D.Views2d { internal static class NamespaceMarker { } }
namespace Zenlelio.Micro.Imaging.SystemEvents { internal static class NamespaceMarker { } }
