// Stand-in for the host application's 3D render series (Zenlelio.Micro.Imaging3D.ViewModels): the
// render settings of each frame, the size to render at, and a preview that shows a frame's camera
// on the view's settings.
using System.Collections.Generic;
using System.Windows;

namespace Zenlelio.Micro.Imaging3D.ViewModels
{
    public partial class Render3dSeries
    {
        private readonly Render3dSettings view;

        /// <summary>
        /// A series of the given frames, previewed on the view's settings.
        /// </summary>
        public Render3dSeries(string name, Render3dSettings view, IEnumerable<Render3dSettings> frames)
        {
            this.Name = name;
            this.view = view;
            this.Frames = new List<Render3dSettings>(frames);
        }

        /// <summary>
        /// Shows the frame with the index.
        /// </summary>
        public delegate void SetFrame(int frame);

        public string Name { get; }

        public string LocalizedName => Localizer.Instance.GetString("Render3dSeries_" + this.Name, this.Name);

        public List<Render3dSettings> Frames { get; }

        public int NumberOfFrames => this.Frames.Count;

        /// <summary>
        /// The size of the rendered frames, or none for the view's size.
        /// </summary>
        public Size? FixedResolution { get; set; }

        public bool IsPreviewReady => this.Frames.Count > 0;

        public bool IsPreviewEnabled { get; set; }

        public IEnumerable<Render3dSettings> GetFrames()
        {
            return this.Frames;
        }

        /// <summary>
        /// The series' description for the audit trail: its name and number of frames.
        /// </summary>
        public IXStorage GetAuditTrail()
        {
            var storage = new XStorage("Render3dSeries");
            storage.SetElementValue("Name", this.Name);
            storage.SetElementValue("NumberOfFrames", this.NumberOfFrames);
            return storage;
        }

        public SetFrame GetPreviewInterpolator()
        {
            return frame => this.view.Camera = this.Frames[frame].Camera;
        }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
