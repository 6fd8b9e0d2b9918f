/*
 * Supplies voxel intensities to the mesher as an implicit model. Bounds reports the reduced grid
 * set up in the constructor. When the mesher asks Sample to fill a block, it reads one 8-bit plane
 * from the data reader for each grid slice. It then subtracts the iso threshold from every voxel,
 * so the surface lies where the sampled value crosses zero.
 */
using System;
using arivis.eve.data;
using arivis.eve.meshing;
using Rectangle = System.Drawing.Rectangle;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
	internal class MeshDataProvider : IImplicitModel
	{
		private readonly int channel;
		private readonly EveDataReader dataReader;
		private readonly int frame;
		private readonly int isoThreshold;
		private readonly float zScale;
		private Region dataDimensions;

		public MeshDataProvider(EveDataReader dataReader, int dataW, int dataH, int dataD, float zScale,
		                        int isoThreshold, int channel, int frame)
		{
			// The region corners are inclusive, so a grid of dataW samples spans 0 to dataW - 1.
			dataDimensions = new Region(new Point(0, 0, 0), new Point(dataW - 1, dataH - 1, dataD - 1));

			this.dataReader = dataReader;
			this.zScale = zScale;
			this.isoThreshold = isoThreshold;
			this.frame = frame;
			this.channel = channel;
		}

		Region IImplicitModel.Bounds => dataDimensions;

		void IImplicitModel.Sample(ScalarField scalarField)
		{
			int size = scalarField.GridWidth * scalarField.GridHeight;
			byte[] buffer = new byte[scalarField.GridWidth * scalarField.GridHeight * scalarField.GridDepth];
			byte[] plane = new byte[scalarField.GridWidth * scalarField.GridHeight];

			// The +1 turns the inclusive region extent back into a full plane size for the reader.
			Rectangle targetArea = new Rectangle(0, 0, (int)dataDimensions.Width + 1, (int)dataDimensions.Height + 1);

			Rectangle sampleArea = new Rectangle((int)scalarField.Location.X, (int)scalarField.Location.Y,
			                                     scalarField.GridWidth, scalarField.GridHeight);

			for (int z = 0; z < scalarField.GridDepth; ++z)
			{
				// The plane is cleared for every slice, so a slice past the data depth stays all
				// zero instead of keeping the previous slice's values.
				Array.Clear(plane, 0, plane.Length);
				// Grid slice z maps to source slice (Location.Z + z) * zScale; with zScale 2.5,
				// grid slice 4 at location 0 reads source slice 10.
				int volumeZ = (int)((scalarField.Location.Z + z) * zScale);

				if (volumeZ <= (int)(dataDimensions.Depth * zScale))
				{
					dataReader.ReadUInt8(targetArea, sampleArea, frame, volumeZ, channel, plane);
				}

				Buffer.BlockCopy(plane, 0, buffer, size * z, size);
			}

			for (int z = 0; z < scalarField.GridDepth; ++z)
			{
				int zOffset = z * scalarField.GridWidth * scalarField.GridHeight;

				for (int y = 0; y < scalarField.GridHeight; ++y)
				{
					int yOffset = zOffset + y * scalarField.GridWidth;

					for (int x = 0; x < scalarField.GridWidth; ++x)
					{
						// Voxels above the threshold become positive and those below become
						// negative; with iso 127, a voxel of 200 gives 73 and a voxel of 50 gives
						// -77.
						scalarField.Values[x + yOffset] = buffer[x + yOffset] - isoThreshold;
					}
				}
			}
		}
	}
}
