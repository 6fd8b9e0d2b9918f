// Stand-in for the volume rendering engine's mouse and key handling (arivis.eve): the interactor
// contract, the model's navigation interactors and the picking result. The navigation interactors
// move nothing: each keeps whether a drag holds it and where the mouse was last.
using System.Drawing;
using System.Windows.Forms;
using SharpDX;
using Point = System.Drawing.Point;

namespace arivis.eve
{
    public interface Interactor
    {
        void disengage(bool rerender);

        void handleKeyDown(Keys key);

        void handleKeyUp(Keys key);

        void handleMouseDown(Point location, MouseButtons button);

        void handleMouseMove(Point newLoc);

        void handleMouseUp(Point location, MouseButtons button);

        void handleMouseDoubleClick(Point location, MouseButtons button);

        void handleMouseWheel(float delta, Point location);
    }

    /// <summary>
    /// Rotating, zooming or panning the view by dragging.
    /// </summary>
    public class NavigationInteractor : Interactor
    {
        /// <summary>
        /// True between a press and its release or a disengage.
        /// </summary>
        public bool IsEngaged { get; private set; }

        public Point LastLocation { get; private set; }

        public void disengage(bool rerender)
        {
            this.IsEngaged = false;
        }

        public void handleKeyDown(Keys key)
        {
        }

        public void handleKeyUp(Keys key)
        {
        }

        public void handleMouseDown(Point location, MouseButtons button)
        {
            this.IsEngaged = true;
            this.LastLocation = location;
        }

        public void handleMouseMove(Point newLoc)
        {
            this.LastLocation = newLoc;
        }

        public void handleMouseUp(Point location, MouseButtons button)
        {
            this.IsEngaged = false;
            this.LastLocation = location;
        }

        public void handleMouseDoubleClick(Point location, MouseButtons button)
        {
        }

        public void handleMouseWheel(float delta, Point location)
        {
            this.LastLocation = location;
        }
    }

    /// <summary>
    /// Flying through the volume.
    /// </summary>
    public class FPSInteractor : NavigationInteractor
    {
    }

    public class Interactors
    {
        public Interactor RotationInteractor { get; } = new NavigationInteractor();

        public Interactor ZoomInteractor { get; } = new NavigationInteractor();

        public Interactor PanningInteractor { get; } = new NavigationInteractor();

        public FPSInteractor FPSInteractor { get; } = new FPSInteractor();
    }

    /// <summary>
    /// What a pick hit: the volume data, scene geometry (by id) or neither, with positions in the
    /// stack's normalised space and distances from the camera.
    /// </summary>
    public class PickingResult
    {
        public bool IsDataDropValid { get; set; }

        public bool IsGeoDropValid { get; set; }

        public float DataDistance { get; set; } = float.MaxValue;

        public float GeoDistance { get; set; } = float.MaxValue;

        public Vector3 DataPosInStack { get; set; }

        public Vector3 GeoPosInStack { get; set; }

        public int GeometryId { get; set; }
    }
}
