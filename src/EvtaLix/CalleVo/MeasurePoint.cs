/*
 * Holds one measure point of a measurable, identified by MeasurableId and PointIndex, together
 * with the sphere that draws it. It recolors that sphere to show selection.
 */
using System;
using System.Windows.Forms;

using Zenlelio.Micro.Imaging;

using sharpDX = SharpDX;
using arivis.eve.support;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
    internal class MeasurePoint
    {
        private arivis.eve.GeometryInstance geoRepresentation;
        private sharpDX.Color3 geometryColor;
        private Boolean isSelected;

        public System.Windows.Media.Color Color
        {
            get { return geometryColor.ToColor(); }
            set
            {
                geometryColor = (sharpDX.Color3)value.ToVector3();
                this.UpdateSelectionState();
            }
        }

        public arivis.eve.GeometryInstance GeometricRepresentation
        {
            get { return geoRepresentation; }
            set
            {
                // Adopts the instance's current surface color as the base color. The Color and
                // Selected setters write to this instance, so it must be set before either of
                // them.
                geoRepresentation = value;
                geometryColor = geoRepresentation.SurfaceColor;
            }
        }

        public Int32 MeasurableId { get; set; }

        public Int32 PointIndex { get; set; }

        public Boolean Selected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                this.UpdateSelectionState();
            }
        }

        private void UpdateSelectionState()
        {
            // Selection overrides the base color with a fixed (0, 1, 1), and deselecting restores
            // the stored base color.
            geoRepresentation.SurfaceColor = isSelected ? new sharpDX.Color3(0f, 1f, 1f) : geometryColor;
        }
    }
}
