/*
 * Builds the two render objects used for measurements: a named cyan line strip through the given
 * points, and a solid, non-specular sphere named MeasurePoint with a black backdrop. Each call
 * returns a new GeometryInstance.
 */
using arivis.eve;
using arivis.eve.support;
using System;
using System.Collections.Generic;
using Zenlelio.Micro.Imaging3D.ViewModels;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
    internal static class MeasurableGeometryProvider
    {
        #region Public Methods

        public static GeometryInstance ProvideMeasurableLinestrip(String name, List<SharpDX.Vector3> points)
        {
            GeometryInstance geoInstance = new GeometryInstance(GeometryProvider.ProvideLinestrip(points));
            geoInstance.Name = name;
            geoInstance.SurfaceColor = System.Drawing.Color.Cyan.ToColor3();
            return geoInstance;
        }

        public static GeometryInstance ProvideMeasurableSphere()
        {
            GeometryInstance geoInstance = new GeometryInstance(GeometryProvider.ProvideSphere(5f));
            geoInstance.Name = "MeasurePoint";
            geoInstance.BackdropColor = System.Drawing.Color.Black.ToColor3();
            geoInstance.UseSpecular = false;
            geoInstance.SurfaceColor = new SharpDX.Color3(0.0f, 0.5f, 0.8f);
            geoInstance.GeoRenderMode = arivis.eve.Rendering.Geometry.GeoRenderMode.Solid;
            // AffectedByZScaling is turned off only for the point sphere. The line strip keeps the
            // instance default.
            geoInstance.AffectedByZScaling = false;
            return geoInstance;
        }

        #endregion
    }
}
