// Stand-in for the volume rendering engine's mesher (arivis.eve.meshing) and its grid types. The
// mesher is not rebuilt: it samples the model it is given and hands back a mesh without faces.
using System;
using System.Collections.Generic;
using arivis.eve.data;

namespace arivis.eve.data
{
    public struct Point
    {
        public Point(double x, double y, double z)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }
    }

    /// <summary>
    /// A box between two corner points, both inclusive.
    /// </summary>
    public class Region
    {
        public Region(Point min, Point max)
        {
            this.Min = min;
            this.Max = max;
        }

        public Point Min { get; }

        public Point Max { get; }

        public double Width => this.Max.X - this.Min.X;

        public double Height => this.Max.Y - this.Min.Y;

        public double Depth => this.Max.Z - this.Min.Z;
    }
}

namespace arivis.eve.meshing
{
    public interface Logger
    {
        void Debug(string message);

        void Debug(string message, Exception exception);

        void DebugFormat(string format, params object[] args);

        void Error(string message);

        void Error(string message, Exception exception);

        void ErrorFormat(string format, params object[] args);

        void Warning(string message);

        void Warning(string message, Exception exception);

        void WarningFormat(string format, params object[] args);

        void Info(string message);

        void Info(string message, Exception exception);

        void InfoFormat(string format, params object[] args);

        IEveLogger GetLogger(string name);

        IEveLogger GetLogger(Type type);
    }

    public interface IProgressMonitor
    {
        string SubTask { get; set; }

        bool IsCanceled { get; }

        void BeginTask(string name);

        void Worked(double percentageWorked);

        void Done();
    }

    /// <summary>
    /// Reports its work to a parent as the given share of the parent's 100 percent.
    /// </summary>
    public class SubProgressMonitor : IProgressMonitor
    {
        private readonly IProgressMonitor parent;
        private readonly double share;

        public SubProgressMonitor(IProgressMonitor parent, double share)
        {
            this.parent = parent;
            this.share = share;
        }

        public string SubTask { get; set; }

        public bool IsCanceled => this.parent.IsCanceled;

        public void BeginTask(string name)
        {
            this.SubTask = name;
        }

        public void Worked(double percentageWorked)
        {
            this.parent.Worked(percentageWorked * this.share / 100.0);
        }

        public void Done()
        {
        }
    }

    public class NullProgressMonitor : IProgressMonitor
    {
        public string SubTask { get; set; }

        public bool IsCanceled => false;

        public void BeginTask(string name)
        {
        }

        public void Worked(double percentageWorked)
        {
        }

        public void Done()
        {
        }
    }

    /// <summary>
    /// A grid of values at a location; values are stored x first, then y, then z.
    /// </summary>
    public class ScalarField
    {
        public ScalarField(Point location, int gridWidth, int gridHeight, int gridDepth)
        {
            this.Location = location;
            this.GridWidth = gridWidth;
            this.GridHeight = gridHeight;
            this.GridDepth = gridDepth;
            this.Values = new float[gridWidth * gridHeight * gridDepth];
        }

        public Point Location { get; }

        public int GridWidth { get; }

        public int GridHeight { get; }

        public int GridDepth { get; }

        public float[] Values { get; }
    }

    /// <summary>
    /// A volume the mesher samples: positive inside the surface, negative outside.
    /// </summary>
    public interface IImplicitModel
    {
        Region Bounds { get; }

        void Sample(ScalarField scalarField);
    }

    public class Mesh
    {
        public List<Vertex> Vertices { get; } = new List<Vertex>();

        public List<Face> Faces { get; } = new List<Face>();

        public int FaceCount => this.Faces.Count;

        public class Vertex
        {
            public Point Position { get; set; }

            public Point Normal { get; set; }
        }

        public class Face
        {
            public int V0 { get; set; }

            public int V1 { get; set; }

            public int V2 { get; set; }

            public bool HasNormalIndices { get; set; }

            public int N0 { get; set; }

            public int N1 { get; set; }

            public int N2 { get; set; }
        }
    }

    public class Mesher
    {
        public float DecimationFactor { get; set; }

        public int NumSmoothIterations { get; set; }

        /// <summary>
        /// Samples the whole grid of the input once, reports the work done and hands back a mesh
        /// without faces: the stand-in builds no surface.
        /// </summary>
        public Mesh Run(Input input, IProgressMonitor monitor, Logger logger)
        {
            monitor.BeginTask("Meshing");
            input.Model.Sample(new ScalarField(new Point(0, 0, 0), input.Width, input.Height, input.Depth));
            monitor.Worked(100);
            monitor.Done();
            return new Mesh();
        }

        public class Input
        {
            public Input(IImplicitModel model, int width, int height, int depth)
            {
                this.Model = model;
                this.Width = width;
                this.Height = height;
                this.Depth = depth;
            }

            public IImplicitModel Model { get; }

            public int Width { get; }

            public int Height { get; }

            public int Depth { get; }
        }
    }
}
