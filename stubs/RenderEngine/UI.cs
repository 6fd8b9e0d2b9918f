// Stand-in for the volume rendering engine's overlay settings (arivis.eve): background, labels,
// measure box, stereo projection, and the images and labels drawn over the view. It keeps the
// values it is given and draws nothing.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;

namespace arivis.eve
{
    public enum ProjectionMode
    {
        Standard,
        Anaglyph
    }

    public class MeasureboxSetup
    {
        public bool ShowOutlineBox { get; set; }

        public bool ShowGrid { get; set; }

        public bool ShowScale { get; set; }

        public bool ShowScaleInfo { get; set; }
    }

    /// <summary>
    /// Something drawn over the view, known by its id.
    /// </summary>
    public abstract class UIElement
    {
        private static int lastId;

        protected UIElement()
        {
            this.Id = Interlocked.Increment(ref lastId);
        }

        public int Id { get; }

        public bool Visible { get; set; }
    }

    /// <summary>
    /// A bitmap placed at a position of the view, or centred on an axis.
    /// </summary>
    public class UIImage : UIElement
    {
        private UIImage(Bitmap bitmap)
        {
            this.Bitmap = bitmap;
        }

        public Bitmap Bitmap { get; }

        public bool CenterOnX { get; set; }

        public bool CenterOnY { get; set; }

        public Point CenterPosition { get; set; }

        public static UIImage FromBitmap(Bitmap bitmap)
        {
            return new UIImage(bitmap);
        }
    }

    /// <summary>
    /// A text drawn at a point of the scene, in the stack's normalised space.
    /// </summary>
    public class UILabel : UIElement
    {
        public string Text { get; set; }

        public SharpDX.Vector3 Position { get; set; }
    }

    public class UISettings
    {
        private readonly List<UIElement> elements = new List<UIElement>();

        public Color BackgroundColor1 { get; set; }

        public Color BackgroundColor2 { get; set; }

        public Color LabelForeColor { get; set; }

        public Color LabelBackColor { get; set; }

        public Color MeasureBoxMainColor { get; set; }

        public Color MeasureBoxGridColor { get; set; }

        public bool ShowMeasurebox { get; set; }

        public bool ShowOrientationCross { get; set; }

        public MeasureboxSetup MeasureboxSetup { get; set; } = new MeasureboxSetup();

        public bool EnableMomentumMode { get; set; }

        public bool EnableStereo { get; set; }

        public ProjectionMode ProjectionMode { get; set; }

        public Color AnaglyghColorLeft { get; set; }

        public Color AnaglyghColorRight { get; set; }

        public bool RenderOrientationCrossOnAxes { get; set; }

        public bool PanningUpdatesCoR { get; set; }

        public bool RotationUpdatesCoR { get; set; }

        public bool UseLookatMode { get; set; }

        public bool UseOrientationMarker { get; set; }

        public bool ShowPrimaryProgress { get; set; }

        public bool ShowSecondaryProgress { get; set; }

        public bool RenderFontBordered { get; set; }

        public bool UseColoredAxisLabels { get; set; }

        public void addUIElement(UIElement element)
        {
            this.elements.Add(element);
        }

        public void removeUIElement(UIElement element)
        {
            this.elements.Remove(element);
        }

        /// <summary>
        /// The element with the id, or null.
        /// </summary>
        public UIElement getUIElementById(int id)
        {
            return this.elements.FirstOrDefault(e => e.Id == id);
        }

        internal void CopyFrom(UISettings source)
        {
            this.BackgroundColor1 = source.BackgroundColor1;
            this.BackgroundColor2 = source.BackgroundColor2;
            this.elements.Clear();
            this.elements.AddRange(source.elements);
        }
    }
}
