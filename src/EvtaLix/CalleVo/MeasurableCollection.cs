/*
 * Mirrors a Render3dMeasurableCollection into engine geometry. Each measurable becomes a
 * Representation of sphere instances, an optional line strip and an optional label, all held in
 * the representations dictionary. Setting ZenCollection subscribes to the collection and rebuilds
 * everything. Collection changes add or remove representations, and a change inside one measurable
 * removes it and adds it again whole. After each change, Refresh applies visibility, draw-on-top
 * and selection again, and RaiseModelChanges tells the engine. Coordinates are converted with the
 * volume dimension times the voxel scaling from the model's render settings, as they are when the
 * geometry is built.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Media.Media3D;
using arivis.eve;
using arivis.eve.model;
using Zenlelio.Micro.Imaging3D.ViewModels;
using Vector3 = SharpDX.Vector3;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
    /// <summary>
    /// Shows the view's measurements in the engine: a sphere for each point, a line through the
    /// points, and a label once a measurement is made. Points are held in world space (the stack
    /// in micrometres) and drawn in the stack's normalised space. A sphere's geometry id leads to
    /// its point in the SelectionMap.
    /// </summary>
    internal sealed class MeasurableCollection
    {
        private readonly EveModel model;

        /// <summary>
        /// Keyed by the measurable instance. For the same measurable, Remove must run before Add,
        /// as OnMeasurableChanged does, because Add overwrites the entry and would lose track of
        /// the old geometry.
        /// </summary>
        private readonly Dictionary<Render3dMeasurable, Representation> representations = new Dictionary<Render3dMeasurable, Representation>();

        private Render3dMeasurableCollection zenCollection;

        /// <summary>
        /// Both flags start true, and a label shows only when both are true.
        /// </summary>
        private bool measurementsVisible = true;

        private bool labelsVisible = true;

        public MeasurableCollection(EveModel model)
        {
            this.model = model;
        }

        /// <summary>
        /// Raised when measurements are added to or removed from the view's collection, or the
        /// collection is replaced.
        /// </summary>
        public event EventHandler CollectionChanged;

        /// <summary>
        /// Keyed by sphere geometry id. Only spheres are entered, so the id of a line finds
        /// nothing.
        /// </summary>
        public Dictionary<int, MeasurePoint> SelectionMap { get; } = new Dictionary<int, MeasurePoint>();

        public Render3dMeasurableCollection ZenCollection
        {
            get
            {
                return this.zenCollection;
            }

            set
            {
                // The old collection is unsubscribed before the new one is subscribed.
                // ResetCollection then removes the old drawings through this class's own
                // dictionary, so a null value simply clears everything.
                if (this.zenCollection != null)
                {
                    this.zenCollection.CollectionChanged -= this.OnZenCollectionChanged;
                }

                this.zenCollection = value;
                if (value != null)
                {
                    value.CollectionChanged += this.OnZenCollectionChanged;
                }

                this.ResetCollection();
                this.CollectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool MeasurementsVisible
        {
            get
            {
                return this.measurementsVisible;
            }

            set
            {
                this.measurementsVisible = value;
                this.UpdateVisibility();
            }
        }

        /// <summary>
        /// Write-only. It is read only when label visibility is set in UpdateVisibility.
        /// </summary>
        public bool LabelsVisible
        {
            set
            {
                this.labelsVisible = value;
                this.UpdateVisibility();
            }
        }

        /// <summary>
        /// Labels the measurement with its name at its last point.
        /// </summary>
        public void AddLabelForMeasurable(Render3dMeasurable measurable)
        {
            this.Label(measurable);
            this.UpdateVisibility();
        }

        /// <summary>
        /// Draws the measurements over the volume when the collection asks for it.
        /// </summary>
        public void UpdateMeasurableRenderMode()
        {
            // With no collection, every instance is drawn normally.
            var drawOnTop = this.zenCollection != null && this.zenCollection.IsDrawOnTopEnabled;
            foreach (var instance in this.representations.Values.SelectMany(r => r.Instances))
            {
                instance.DrawOnTop = drawOnTop;
            }
        }

        /// <summary>
        /// Selects the current measurement's current point, or all its points when it has none.
        /// </summary>
        public void UpdateSelection()
        {
            var current = this.zenCollection?.CurrentItem;
            foreach (var point in this.SelectionMap.Values)
            {
                // A CurrentIndex below 0 selects every point of the current measurement. With
                // CurrentIndex 2, only the sphere with PointIndex 2 is selected, and with no
                // current item nothing is selected.
                point.Selected = current != null && point.MeasurableId == current.Identifier
                                 && (current.CurrentIndex < 0 || point.PointIndex == current.CurrentIndex);
            }

            // The engine learns of the changed selection flags only through this notification.
            this.model.RaiseModelChanges(EveModelChanges.GeometryInstance);
        }

        /// <summary>
        /// Draws all measurements anew, for data that may have changed in size or scaling.
        /// </summary>
        public void ResetCollection()
        {
            // ToList copies the keys because Remove edits the dictionary while it is being walked.
            foreach (var measurable in this.representations.Keys.ToList())
            {
                this.Remove(measurable);
            }

            // A reset labels every measurement. An item added through OnZenCollectionChanged is
            // labelled only when AddLabelForMeasurable is called.
            foreach (var measurable in this.zenCollection ?? Enumerable.Empty<Render3dMeasurable>())
            {
                this.Add(measurable);
                this.Label(measurable);
            }

            this.Refresh();
        }

        /// <summary>
        /// From the stack's normalised space (0 to 1 on each axis) to micrometres.
        /// </summary>
        public Point3D NormalizedDataspaceToWorldspace(Point3D point)
        {
            // For 512 by 512 by 100 voxels with a scaling of 0.2, 0.2 and 0.5, the extent is 102.4
            // by 102.4 by 50, so the point (0.5, 0.5, 0.5) maps to (51.2, 51.2, 25).
            var scale = this.WorldspaceExtent;
            return new Point3D(point.X * scale.X, point.Y * scale.Y, point.Z * scale.Z);
        }

        private Vector3 WorldspaceExtent
        {
            get
            {
                var settings = this.model.RenderSettings;
                // The Vector3 product is taken component by component: each axis's voxel count
                // times its voxel size.
                return settings.VolumeDimension * settings.VoxelScaling;
            }
        }

        private Vector3 WorldspaceToNormalizedDataspace(Point3D point)
        {
            var scale = this.WorldspaceExtent;
            // The inverse of NormalizedDataspaceToWorldspace, narrowed to float. An extent of zero
            // on an axis gives infinity or NaN on that axis, as float division does.
            return new Vector3((float)point.X / scale.X, (float)point.Y / scale.Y, (float)point.Z / scale.Z);
        }

        private void OnZenCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // A Reset carries no old items, so the drawing is rebuilt from the whole collection
            // instead.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                this.ResetCollection();
            }
            else
            {
                // Old items are removed before new ones are added, so a Replace or Move that names
                // the same item in both lists redraws it once.
                foreach (Render3dMeasurable measurable in e.OldItems ?? new Render3dMeasurable[0])
                {
                    this.Remove(measurable);
                }

                foreach (Render3dMeasurable measurable in e.NewItems ?? new Render3dMeasurable[0])
                {
                    this.Add(measurable);
                }

                this.Refresh();
            }

            this.CollectionChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnMeasurableChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var measurable = (Render3dMeasurable)sender;
            // The label is read before Remove drops the representation, so only a measurement that
            // had a label gets one back.
            var label = this.representations[measurable].Label;
            this.Remove(measurable);
            this.Add(measurable);
            if (label != null)
            {
                this.Label(measurable);
            }

            this.Refresh();
        }

        /// <summary>
        /// Brings visibility, draw-on-top and selection up to date once the measurements changed.
        /// </summary>
        private void Refresh()
        {
            this.UpdateVisibility();
            this.UpdateMeasurableRenderMode();
            this.UpdateSelection();
        }

        /// <summary>
        /// Puts the measurement's name at its last point, creating the label on first use.
        /// </summary>
        private void Label(Render3dMeasurable measurable)
        {
            Representation representation;
            // An empty measurement has no last point to put a label at, and one not drawn has no
            // representation to hold it.
            if (measurable.Count == 0 || !this.representations.TryGetValue(measurable, out representation))
            {
                return;
            }

            if (representation.Label == null)
            {
                representation.Label = new UILabel();
                this.model.RenderSettings.UI.addUIElement(representation.Label);
            }

            representation.Label.Text = measurable.Name;
            // The label sits at the last point. For a measurement of three points, that is the
            // point at index 2.
            representation.Label.Position = this.WorldspaceToNormalizedDataspace(measurable[measurable.Count - 1]);
        }

        private void Add(Render3dMeasurable measurable)
        {
            var representation = new Representation();
            var points = new List<Vector3>();
            // Each point gets its own sphere, entered in SelectionMap under the sphere's id
            // together with its measurable id and index, so that UpdateSelection can match it.
            for (var i = 0; i < measurable.Count; i++)
            {
                var position = this.WorldspaceToNormalizedDataspace(measurable[i]);
                points.Add(position);
                var sphere = MeasurableGeometryProvider.ProvideMeasurableSphere();
                sphere.Position = position;
                this.model.RenderSettings.Geometry.addGeometryInstance(sphere);
                var point = new MeasurePoint { GeometricRepresentation = sphere, MeasurableId = measurable.Identifier, PointIndex = i };
                representation.Points.Add(point);
                this.SelectionMap[sphere.Id] = point;
            }

            // A single point gets no line. A polygon with points A, B and C is drawn as A, B, C, A
            // to close it, and a two-point polygon as A, B, A.
            if (points.Count > 1)
            {
                if (measurable.Tool == Render3dMeasurementTool.Polygon)
                {
                    points.Add(points[0]);
                }

                representation.Line = MeasurableGeometryProvider.ProvideMeasurableLinestrip(measurable.Name, points);
                this.model.RenderSettings.Geometry.addGeometryInstance(representation.Line);
            }

            this.representations[measurable] = representation;
            // Subscribing here and unsubscribing in Remove keeps one OnMeasurableChanged handler
            // for each drawn measurement.
            measurable.CollectionChanged += this.OnMeasurableChanged;
        }

        private void Remove(Render3dMeasurable measurable)
        {
            Representation representation;
            if (!this.representations.TryGetValue(measurable, out representation))
            {
                return;
            }

            measurable.CollectionChanged -= this.OnMeasurableChanged;
            foreach (var instance in representation.Instances)
            {
                // Both the line and the spheres go through Instances. Removing the line's id from
                // SelectionMap finds no entry and does nothing.
                this.model.RenderSettings.Geometry.removeGeometryInstance(instance);
                this.SelectionMap.Remove(instance.Id);
            }

            if (representation.Label != null)
            {
                this.model.RenderSettings.UI.removeUIElement(representation.Label);
            }

            this.representations.Remove(measurable);
        }

        private void UpdateVisibility()
        {
            foreach (var representation in this.representations.Values)
            {
                foreach (var instance in representation.Instances)
                {
                    // The line and the spheres follow MeasurementsVisible alone, while labels also
                    // need LabelsVisible.
                    instance.Visible = this.measurementsVisible;
                }

                if (representation.Label != null)
                {
                    representation.Label.Visible = this.measurementsVisible && this.labelsVisible;
                }
            }

            // One notification covers both the geometry changes and the label changes.
            this.model.RaiseModelChanges(EveModelChanges.GeometryInstance | EveModelChanges.UISettingsChanged);
        }

        /// <summary>
        /// What the engine shows of one measurement.
        /// </summary>
        private sealed class Representation
        {
            public List<MeasurePoint> Points { get; } = new List<MeasurePoint>();

            public GeometryInstance Line { get; set; }

            public UILabel Label { get; set; }

            public IEnumerable<GeometryInstance> Instances
            {
                get
                {
                    var spheres = this.Points.Select(p => p.GeometricRepresentation);
                    // Built again from Points and Line each time it is read, so it shows the line
                    // as it is at that moment.
                    return this.Line == null ? spheres : spheres.Concat(new[] { this.Line });
                }
            }
        }
    }
}
