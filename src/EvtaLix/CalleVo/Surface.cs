/*
 * Holds one extracted iso-surface: the channel, frame and threshold it was made for, plus its
 * GeometryInstance. Color and visibility are read and written through that geometry. Without
 * geometry, color reads as white, visibility reads as false, and both setters do nothing.
 */
using System.Diagnostics.CodeAnalysis;
using arivis.eve;
using SharpDX;
using Zenlelio.Micro.Reflection;
using MediaColor = System.Windows.Media.Color;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
	internal class Surface
	{
		public const string GeometricObjectName = "IsoSurface";

		bool isDirty;
		GeometryInstance geometricRepresentation;

		public int Channel { get; set; }

		public MediaColor Color
		{
			get
			{
				var representation = GeometricRepresentation;
				if (representation != null) return representation.SurfaceColor.ToColor();
				return System.Windows.Media.Colors.White;
			}

			set
			{
				var representation = GeometricRepresentation;
				if (representation != null)
				{
					representation.SurfaceColor = (Color3)value.ToVector3();
				}
			}
		}
		public int Frame { get; set; }

		[CanBeNull]
		public GeometryInstance GeometricRepresentation
		{
			get { return geometricRepresentation; }

			[SuppressMessage("ReSharper", "PossibleUnintendedReferenceComparison")]
			set
			{
				// Every assigned geometry is renamed to the shared iso-surface name.
				if (value != null) value.Name = GeometricObjectName;
				geometricRepresentation = value;
			}
		}

		public bool IsDirty
		{
			get { return isDirty; }

			set
			{
				// Dirty is one-way: setting false on a dirty surface throws, so an outdated
				// surface can only be replaced by a new Surface.
				if (IsDirty && !value)
				{
					throw new System.InvalidOperationException("You cannot restore a dirty surface to non-dirty state.");
				}
				isDirty = value;
			}
		}

		public int Threshold { get; set; }

		public bool Visible
		{
			[SuppressMessage("ReSharper", "PossibleUnintendedReferenceComparison")]
			get { return GeometricRepresentation != null && GeometricRepresentation.Visible; }

			[SuppressMessage("ReSharper", "PossibleUnintendedReferenceComparison")]
			set
			{
				if (GeometricRepresentation != null) GeometricRepresentation.Visible = value;
			}
		}
	}
}
