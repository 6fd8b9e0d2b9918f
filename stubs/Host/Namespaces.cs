// Stand-in for host namespaces the plug-in imports without using a type from them yet.
namespace Zenlelio.Micro.Controls.Interfaces { internal static class NamespaceMarker { } }
namespace Zenlelio.Micro.Frameserver.Interface.Services { internal static class NamespaceMarker { } }
namespace Zenlelio.Micro.Frameserver.Interface.InteropBits { internal static class NamespaceMarker { } }
namespace Zenlelio.Micro.ImageR { internal static class NamespaceMarker { } }
namespace Zenlelio.Micro.GUI.ViewEngine { internal static class NamespaceMarker { } }
namespace Zenlelio.Micro.Processing.GUI { internal static class NamespaceMarker { } }
namespace Zenlelio.Micro.Eve.Utilities { internal static class NamespaceMarker { } }
namespace Zenlelio.Micro.Processing.GUI.Jobs { internal static class NamespaceMarker { } }
namespace Zenlelio.Micro.Processing.Analysis.Logger { internal static class NamespaceMarker { } }
