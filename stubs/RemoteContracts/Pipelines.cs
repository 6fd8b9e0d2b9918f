// Stand-in for the remote analysis application's pipeline data types (arivis.browser.remote.interop).
using System.Runtime.Serialization;

namespace arivis.browser.remote.interop
{
    /// <summary>
    /// An analysis pipeline, given either inline by its definition or by the path of its file.
    /// </summary>
    [DataContract]
    public class Pipeline
    {
        public Pipeline(string name, string definition)
            : this(name, definition, string.Empty)
        {
        }

        public Pipeline(string name, string definition, string path)
        {
            Name = name;
            Definition = definition;
            Path = path;
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Definition { get; set; }

        [DataMember]
        public string Path { get; set; }
    }

    /// <summary>
    /// A named group of pipelines and nested groups.
    /// </summary>
    [DataContract]
    public class PipelineGroup
    {
        public PipelineGroup(string name)
        {
            Name = name;
            Pipelines = new Pipeline[0];
            PipelineGroups = new PipelineGroup[0];
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public Pipeline[] Pipelines { get; set; }

        [DataMember]
        public PipelineGroup[] PipelineGroups { get; set; }
    }
}
