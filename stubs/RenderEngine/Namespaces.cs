// Stand-in for engine namespaces the 3D view's files import without using a type from them.
namespace arivis.IO { internal static class NamespaceMarker { } }
