// Stand-in for the remote analysis application's document data types (arivis.browser.remote.interop).
using System.Runtime.Serialization;

namespace arivis.browser.remote.interop
{
    public enum ViewerType
    {
        Viewer2d,
        Viewer3d
    }

    public enum RGBMergeMode
    {
        Batch,
        Maximum
    }

    /// <summary>
    /// Identifies a document shared with the remote application: the original file, the copy the
    /// application opens, and the viewer it is shown in.
    /// </summary>
    [DataContract]
    public class DocumentContext
    {
        [DataMember]
        public ViewerType ViewerType { get; set; }

        [DataMember]
        public string OriginalFile { get; set; }

        [DataMember]
        public string CopyFile { get; set; }
    }

    /// <summary>
    /// A view setting and an optional pipeline waiting to be applied to a document.
    /// </summary>
    [DataContract]
    public class ContextAwareSetting
    {
        [DataMember]
        public DocumentContext DocumentContext { get; set; }

        [DataMember]
        public ViewSetting ViewSetting { get; set; }

        [DataMember]
        public Pipeline SelectedPipeline { get; set; }
    }
}
