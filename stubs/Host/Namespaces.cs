// Stand-in for host namespaces the plug-in imports without using a type from them yet.
namespace Zenlelio.Micro.Processing.GUI.Jobs { internal static class NamespaceMarker { } }
namespace Zenlelio.Micro.Processing.Analysis.Logger { internal static class NamespaceMarker { } }
