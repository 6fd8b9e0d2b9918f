/*
 * Lets the user edit measurements in the 3D view with the left mouse button. Pressing on one of
 * the three slice geometries (ids 1 to 3) starts dragging that slice along its normal. Pressing on
 * a registered measure point makes its measurable current, with that point as the active index. A
 * short click on picked data moves the active point there. State carries across the press, move
 * and release sequence in sliceInteraction and deselectOnMouseUp, and MouseDistance from the base
 * class decides whether a release counts as a click.
 */
using arivis.eve;
using arivis.eve.model;
using arivis.eve.support;
using SharpDX;
using System;
using System.Linq;
using System.Windows.Forms;
using Point = System.Drawing.Point;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
    internal class EditMeasurableInteractor : MeasurableInteractor
    {
        #region Private Fields

        /// <summary>
        /// Set when a press hits neither data nor geometry. The release then clears the current
        /// measurable, or drops the request if the mouse was dragged.
        /// </summary>
        private bool deselectOnMouseUp;
        /// <summary>
        /// True from a press on a slice until the left-button release. While it is set, moves drag
        /// the slice and the base interactor receives no move events.
        /// </summary>
        private bool sliceInteraction;

        #endregion

        #region Public Constructors

        public EditMeasurableInteractor(EveModel model, EveController controller, MeasurableCollection measurableCollection)
            : base(model, controller, measurableCollection)
        {
            sliceInteraction = false;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Updated on every move: true over a slice, while dragging one, or over a geometry id
        /// present in SelectionMap.
        /// </summary>
        public bool IsHoveringOverSelectable { get; private set; }

        #endregion

        #region Internal Methods

        internal override void InternalMouseDown(Point location, MouseButtons button) 
        {
            if (button != MouseButtons.Left) return;

            PickingResult pr = Controller.getPickingInfo(location.X, location.Y);

            // Ids 1 to 3 map to slice indices 0 to 2. The StartInteractiveOperation call here is
            // paired with EndInteractiveOperation on the left release.
            if (pr.GeometryId > 0 && pr.GeometryId < 4)
            {
                Model.RenderSettings.selectSlice(pr.GeometryId - 1);
                sliceInteraction = true;
                Model.StartInteractiveOperation();
                return;
            }          

            if (pr.GeometryId > 3)
            {
                MeasurePoint mp;
                // Only ids registered in SelectionMap are measure points, so other ids above 3 are
                // ignored.
                if (MeasurableCollection.SelectionMap.TryGetValue(pr.GeometryId, out mp))
                {
                    var measurable = MeasurableCollection.ZenCollection.FirstOrDefault(m => m.Identifier == mp.MeasurableId);
                    measurable.CurrentIndex = mp.PointIndex;

                    // Clearing first means the second assignment is a change of value, even when
                    // the same measurable was already current and only its CurrentIndex was
                    // updated.
                    MeasurableCollection.ZenCollection.CurrentItem = null;
                    MeasurableCollection.ZenCollection.CurrentItem = measurable;
                }
            }
            else if (!pr.IsDataDropValid && !pr.IsGeoDropValid)
            {
                // deselect all if we clicked below the clipping slices
                // don't do it now since the user might want to emark again since the mouse did not move
                deselectOnMouseUp = true;
            }
        }

        internal override bool InternalMouseMove(Point newLoc, Point mouseDelta) 
        {
            PickingResult pr = Controller.getPickingInfo(newLoc.X, newLoc.Y);

            if (pr.GeometryId > 0 && pr.GeometryId < 4 || sliceInteraction)
                IsHoveringOverSelectable = true;
            else if (pr.GeometryId > 3 && MeasurableCollection.SelectionMap.ContainsKey(pr.GeometryId))
                IsHoveringOverSelectable = true;
            else
                IsHoveringOverSelectable = false;

            if (sliceInteraction && Model.RenderSettings.SelectedSlice != null)
            {
                // A zero delta, such as the one sent at the end of InternalMouseUp, only refreshes
                // the hover state.
                if (mouseDelta.X == 0 && mouseDelta.Y == 0)
                    return false;

                float movementAmount = 0.0f;
                Vector3 movementVec = Model.RenderSettings.SelectedSlice.Normal;

                // The dominant axis picks the drag direction. For example, a delta of (5, -2)
                // gives 0.005 along the normal. The normal is flipped if it points 90 degrees or
                // more away from camera right, so the slice follows the cursor on screen.
                if (Math.Abs(mouseDelta.X) > Math.Abs(mouseDelta.Y))
                {
                    movementAmount = (float)mouseDelta.X * 0.001f;
                    float angle = VectorEx.Angle(movementVec, Model.RenderSettings.Camera.Right) * GeometryOperations.RadToDeg;
                    if (angle >= 90.0f)
                        movementVec = Model.RenderSettings.SelectedSlice.Normal * -1.0f;
                }
                else
                {
                    // Screen Y grows downward, so the delta is negated: a delta of (1, -10) moves
                    // the slice 0.01 toward camera up, with the same flip check.
                    movementAmount = -(float)mouseDelta.Y * 0.001f;
                    float angle = VectorEx.Angle(movementVec, Model.RenderSettings.Camera.Up) * GeometryOperations.RadToDeg;
                    if (angle >= 90.0f)
                        movementVec = Model.RenderSettings.SelectedSlice.Normal * -1.0f;
                }

                Vector3 newPos = Model.RenderSettings.SelectedSlice.Position + movementVec * movementAmount;

                // Keeps the slice strictly inside a volume centred on the origin. With
                // VolumeDimension.X of 2, the X position stays within -0.999 to 0.999.
                float gap = 0.001f;
                newPos.X = Math.Min(Model.RenderSettings.VolumeDimension.X / 2.0f - gap, newPos.X);
                newPos.X = Math.Max(-Model.RenderSettings.VolumeDimension.X / 2.0f + gap, newPos.X);

                newPos.Y = Math.Min(Model.RenderSettings.VolumeDimension.Y / 2.0f - gap, newPos.Y);
                newPos.Y = Math.Max(-Model.RenderSettings.VolumeDimension.Y / 2.0f + gap, newPos.Y);

                newPos.Z = Math.Min(Model.RenderSettings.VolumeDimension.Z / 2.0f - gap, newPos.Z);
                newPos.Z = Math.Max(-Model.RenderSettings.VolumeDimension.Z / 2.0f + gap, newPos.Z);

                Model.RenderSettings.SelectedSlice.Position = newPos;

                Model.RaiseModelChanges(EveModelChanges.SlicingPosition);

                // Returning false stops the base interactor from also acting on this drag.
                return false;
            }

            return true;
        }

        internal override void InternalMouseUp(Point location, MouseButtons button) 
        {
            if (button != MouseButtons.Left) return;

            // Clears the slice selection on every left release, whether or not it was a drag, and
            // announces the change below.
            Model.RenderSettings.selectSlice(-1);

            if (sliceInteraction)
            {
                sliceInteraction = false;
                Model.EndInteractiveOperation();
            }

            Model.RaiseModelChanges(EveModelChanges.SliceSelection);

            // Releases after more than 2 pixels of travel on either axis count as a drag, so no
            // deselect or point edit happens, and a deselect asked for by the press is dropped.
            if (MouseDistance.X > 2 || MouseDistance.Y > 2)
            {
                deselectOnMouseUp = false;
                return;
            }

            PickingResult pr = Controller.getPickingInfo(location.X, location.Y);

            if (deselectOnMouseUp)
            {
                MeasurableCollection.ZenCollection.CurrentItem = null;
                deselectOnMouseUp = false;
            }

            var currentMeasurable = MeasurableCollection.ZenCollection.CurrentItem;
            // An edit needs a current measurable and a valid hit on either data or geometry.
            if (currentMeasurable != null && (pr.IsDataDropValid || pr.IsGeoDropValid))
            {
                // if we haven't moved the mouse since mouse down and therefore have picked the image data, do an editing step
                if (pr.GeometryId < 4 || !MeasurableCollection.SelectionMap.ContainsKey(pr.GeometryId))
                {
                    // An index of -1 or below leaves the measurable unchanged.
                    if (currentMeasurable.CurrentIndex > -1)
                    {
                        // Takes whichever hit is nearer, image data or geometry, and stores it
                        // after converting it from normalized data space to world space.
                        var picked = pr.DataDistance < pr.GeoDistance ? pr.DataPosInStack.ToPoint3D() : pr.GeoPosInStack.ToPoint3D();
                        currentMeasurable[currentMeasurable.CurrentIndex] = MeasurableCollection.NormalizedDataspaceToWorldspace(picked);
                    }
                }
            }

            // update the representation geometry (highlighting for instance)
            InternalMouseMove(location, new Point(0, 0));
        }

        #endregion
    }
}
