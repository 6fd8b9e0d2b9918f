/*
 * Adapts a 3D image view model to the remote `IViewModel3d` contract, building new interop objects
 * from the current render settings on every read. Colors go from 0–255 bytes to 0–1 floats,
 * percentages become fractions, and WPF doubles, vectors and quaternions are narrowed to float
 * vectors and matrices. Every setter is empty, so the remote side can read the view but its writes
 * have no effect. `Setting` gathers all the other properties into one snapshot by calling them
 * through the interface. The private helpers at the end compute clip-plane normals, clip-plane
 * positions and colour and gamma gradients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Zenlelio.Micro.Imaging;
using Zenlelio.Micro.Imaging.View;
using Zenlelio.Micro.Imaging3D.ViewModels;
using Zenlelio.Micro.Utilities;
using remote = arivis.browser.remote;
using interop = arivis.browser.remote.interop;

namespace Zenlelio.Micro.AlraNor.Interop
{
    public class ViewModel3d : remote.IViewModel3d
    {
        private readonly Image3dViewModel viewModel;

        public ViewModel3d(Image3dViewModel viewModel)
        {
            this.viewModel = viewModel;
        }
        int remote.IViewModel3d.Time
        {
            // This reads the current value of the `View_Time` dimension and falls back to 1 when
            // the view model has no time dimension.
            get { return viewModel.Dimensions.Where(d => d.Dimension == ImageDimension.View_Time).Select(d => d.Current).FirstOrDefault(1); }
            set { }
        }

        interop.CameraProperties remote.IViewModel3d.Camera
        {
            get
            {
                Point3D pos = this.viewModel.RenderSettings.Camera.Position;
                Point3D lookAt = this.viewModel.RenderSettings.Camera.LookAt;
                Vector3D up = this.viewModel.RenderSettings.Camera.UpDirection;
                Vector3D right = this.viewModel.RenderSettings.Camera.RightDirection;
                Vector3D front = this.viewModel.RenderSettings.Camera.ViewDirection;
                Quaternion rotation = this.viewModel.RenderSettings.Camera.Rotation;
                // Rotating an identity matrix by the camera quaternion gives a pure rotation, so
                // the translation entries of `ModelTransform` are always zero.
                Matrix3D worldTransform = Matrix3D.Identity;
                worldTransform.Rotate(rotation);
                // WPF keeps the fourth-row translation in `OffsetX`, `OffsetY` and `OffsetZ`
                // rather than `M41`..`M43`, so those fields fill the interop matrix's fourth row.
                // All sixteen values are narrowed to float.
                var modelTransform = new interop.Matrix((float)worldTransform.M11, (float)worldTransform.M12, (float)worldTransform.M13, (float)worldTransform.M14,
                                               (float)worldTransform.M21, (float)worldTransform.M22, (float)worldTransform.M23, (float)worldTransform.M24,
                                               (float)worldTransform.M31, (float)worldTransform.M32, (float)worldTransform.M33, (float)worldTransform.M34,
                                               (float)worldTransform.OffsetX, (float)worldTransform.OffsetY, (float)worldTransform.OffsetZ, (float)worldTransform.M44);

                // `ModelCenter` is always reported as the origin, and the field of view is taken
                // from the projection angle, not from the camera.
                return new interop.CameraProperties
                {
                    Position = new interop.Vector3((float)pos.X, (float)pos.Y, (float)pos.Z),
                    LookAt = new interop.Vector3((float)lookAt.X, (float)lookAt.Y, (float)lookAt.Z),
                    Up = new interop.Vector3((float)up.X, (float)up.Y, (float)up.Z),
                    Right = new interop.Vector3((float)right.X, (float)right.Y, (float)right.Z),
                    Front = new interop.Vector3((float)front.X, (float)front.Y, (float)front.Z),
                    ModelTransform = modelTransform,
                    ModelCenter = new interop.Vector3(0f, 0f, 0f),
                    FOV = (float)this.viewModel.RenderSettings.Projection.ProjectionAngle
                };
            }
            set { }
        }

        List<interop.ClippingProperties> remote.IViewModel3d.Clipping
        {
            get
            {
                var clippings = new List<interop.ClippingProperties>();
                foreach (Render3dClipping clipping in viewModel.RenderSettings.Clipping)
                {
                    interop.ClippingPlane clipplane;
                    // Any plane other than Coronal or Sagittal is reported as Axial.
                    if (clipping.Plane == ImagePlane.Coronal) clipplane = interop.ClippingPlane.Coronal;
                    else if (clipping.Plane == ImagePlane.Sagittal) clipplane = interop.ClippingPlane.Sagittal;
                    else clipplane = interop.ClippingPlane.Axial;

                    // The clip flags are inverted visibility: a half-space that stays visible is
                    // not clipped. The position is an offset along the rotated plane normal,
                    // derived from the percentage in `clipping.Position`.
                    clippings.Add(new interop.ClippingProperties
                    {
                        Enabled = clipping.IsEnabled,
                        ClippingPlane = clipplane,
                        Color = new interop.Color3(clipping.Fill.R/255f, clipping.Fill.G/255f, clipping.Fill.B/255f),
                        ClipCounterNormal = !clipping.IsPositiveHalfspaceVisible,
                        ClipNormal = !clipping.IsNegativeHalfspaceVisible,
                        OutlineVisible = clipping.IsBorderEnabled,
                        ApplyClippingToVolumeRendering = clipping.IsTransparencyClippingEnabled,
                        Angle1 = (float) clipping.FirstRotationAngle,
                        Angle2 = (float) clipping.SecondRotationAngle,
                        RenderMode = TranslateRendermode(clipping.Style),
                        Position = CalculateAbsolutePosition(CalculateNormal(clipping), clipping.Position)
                    });
                }

                return clippings;
            }
            set { }
        }

        interop.SceneProperties remote.IViewModel3d.SceneProperties
        {
            get
            {
                // The grid follows box visibility, both scale and text follow the annotated-axes
                // flag, and the orientation cross is always placed on the box.
                return new interop.SceneProperties
                {
                    BoxVisible = this.viewModel.RenderSettings.AxisStyle.IsBoxVisible,
                    BoxGridVisible = this.viewModel.RenderSettings.AxisStyle.IsBoxVisible,
                    BoxScaleVisible = this.viewModel.RenderSettings.AxisStyle.AreAnnotatedAxesVisible,
                    BoxTextVisible = this.viewModel.RenderSettings.AxisStyle.AreAnnotatedAxesVisible,
                    OrientationCrossVisible = this.viewModel.RenderSettings.AxisStyle.AreColoredAxesVisible,
                    OrientationCrossOnBox = true
                };
            }
            set { }
        }

        interop.ProjectionProperties remote.IViewModel3d.Projection
        {
            get
            {
                // `Zoom` is always reported as -1 and is not read from the view model.
                return new interop.ProjectionProperties
                {
                    ProjectionAngle = this.viewModel.RenderSettings.Projection.ProjectionAngle,
                    ScaleZ = this.viewModel.RenderSettings.Projection.ScaleZ,
                    Zoom = -1
                };
            }
            set { }
        }

        interop.LightingProperties remote.IViewModel3d.Lighting
        {
            get
            {
                // Brightness is a percentage, so 75 becomes an intensity of 0.75. The light mode
                // is `Extern` only for `Max_Int` and `Iso_Surface`, and `Intern` for every other
                // render mode.
                return new interop.LightingProperties
                {
                    Azimuth = this.viewModel.RenderSettings.Lighting.Azimuth,
                    Elongation = this.viewModel.RenderSettings.Lighting.Elongation,
                    Intensity = this.viewModel.RenderSettings.Lighting.Brightness / 100d,
                    Mode = this.viewModel.RenderSettings.SelectedRenderMode == Render3dMode.Max_Int
                || this.viewModel.RenderSettings.SelectedRenderMode == Render3dMode.Iso_Surface ? interop.LightMode.Extern : interop.LightMode.Intern
                };
            }
            set { }
        }

        List<interop.ChannelProperties> remote.IViewModel3d.Channels
        {
            get
            {
                var channels = new List<interop.ChannelProperties>();
                // Channels come from the render channel settings in order, so list index i here
                // matches index i in `Opacity` and `IsoSurfaces`.
                var displaysettings = this.viewModel.RenderSettings.ChannelSettings.Select(ch => ch.Channel).ToList();
                foreach (ChannelSetting settings in displaysettings)
                {
                    // `Gamma` is the reciprocal of the display gamma, so 2 is reported as 0.5.
                    // Spline mode is reported as the Gamma color mode, everything else as
                    // Gradient, and the channel color mode is always Single.
                    channels.Add(new interop.ChannelProperties
                    {
                        IsVisible = settings.IsSelected,
                        Name = settings.Name,
                        Gamma = 1.0 / settings.Gamma,
                        RangeMax = settings.High,
                        RangeMin = settings.Low,
                        ColorMode = settings.IsSplineMode ? interop.ColorMode.Gamma : interop.ColorMode.Gradient,
                        ColorGradient = GetInteropColorGradient(settings.ActualPalette),
                        GammaGradation = GetInteropGammaGradient(settings.SplinePoints),
                        Color = new interop.Color3(settings.Color.R/255f, settings.Color.G/255f , settings.Color.B/255f),
                        ChannelColorMode = interop.ChannelColorMode.Single,
                    });
                }
                return channels;
            }
            set { }
        }

        List<interop.OpacityGradation> remote.IViewModel3d.Opacity
        {
            get
            {
                Render3dMode mode = this.viewModel.RenderSettings.SelectedRenderMode;
                // In these three modes the per-channel ramp and maximum are replaced by fixed
                // values (ramp 5, maximum 100), so only the threshold still varies per channel.
                bool modeWithMaximum = mode == Render3dMode.MIP 
                                       || mode == Render3dMode.Iso_Surface 
                                       || mode == Render3dMode.Min_Int;
                List<Render3dChannelSetting> channelsettings = this.viewModel.RenderSettings.ChannelSettings.ToList();
                return channelsettings.Select(
                    ch =>
                    {
                        // The threshold and ramp are percentages, scaled to 0..1 and then raised
                        // to the channel gamma. For example, with threshold 10, ramp 5 and gamma
                        // 1, the ramp runs from (0.10, 0) to (0.15, max/100).
                        double threshold = Math.Pow(ch.TransparencyThreshold / 100d, ch.Channel.Gamma);
                        double ramp = modeWithMaximum ? 5 : ch.TransparencyRamp; //5 Percent 
                        ramp = Math.Pow(ramp / 100d, ch.Channel.Gamma);
                        // The maximum stays a percentage until it is divided by 100 for the second
                        // point's y value, so the fixed 100 gives full opacity.
                        double max = modeWithMaximum ? 100 : ch.TransparencyMaximum;
                        return
                            new interop.OpacityGradation(new interop.Vector2((float) threshold, 0f),
                                new interop.Vector2((float)(threshold + ramp), (float)max/100f));
                    }).ToList();
            }
            set { }
        }

        List<interop.IsoSurfaceProperties> remote.IViewModel3d.IsoSurfaces
        {
            get
            {
                // One entry is built per channel, with its list index as the channel number and
                // `SurfaceLevel` turned from a percentage into a fraction. An entry is visible
                // only in the two iso render modes and only when its channel setting is selected.
                Render3dMode renderMode = this.viewModel.RenderSettings.SelectedRenderMode;
                return this.viewModel.RenderSettings.ChannelSettings.Select(
                              (channel, i) => 
                              new interop.IsoSurfaceProperties
                              {
                                  Channel = i,
                                  Threshold = (float)channel.SurfaceLevel /100f,
                                  Time = ((remote.IViewModel3d) this).Time,
                                  IsVisible = 
                                  (renderMode == Render3dMode.Iso_Surface || renderMode == Render3dMode.Iso_Volume) 
                                  && channel.IsSelected,
                                  Color = new interop.Color3(channel.Channel.Color.R/255f, channel.Channel.Color.G/255f, channel.Channel.Color.B/255f)
                              }).ToList();
            }
            set { }
        }

        interop.RenderMode remote.IViewModel3d.RenderMode
        {
            get
            {
                // Render modes not listed here are reported as MIP.
                switch (this.viewModel.RenderSettings.SelectedRenderMode)
                {
                    case Render3dMode.MIP:
                        return interop.RenderMode.MIP;
                    case Render3dMode.Min_Int:
                        return interop.RenderMode.Min_Int;
                    case Render3dMode.Max_Int:
                        return interop.RenderMode.Max_Int;
                    case Render3dMode.Iso_Surface:
                        return interop.RenderMode.Iso_Surface;
                    case Render3dMode.Iso_Volume:
                        return interop.RenderMode.Iso_Volume;
                    default:
                        return interop.RenderMode.MIP;
                }
            }
            set { }
        }

        interop.Color3 remote.IViewModel3d.Background
        {
            get
            {
                Color color = this.viewModel.RenderSettings.Background;
                return new interop.Color3(color.R / 255f, color.G / 255f, color.B / 255f);
            }
            set { }
        }

        interop.ViewSetting3d remote.IViewModel3d.Setting
        {
            get
            {
                // The cast is required because every member is an explicit interface
                // implementation. Each property then builds its own fresh object from separate
                // reads of the view model.
                var iface = (remote.IViewModel3d) this;
                var setting = new interop.ViewSetting3d
                {
                    Time = iface.Time,
                    Camera = iface.Camera,
                    Channels =iface.Channels,
                    Clipping = iface.Clipping,
                    Lighting = iface.Lighting,
                    Projection = iface.Projection,
                    SceneProperties = iface.SceneProperties,
                    RenderMode = iface.RenderMode,
                    Background = iface.Background,
                    Opacity = iface.Opacity,
                    IsoSurfaces = iface.IsoSurfaces
                };
                return setting;
            }
            set { }
        }

        string remote.IViewModel.ViewName => "3D";

        /// <summary>
        /// Any style not listed, including ones added later to the enum, is reported as `Off`.
        /// </summary>
        private static interop.SliceRenderMode TranslateRendermode(Render3dClipPlaneStyle style)
        {
            switch (style)
            {
                case Render3dClipPlaneStyle.Screen:
                    return interop.SliceRenderMode.Screen;
                case Render3dClipPlaneStyle.XRay_Color:
                    return interop.SliceRenderMode.TransparentFixedColor;
                case Render3dClipPlaneStyle.XRay_Gray:
                    return interop.SliceRenderMode.TransparentGray;
                case Render3dClipPlaneStyle.Shaded_Color:
                    return interop.SliceRenderMode.ShadedFixedColor;
                case Render3dClipPlaneStyle.Shaded_Gray:
                    return interop.SliceRenderMode.ShadedGray;
                default:
                    return interop.SliceRenderMode.Off;
            }
        }

        /// <summary>
        /// `pos` is a percentage along the unit normal, scaled by half the normal's L1 length. For
        /// example, normal (0,0,1) with pos 50 gives 0.5 × 0.5 = 0.25, so the result is (0,0,0.25).
        /// A tilted normal (0.6,0.8,0) with pos 100 gives 0.7, so the result is (0.42,0.56,0).
        /// </summary>
        private static interop.Vector3 CalculateAbsolutePosition(Vector3D normal, double pos)
        {
            if (pos == 0) return new interop.Vector3(0, 0, 0);
            double posdiv = 0.5*(Math.Abs(normal.X) + Math.Abs(normal.Y) + Math.Abs(normal.Z));
            double posMult = posdiv*(pos/100);
            float posMultFloat = (float) posMult;
            Vector3D vec = normal*posMultFloat;
            return new interop.Vector3((float)vec.X, (float)vec.Y, (float)vec.Z);
        }

        /// <summary>
        /// The Axial defaults are normal z, first axis x and second axis y, and they also apply to
        /// any plane not matched below. The first angle is applied before the second; rotations do
        /// not commute, so swapping the two calls would change the normal.
        /// </summary>
        private static Vector3D CalculateNormal(Render3dClipping clipping)
        {
            var normal = new Vector3D(0, 0, 1);
            var rotateAxis = new Vector3D(1, 0, 0);
            var secondRotateAxis = new Vector3D(0, 1, 0);

            switch (clipping.Plane)
            {
                case ImagePlane.Coronal:
                    normal = new Vector3D(0, 1, 0);
                    rotateAxis = new Vector3D(1, 0, 0);
                    secondRotateAxis = new Vector3D(0, 0, 1);
                    break;
                case ImagePlane.Sagittal:
                    normal = new Vector3D(1, 0, 0);
                    rotateAxis = new Vector3D(0, 0, -1);
                    secondRotateAxis = new Vector3D(0, 1, 0);
                    break;
            }
            normal = RotateVector(normal, rotateAxis, clipping.FirstRotationAngle);
            normal = RotateVector(normal, secondRotateAxis, clipping.SecondRotationAngle);
            return normal;
        }

        private static Vector3D RotateVector(Vector3D v, Vector3D axis, double angle)
        {
            // WPF's `Quaternion(axis, angle)` takes the angle in degrees. The final normalization
            // keeps the returned vector at unit length, which `CalculateAbsolutePosition` relies
            // on.
            var rot = new Quaternion(axis, angle);
            rot.Normalize();
            Matrix3D matrix3D = Matrix3D.Identity;
            matrix3D.Rotate(rot);
            Vector3D result = matrix3D.Transform(v);
            result.Normalize();
            return result;
        }

        private static interop.ColorGradient GetInteropColorGradient(ImagePalette palette)
        {
            interop.ColorGradientEntry[] gradient = new interop.ColorGradientEntry[0];
            if (palette != null)
            {
                // Entry i is placed at i/255, so a 256-entry palette spans 0 to 1 and entry 128
                // lands near 0.502. A null palette yields an empty gradient.
                gradient = palette.Items.Select(
                    (entry, i) =>
                    new interop.ColorGradientEntry(i / 255f,
                        new interop.Color3(entry.Red / 255f, entry.Green / 255f, entry.Blue / 255f))).ToArray();
            }
            return new interop.ColorGradient(gradient);
        }

        private static interop.GammaGradation GetInteropGammaGradient(PointCollection splinePoints)
        {
            interop.Vector2[] gradient = new interop.Vector2[0];
            if (splinePoints != null)
            {
                // The spline points are bracketed by (0,0) and (1,1) even if they already contain
                // those points. For example, the single point (0.5,0.3) becomes [(0,0), (0.5,0.3),
                // (1,1)]. Null points yield an empty gradation.
                List<interop.Vector2> gradbuffer = splinePoints.Select(p => new interop.Vector2((float) p.X, (float) p.Y)).ToList();
                gradbuffer.Insert(0, new interop.Vector2(0,0));
                gradbuffer.Add(new interop.Vector2(1,1));
                gradient = gradbuffer.ToArray();
            }
            return new interop.GammaGradation(gradient);
        }
    }
}
