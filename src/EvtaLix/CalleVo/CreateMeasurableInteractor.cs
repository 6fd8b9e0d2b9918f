/*
 * Turns mouse clicks in the 3D view into measurement points and builds one measurable at a time in
 * the measurable collection. A left click that was not dragged picks a position, taking the data
 * hit or the geometry hit, whichever is nearer. The first such click creates a measurable of the
 * current tool type; later clicks add points until the tool's completion rule is met. Completion
 * clears the in-progress measurable and raises MeasurableCreationCompleted. If there are too few
 * points, the measurable is removed instead, either at once or after a yield.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Media.Media3D;
using arivis.eve;
using arivis.eve.model;
using MouseButtons = System.Windows.Forms.MouseButtons;
using Point = System.Drawing.Point;
using Render3dMeasurable = Zenlelio.Micro.Imaging3D.ViewModels.Render3dMeasurable;
using Render3dMeasurementTool = Zenlelio.Micro.Imaging3D.ViewModels.Render3dMeasurementTool;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
    class CreateMeasurableInteractor : MeasurableInteractor
    {
        /// <summary>
        /// The measurable that is receiving points; null whenever no creation is in progress.
        /// </summary>
        private Render3dMeasurable currentMeasurable;
        private Render3dMeasurementTool measurableType;
        /// <summary>
        /// Set only while AddMeasurable runs, so that any Abort call during that time returns
        /// without removing anything.
        /// </summary>
        private bool preventAbort;

        public CreateMeasurableInteractor(EveModel model, EveController controller, MeasurableCollection measurableCollection)
            : base(model, controller, measurableCollection)
        {
            this.currentMeasurable = null;
        }

        public event EventHandler<Render3dMeasurable> MeasurableCreationCompleted;

        public Render3dMeasurementTool MeasurableType
        {
            get { return this.measurableType; }
            // Changing the tool ends the current measurable as a non-mouse completion: with enough
            // points it is published; otherwise it is removed after a yield.
            set
            {
                this.measurableType = value;
                this.CompleteMeasurableCreation(false);
            }
        }

        public void Abort()
        {
            this.Abort(true);
        }

        internal override void InternalMouseUp(Point location, MouseButtons button)
        {
            // For polygons, the right button is the only way to close the shape, so it is checked
            // before the left-button filter.
            if(button == MouseButtons.Right && this.MeasurableType == Render3dMeasurementTool.Polygon)
            {
                this.CompleteMeasurableCreation(true);
                return;
            }
            if(button != MouseButtons.Left)
                return;

            // don't add a new measuring point if the mouse was dragged more than a few pixel 
            if(this.MouseDistance.X > 2 || this.MouseDistance.Y > 2)
                return;

            PickingResult pr = this.Controller.getPickingInfo(location.X, location.Y);

            if(!pr.IsDataDropValid && !pr.IsGeoDropValid)
                return;

            // Of the two hits, the one with the smaller distance wins; if only one hit is valid,
            // the invalid one is assumed to report the larger distance.
            var point = pr.DataDistance < pr.GeoDistance ? pr.DataPosInStack.ToPoint3D() : pr.GeoPosInStack.ToPoint3D();

            if(this.currentMeasurable != null)
            {
                this.currentMeasurable.Add(this.MeasurableCollection.NormalizedDataspaceToWorldspace(point));
                // A distance measurable is completed on the first point added here, which is its
                // second point overall; an angle is completed on its third point; polygon and
                // polyline measurables keep growing.
                if(this.MeasurableType == Render3dMeasurementTool.Distance)
                {
                    this.CompleteMeasurableCreation(true);
                } else if(this.MeasurableType == Render3dMeasurementTool.Angle && this.currentMeasurable.Count == 3)
                {
                    this.CompleteMeasurableCreation(true);
                }
            } else if(this.MeasurableType != Render3dMeasurementTool.Spot)
            {
                this.preventAbort = true;
                try
                {
                    this.currentMeasurable = this.MeasurableCollection.ZenCollection.AddMeasurable(this.MeasurableType);
                }
                finally
                {
                    // Cleared in finally so that an exception thrown by AddMeasurable cannot leave
                    // Abort disabled.
                    this.preventAbort = false;
                }
                this.currentMeasurable.Add(this.MeasurableCollection.NormalizedDataspaceToWorldspace(point));
            }
        }

        private void CompleteMeasurableCreation(bool isMouseEvent)
        {
            if(this.currentMeasurable == null)
                return;
            int minimalPointCount;
            // Minimum point counts per tool. For example, switching tools after one polyline point
            // gives Count 1 < 2, so that polyline is aborted.
            switch(this.currentMeasurable.Tool)
            {
                case Render3dMeasurementTool.Distance:
                case Render3dMeasurementTool.Polygon:
                case Render3dMeasurementTool.Polyline:
                    minimalPointCount = 2;
                    break;
                case Render3dMeasurementTool.Angle:
                    minimalPointCount = 3;
                    break;
                default:
                    minimalPointCount = 1;
                    break;
            }

            if(this.currentMeasurable.Count < minimalPointCount)
            {
                // A mouse-driven completion removes the measurable synchronously; completions from
                // the type setter defer the removal.
                this.Abort(!isMouseEvent);
                return;
            }
            var measurable = this.currentMeasurable;
            // The field is cleared before the event is raised, so handlers see no creation in
            // progress.
            this.currentMeasurable = null;
            if(this.MeasurableCreationCompleted != null)
            {
                this.MeasurableCreationCompleted(this, measurable);
            }
        }

        /// <summary>
        /// The field is nulled before any await, so new clicks start a fresh measurable while a
        /// deferred removal is still pending.
        /// </summary>
        private async void Abort(bool @async)
        {
            if(preventAbort || this.currentMeasurable == null)
                return;

            Render3dMeasurable measurable = this.currentMeasurable;
            this.currentMeasurable = null;
            // Task.Yield moves the removal after the current call stack has returned.
            if(@async)
                await Task.Yield();
            this.MeasurableCollection.ZenCollection.Remove(measurable);
        }
    }
}
