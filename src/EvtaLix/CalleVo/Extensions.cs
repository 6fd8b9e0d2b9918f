/*
 * Extension helpers for the rendering geometry: adding a vertex together with its normal, and
 * converting a System.Drawing color to a SharpDX Color3.
 */
using arivis.eve;
using arivis.eve.Rendering.Geometry;
using SharpDX;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
	internal static class Extensions
	{
		public static void addNewVertex(this GeometricObject obj, float x, float y, float z, float normalX, float normalY, float normalZ)
		{
			obj.addVertex(new Vertex(x, y, z));
			obj.addNormal(new Normal(normalX, normalY, normalZ));
		}

		public static Color3 ToColor3(this System.Drawing.Color col)
		{
			// Each byte channel is divided by 255f, so 255 maps to 1.0 and 128 to about 0.502.
			return new Color3(col.R / 255f, col.G / 255f, col.B / 255f);
		}

	}
}
