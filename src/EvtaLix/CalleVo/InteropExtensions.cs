/*
 * Extension helpers that translate between the app's 3D view-model settings and the rendering
 * engine's objects. They copy clip-plane settings onto engine slices, including a position derived
 * from a percentage offset. They map image planes to the slice indices 1 to 3 and scale material
 * percentages to factors. They decide which channel property changes affect data mapping. They
 * convert camera state, colors and vectors between the WPF, SharpDX and engine types. The
 * plane-index mapping in GetIndex is shared by GetSlice and SetClipSurfaceOnPlane, so both address
 * slices the same way.
 */
using System;
using System.ComponentModel;
using System.Windows.Media.Media3D;
using arivis.eve;
using arivis.eve.model;
using arivis.eve.support;
using Zenlelio.Micro.Imaging;
using Zenlelio.Micro.Imaging.ViewModels;
using Zenlelio.Micro.Imaging3D.ViewModels;
using Point3D = System.Windows.Media.Media3D.Point3D;
using Vector3D = System.Windows.Media.Media3D.Vector3D;
using Vector3 = SharpDX.Vector3;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
    static class InteropExtensions
    {
        public static void Apply(this DataSlice slice, Render3dClipping clipping, RenderSettings dataProperties)
        {
            slice.Enabled = clipping.IsEnabled;
            slice.SliceColor = new SharpDX.Color3(clipping.Fill.ScR, clipping.Fill.ScG, clipping.Fill.ScB);
            // The flags are inverted: hiding the positive half-space sets ClipCounterNormal, and
            // hiding the negative half-space sets ClipNormal.
            slice.ClipCounterNormal = !clipping.IsPositiveHalfspaceVisible;
            slice.ClipNormal = !clipping.IsNegativeHalfspaceVisible;
            slice.OutlineVisible = clipping.IsBorderEnabled;

            switch (clipping.Style)
            {
                // The default branch covers Solid and any style not listed.
                default:
                    slice.RenderMode = SliceRenderMode.Solid;
                    break;
                case Render3dClipPlaneStyle.Outline:
                    slice.RenderMode = SliceRenderMode.Grid;
                    break;
                case Render3dClipPlaneStyle.Intersection:
                    slice.RenderMode = SliceRenderMode.Intersection;
                    break;
                case Render3dClipPlaneStyle.CrossSection:
                    slice.RenderMode = SliceRenderMode.CrossSection;
                    break;
                case Render3dClipPlaneStyle.Translucent:
                    slice.RenderMode = SliceRenderMode.Translucent;
                    break;
            }

            // apply volume rendering clipping ON/OFF by flag
            slice.ApplyClippingToVolumeRendering = clipping.IsTransparencyClippingEnabled;

            // These angles determine slice.Normal, which the position calculation below reads.
            slice.FirstRotationAngle = (float)clipping.FirstRotationAngle;
            slice.SecondRotationAngle = (float)clipping.SecondRotationAngle;

            // Note: slice.Position also requires the slice's normal, hence it has to be set here in this order
            var position = CalculateAbsolutePosition(slice.Position, slice.Normal, clipping.Position, dataProperties);
            slice.Position = new Vector3((float)position.X, (float)position.Y, (float)position.Z);
        }

        public static void ApplyClipping(this Channel c, Render3dChannelSetting channelSetting)
        {
            // Every ImagePlane value must be one that GetIndex accepts (XY, XZ or YZ); any other
            // value throws.
            foreach (var plane in (ImagePlane[])Enum.GetValues(typeof(ImagePlane)))
            {
                c.SetClipSurfaceOnPlane(plane, ((PlaneIndexedObject<bool>)channelSetting.IsClippedInSurfaceMode)[plane]);
            }
        }

        public static void ApplyMaterialProperties(this Channel c, Render3dChannelSetting channelSetting)
        {
            // Settings are treated as percentages: an ambient intensity of 40 becomes 0.4.
            c.AmbientFactor = (float)channelSetting.AmbientLightIntensity / 100f;
            c.SpecularFactor = (float)channelSetting.SpecularLightIntensity / 100f;
            // Shininess is inverted: 30 becomes 0.7, and 100 becomes 0.
            c.Shininess = 1.0f - ((float)channelSetting.Shininess / 100f);
        }

        /// <summary>
        /// Converts a percentage offset along the slice normal into a position. The normal is
        /// scaled by the volume extent and renormalized. Half its projected length on the voxel
        /// scaling gives l, and l * pos / 100 is used along that normal, then scaled back by the
        /// extent. Example: normal (1,0,0), voxel scaling X = 1 and extent X = 200 give l = 0.5;
        /// pos = 50 gives 0.25, so the result is (50,0,0).
        /// </summary>
        private static Point3D CalculateAbsolutePosition(Vector3 currPos, Vector3 currNormal, double pos, RenderSettings dataProperties)
        {
            // A zero offset puts the slice at the origin without further calculation.
            if (pos == 0.0)
                return new Point3D(0, 0, 0);
            var modelExtent = dataProperties.VolumeDimension;
            var voxelDimScale = dataProperties.VoxelScaling;

            var scaledNormal = currNormal.ScaleVector(modelExtent);
            scaledNormal.Normalize();

            var l = 0.5f * (Math.Abs(scaledNormal.X * voxelDimScale.X) + Math.Abs(scaledNormal.Y * voxelDimScale.Y) + Math.Abs(scaledNormal.Z * voxelDimScale.Z));
            var clippingPosDataspace = l * (pos / 100);

            var clippingVectorDataspace = scaledNormal * (float)clippingPosDataspace;
            return new Point3D(clippingVectorDataspace.X * modelExtent.X,
                               clippingVectorDataspace.Y * modelExtent.Y,
                               clippingVectorDataspace.Z * modelExtent.Z);
        }



        private static bool IsUnitVector(this Vector3 vector, ImageDimension dimension)
        {
            int index;
            switch (dimension)
            {
                case ImageDimension.X:
                    index = 0;
                    break;
                case ImageDimension.Y:
                    index = 1;
                    break;
                case ImageDimension.Z:
                    index = 2;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("dimension");
            }
            for (int i = 0; i < 3; i++)
            {
                if (vector[i] != (i == index ? 1 : 0))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Slice indices are 1-based, matching the cases in GetSlice.
        /// </summary>
        public static int GetIndex(this ImagePlane plane)
        {
            switch (plane)
            {
                case ImagePlane.XY:
                    return 1;
                case ImagePlane.XZ:
                    return 2;
                case ImagePlane.YZ:
                    return 3;
                default:
                    throw new ArgumentOutOfRangeException("plane");
            }
        }

        public static bool IsSurfaceVisible(this Render3dChannelSetting channelSetting, bool isInMixedMode)
        {
            // A channel must be selected; in mixed mode it must also have its mixed-mode surface
            // flag set.
            return channelSetting.IsSelected && (!isInMixedMode || channelSetting.IsSurfaceVisibleInMixedMode);
        }

        public static DataSlice GetSlice(this RenderSettings settings, int index)
        {
            switch (index)
            {
                case 1:
                    return settings.Slice1;
                case 2:
                    return settings.Slice2;
                case 3:
                    return settings.Slice3;
                default:
                    throw new ArgumentOutOfRangeException("index");
            }
        }

        public static DataSlice GetSlice(this RenderSettings settings, ImagePlane plane)
        {
            return settings.GetSlice(plane.GetIndex());
        }

        public static void SetClipSurfaceOnPlane(this Channel c, ImagePlane plane, bool value)
        {
            c.SetClipSurfaceOnPlane(plane.GetIndex(), value);
        }

        /// <summary>
        /// Returns false for the listed channel properties and true for any other name. A null name
        /// matches no case and so counts as a change.
        /// </summary>
        public static bool DataMappingHasChanged(string channelPropertyName)
        {
            string nonNullName = channelPropertyName ?? String.Empty;
            switch (nonNullName)
            {
                case "AcquisitionBitDepth" :
                case "ActualPalette":
                case "AllowDelayedInvokation":
                case "AreEventsFrozen":
                case "AutoApplyMode":
                case "Brightness":
                case "Brush":
                case "CanAlwaysBeDeselected":
                case "ChannelColorBrush":
                case "ChannelUnit":
                case "ChannelUnitFactorI":
                case "ChannelUnitOffsetI":
                case "Color":
                case "ColorMode":
                case "ColorModeListItems":
                case "ColorSelectionListItems":
                case "ColorStrip":
                case "ComponentHighValue":
                case "ComponentLowValue":
                case "Contrast":
                case "CurrentImageAccessorExists":
                case "DefaultColors":
                case "Description":
                case "DetectorGammaDefault":
                case "DimensionChannel":
                case "DyeDatabaseId":
                case "DyeId":
                case "DyeMaxEmission":
                case "DyeMaxExcitation":
                case "DyeName":
                case "FullRangeHistogram":
                case "HasDefaultColor":
                case "HasDefaultName":
                case "Histogram":
                case "HistogramForAllT":
                case "HistogramForAllTAndZ":
                case "HistogramForAllZ":
                case "Id":
                case "IlluminationType":
                case "IsAutoApplyEnabled":
                case "IsAvailable":
                case "IsLinear":
                case "IsSelected":
                case "LowerBestFitThreshold":
                case "MaxRangeHigh":
                case "ModificationId":
                case "Name":
                case "OriginalColor":
                case "PaletteName":
                case "RememberMissedEventsWhileFrozen" :
                case "ShortName" :
                case "TransparencyInfo" :
                case "UpperBestFitThreshold" :
                    return false;
                default:
                    return true;
            }
        }

        public static Render3dCamera ToCamera(this CameraProperties cameraProperties)
        {
            var position = cameraProperties.Position.ToPoint3D();
            var up = cameraProperties.Up.ToVector3D();
            // The look-at point is one Front vector ahead of the position; ToCameraProperties
            // writes the view direction back into Front, which keeps the pair consistent.
            var at = cameraProperties.Position.ToPoint3D() + cameraProperties.Front.ToVector3D();
            SharpDX.Vector3 scale;
            SharpDX.Vector3 translation;
            SharpDX.Quaternion rotation;
            SharpDX.Quaternion rotationFromModelMatrix = SharpDX.Quaternion.Identity;

            // Only the rotation of the model matrix is kept; if the matrix cannot be decomposed,
            // the identity rotation is used.
            if (cameraProperties.ModelTransformation.Decompose(out scale, out rotation, out translation))
            {
                rotationFromModelMatrix = rotation;
            }

            return new Render3dCamera(position, at, up, new System.Windows.Media.Media3D.Quaternion(rotationFromModelMatrix.X, rotationFromModelMatrix.Y, rotationFromModelMatrix.Z, rotationFromModelMatrix.W));
        }

        /// <summary>
        /// Position, Front, Up and ModelTransformation come from the camera; other members keep the
        /// values of mergeSource.
        /// </summary>
        public static CameraProperties ToCameraProperties(this Render3dCamera camera, CameraProperties mergeSource)
        {
            CameraProperties properties = mergeSource;
            properties.Position = camera.Position.ToVector3();
            properties.Front = camera.ViewDirection.ToVector3();
            properties.Up = camera.UpDirection.ToVector3();
            SharpDX.Quaternion rotation = new SharpDX.Quaternion((float)camera.Rotation.X, (float)camera.Rotation.Y, (float)camera.Rotation.Z, (float)camera.Rotation.W);
            var rotByMatrix = SharpDX.Matrix.RotationQuaternion(rotation);

            // The model transformation becomes a pure rotation, so any scale or translation it
            // held in mergeSource is not carried over.
            properties.ModelTransformation = rotByMatrix;
            return properties;
        }

        public static System.Windows.Media.Color ToColor(this SharpDX.Color3 vector)
        {
            // Components are expected in the range 0 to 1; the byte cast truncates, so 0.5 becomes
            // 127. Alpha is always opaque.
            return System.Windows.Media.Color.FromArgb(255, (byte)(vector.Red * 255f), (byte)(vector.Green * 255f), (byte)(vector.Blue * 255f));
        }

        public static Vector3 ToVector3(this Point3D point)
        {
            return new Vector3((float)point.X, (float)point.Y, (float)point.Z);
        }

        public static Vector3 ToVector3(this Vector3D vector)
        {
            return new Vector3((float)vector.X, (float)vector.Y, (float)vector.Z);
        }

        public static Vector3 ToVector3(this System.Windows.Media.Color color)
        {
            // The inverse mapping of ToColor: each byte is divided by 255, so 255 becomes 1.0.
            return new Vector3() { X = color.R / 255.0f, Y = color.G / 255.0f, Z = color.B / 255.0f };
        }

        public static Point3D ToPoint3D(this Vector3 vector)
        {
            return new Point3D(vector.X, vector.Y, vector.Z);
        }

        public static Vector3D ToVector3D(this Vector3 vector)
        {
            return new Vector3D(vector.X, vector.Y, vector.Z);
        }

        public static string GetChannelPropertyName(PropertyChangedEventArgs render3dChannelPropertyChangedEventArgs)
        {
            // Only Render3dChannelSetting's own event args carry the wrapped original args; any
            // other args, or a missing inner args object, yield null.
            var render3dChannelPropCEA = render3dChannelPropertyChangedEventArgs as Render3dChannelSetting.Render3dChannelPropertyChangedEventArgs;
            return render3dChannelPropCEA == null || render3dChannelPropCEA.OriginalPropertyChangedEventArgs == null
                       ? null
                       : render3dChannelPropCEA.OriginalPropertyChangedEventArgs.PropertyName;
        }
    }
}
