// Stand-in for the host application's correlative workspace: its document with the nodes it
// holds (image file, display settings, plane coordinate, alignment), the service that hands out
// the open workspace, and the helper that gathers the alignment of two nodes.
using System.Collections.Generic;
using System.Numerics;
using Zenlelio.Micro.Document;
using Zenlelio.Micro.Frameserver.Interface;
using Zenlelio.Micro.Imaging.View;

namespace Zenlelio.Micro.CorrelativeWorkspace
{
    public interface ICorrelativeWorkspaceInfoService
    {
        DocumentBase CorrelativeWorkspace { get; }
    }

    public class CorrelativeWorkspaceInfoService : ICorrelativeWorkspaceInfoService
    {
        public DocumentBase CorrelativeWorkspace { get; set; }
    }

    /// <summary>
    /// One image node of the workspace.
    /// </summary>
    public class CwsNode : INodeInfo
    {
        public string Name { get; set; }

        public string FileName { get; set; }

        public DisplaySetting DisplaySetting { get; set; }

        public IPlaneCoordinate PlaneCoordinate { get; set; }

        /// <summary>
        /// Alignments from this node to others, by the other node's id.
        /// </summary>
        public Dictionary<int, Matrix4x4> Alignments { get; } = new Dictionary<int, Matrix4x4>();
    }

    public partial class CwsDocument : DocumentBase
    {
        public CwsDocument()
        {
            this.ProjectTreeView = new CwsProjectTreeView(this);
        }

        public Dictionary<int, CwsNode> Nodes { get; } = new Dictionary<int, CwsNode>();

        public CwsProjectTreeView ProjectTreeView { get; }

        public DisplaySetting InterimGetZenDisplaySettings(int nodeId)
        {
            return this.Nodes.TryGetValue(nodeId, out var node) ? node.DisplaySetting : null;
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown node.
        /// </summary>
        public IPlaneCoordinate GetFrameservedNodePlaneCoordinate(int nodeId)
        {
            return this.Nodes[nodeId].PlaneCoordinate;
        }
    }

    public class CwsProjectTreeView
    {
        private readonly CwsDocument document;

        public CwsProjectTreeView(CwsDocument document)
        {
            this.document = document;
        }

        public INodeInfo GetNodeInfo(int nodeId, NodeInformationType type)
        {
            return this.document.Nodes.TryGetValue(nodeId, out var node) ? node : null;
        }
    }

    public static class AutomaticAlignmentHelper
    {
        public class AlignmentInformation
        {
            public string FilenameA { get; set; }

            public string FilenameB { get; set; }

            /// <summary>
            /// Places node B relative to node A; identity when the two are not aligned.
            /// </summary>
            public Matrix4x4 Transformation1To2 { get; set; }
        }

        public static AlignmentInformation GatherAlignmentInformation(CwsDocument document, int nodeIdA, int nodeIdB)
        {
            var nodeA = document.Nodes[nodeIdA];
            return new AlignmentInformation
            {
                FilenameA = nodeA.FileName,
                FilenameB = document.Nodes[nodeIdB].FileName,
                Transformation1To2 = nodeA.Alignments.TryGetValue(nodeIdB, out var m) ? m : Matrix4x4.Identity,
            };
        }
    }
}

namespace Zenlelio.Micro.Frameserver.Interface
{
    /// <summary>
    /// The plane of a frameserved image that a node shows.
    /// </summary>
    public interface IPlaneCoordinate
    {
    }

    public enum NodeInformationType
    {
        Name
    }

    public interface INodeInfo
    {
        string Name { get; }
    }
}
