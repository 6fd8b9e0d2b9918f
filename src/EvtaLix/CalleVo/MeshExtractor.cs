/*
 * Turns volume channels into renderable iso-surfaces. Both entry points derive a reduced sampling
 * grid from the quality settings. For each requested channel they build a MeshDataProvider, run
 * the Mesher on it, and wrap the converted GeometryInstance in a Surface. RunMeshExtractions
 * chains one continuation per channel, so extractions run one after another on the default
 * scheduler. It hands each finished surface back on the caller's synchronization context and
 * registers a progress job fed by a shared MeshingMonitor. RunSynchronousExtraction does the same
 * work inline and returns the list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using arivis.eve;
using arivis.eve.data;
using arivis.eve.meshing;
using arivis.eve.Rendering.Geometry;
using Zenlelio.Micro.Diagnostics;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
	internal class MeshExtractor
	{
		static readonly EveLoggerAdapter Logger = new EveLoggerAdapter(Log4NetWrapper.GetLogger(typeof(MeshExtractor)));

		/// <summary>
		/// Returns the tail of the continuation chain. When the volume is not truly 3D or no
		/// channels are requested, it returns an already completed task whose result is null.
		/// </summary>
		public static Task RunMeshExtractions(EveDataReader dataSource, arivis.eve.model.EveModel model, List<int> extractionChannels, List<Channel> channelSettings,
		                                      Action<Surface, bool> extractionCompletedHandler, MeshQuality qualitySettings, int frame, CancellationToken token, bool forceAdd)
		{
		    // The chain starts from a completed task, so the first extraction can begin at once as
		    // its continuation.
		    Task<Surface> task = Task.FromResult<Surface>(null);

			int maxVolumeDataSize = model.DataSource.SizeMax;
		    DataSource ds = model.DataSource;
		    // A zero SizeMax, or a single row or slice on any axis, yields no surface; the zero
		    // check also keeps the scale factor division defined.
		    if (maxVolumeDataSize == 0 || ds.SizeX <= 1 || ds.SizeY <= 1 || ds.SizeZ <= 1)
		    {
		        Logger.logDebug("Volume is not an extended 3D volume.");
		        return task;
		    }

		    int volumeSourceDataResolution = qualitySettings.SourceDataResolution;
			// The data is never upscaled. Resolution 512 on a volume whose largest side is 2048
			// gives 0.25, so a 2048 x 1024 x 300 volume becomes a 512 x 256 x 76 grid.
			float scaleFactor = Math.Min(1, (float) volumeSourceDataResolution / maxVolumeDataSize);

		    int dataW = (int) (model.DataSource.SizeX * scaleFactor);
			int dataH = (int) (model.DataSource.SizeY * scaleFactor);
			int dataD = (int) (model.DataSource.SizeZ * scaleFactor) + 1;

			// Each axis is clamped to at least two samples, so very small scale factors still give
			// a grid with extent on every axis.
			dataW = Math.Max(2, dataW);
			dataH = Math.Max(2, dataH);
			dataD = Math.Max(2, dataD);

			// This is the number of source slices per grid slice; 300 source slices on a 76-slice
			// grid give about 3.95. It is used both when reading slices and when restoring Z on
			// output.
			float zScale = (float) model.DataSource.SizeZ / dataD;

			var overallProgress = new MeshingMonitor(token);
		    
			List<IProgressMonitor> subMonitors = new List<IProgressMonitor>();

			int numSurfaceExtractions = extractionChannels.Count;
			if (numSurfaceExtractions == 0) return task;// nothing to do here

			// Each channel gets an equal share of 100 percent, so three channels get about 33.3
			// each.
			double subWork = 100.0 / numSurfaceExtractions;
			for (int i = 0; i < numSurfaceExtractions; ++i)
			{
				subMonitors.Add(new SubProgressMonitor(overallProgress, subWork));
			}

			token.ThrowIfCancellationRequested();

			// A single Mesher is shared by every continuation; they never overlap, because each
			// one starts only after the previous one has finished.
			Mesher mesher = new Mesher
			{
				DecimationFactor = qualitySettings.DecimationFactor,
				NumSmoothIterations = 1,
			};

			for (int i = 0; i < numSurfaceExtractions; ++i)
			{
				int extractionIndex = i;

				// OnlyOnRanToCompletion means a canceled or faulted step cancels every later step
				// in the chain. Passing the token also cancels a step that has not started yet.
				task = task.ContinueWith((t) =>
				{
					token.ThrowIfCancellationRequested();

					int channel = extractionChannels[extractionIndex];
					// SurfaceLevel is a percentage of the 8-bit range; a level of 50 gives
					// (int)(0.5 * 255) = 127.
					int iso = (int) ((channelSettings[channel].SurfaceLevel / 100.0) * 255);

					IImplicitModel implicitModel = new MeshDataProvider(dataSource, dataW, dataH, dataD,
					                                                 zScale, iso, channel, frame);

					Mesher.Input input = new Mesher.Input(implicitModel, dataW, dataH, dataD);

					Mesh mesh = mesher.Run(input, subMonitors[extractionIndex], Logger);

					token.ThrowIfCancellationRequested();

					var geometricRepresentation = ConvertMeshToGeometricObject(model, mesh, dataW, dataH, dataD, scaleFactor, zScale);

					return new Surface
					{
						GeometricRepresentation = geometricRepresentation,
						Channel = channel,
						Frame = frame,
						Threshold = iso
					};
				}, token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);

				// This side branch is not part of the chain. It logs faults or hands the surface
				// to the handler on the caller's context, and NotOnCanceled skips it for canceled
				// steps.
				task.ContinueWith((t) =>
				{
					if (t.IsFaulted)
					{
						Logger.logError(t.Exception.ToString());
					}

					else if (t.Status == TaskStatus.RanToCompletion)
					{
						// The Surface's geometry is null when the mesh had no faces.
						extractionCompletedHandler(t.Result, forceAdd);
					}

				}, CancellationToken.None, TaskContinuationOptions.NotOnCanceled, 
                TaskScheduler.FromCurrentSynchronizationContext());
			}

			token.ThrowIfCancellationRequested();

			// A chain that has already finished needs no progress job.
			if (task.IsCompleted) { return task; }

			ProgressJob job = CreateJob(task, overallProgress);
			ApplicationJobManager.Instance.Add(job);

			// The job is removed from the job manager however the chain ends, and the removal runs
			// on the caller's context.
			task.ContinueWith((t) =>
			{
				if(t.IsCanceled && token.IsCancellationRequested)
				{
					Logger.logDebug("Mesh extraction canceled.");
				}
				ApplicationJobManager.Instance.Remove(job);
			}, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());

			return task;
		}

		/// <summary>
		/// Does the meshing in the current thread
		/// </summary>
		public static List<Surface> RunSynchronousExtraction(EveDataReader dataSource, arivis.eve.model.EveModel model, List<int> extractionChannels, List<Channel> channelSettings,
													   MeshQuality qualitySettings, int frame)
		{
			List<Surface> surfaces = new List<Surface>();

			int maxVolumeDataSize = model.DataSource.SizeMax;
			int volumeSourceDataResolution = qualitySettings.SourceDataResolution;
			float scaleFactor = Math.Min(1, (float)volumeSourceDataResolution / maxVolumeDataSize);

			int dataW = (int)(model.DataSource.SizeX * scaleFactor);
			int dataH = (int)(model.DataSource.SizeY * scaleFactor);
			int dataD = (int)(model.DataSource.SizeZ * scaleFactor) + 1;

			dataW = Math.Max(2, dataW);
			dataH = Math.Max(2, dataH);
			dataD = Math.Max(2, dataD);

			float zScale = (float)model.DataSource.SizeZ / dataD;

			int numSurfaceExtractions = extractionChannels.Count;
			if (numSurfaceExtractions == 0) return surfaces;// nothing to do here

			// Five smoothing passes here, against one in the asynchronous path.
			Mesher mesher = new Mesher
			{
				DecimationFactor = qualitySettings.DecimationFactor,
				NumSmoothIterations = 5,
			};

			for (int i = 0; i < numSurfaceExtractions; ++i)
			{
				int channel = extractionChannels[i];
				int iso = (int)(channelSettings[channel].SurfaceLevel / 100.0 * 255);

				IImplicitModel implicitModel = new MeshDataProvider(dataSource, dataW, dataH, dataD, zScale, iso, channel, frame);
				Mesher.Input input = new Mesher.Input(implicitModel, dataW, dataH, dataD);
				Mesh mesh = mesher.Run(input, new NullProgressMonitor(), Logger);

				var geometricRepresentation = ConvertMeshToGeometricObject(model, mesh, dataW, dataH, dataD, scaleFactor, zScale);

				var surface = new Surface
				{
					GeometricRepresentation = geometricRepresentation,
					Channel = channel,
					Frame = frame,
					Threshold = iso
				};

				surfaces.Add(surface);
			}

			return surfaces;
		}

		private static ProgressJob CreateJob(Task meshingTask, MeshingMonitor overallProgress)
		{
			// Progress is polled from the shared monitor that every per-channel sub-monitor was
			// created on.
			ProgressJob job = ProgressJob.Create(meshingTask, null, () => overallProgress.PercentageDone);
			job.Message = Localizer.Instance.GetString("3Dxl_ExtractIsoSurface_ProgressMessage", "Calculating iso-surface...");
			job.Name = Localizer.Instance.GetString("3Dxl_ExtractIsoSurface_ProgressTitle", "Surface Calculation");

			return job;
		}

		private static GeometryInstance ConvertMeshToGeometricObject(arivis.eve.model.EveModel model, Mesh mesh,
		                                                  int width, int height, int depth, float scaleFactor, float zScale)
		{
			// An empty mesh gives null geometry, which callers see as a Surface without a
			// representation.
			if (mesh == null || mesh.FaceCount == 0) return null;

			var go = new GeometricObject(false)
			{
				GeometryType = GeometryType.SurfaceRendering
			};

			var instance = new GeometryInstance(go)
			{
				Name = Surface.GeometricObjectName,
				AmbientStrength = 0.2f,
				Shininess = 0.8f,
				Visible = true,
				SupportDrop = true,
				SurfaceColor = new SharpDX.Color3(0, 1, 1),
				UseLighting = true,
				ClipState = new GeometryClipState
				{
					ClipOnPlane1 = true,
					ClipOnPlane2 = true,
					ClipOnPlane3 = true,
				}
			};

			foreach (Mesh.Vertex mv in mesh.Vertices)
			{
				// Dividing by scaleFactor returns reduced-grid positions to full-resolution voxel
				// coordinates; Z is scaled back by zScale, as the sampling read grid slice z from
				// source slice z * zScale.
				go.addVertex(new Vertex((float)mv.Position.X / scaleFactor, (float)mv.Position.Y / scaleFactor,
				                        (float)mv.Position.Z * zScale));
				go.addNormal(new Normal((float)mv.Normal.X, (float)mv.Normal.Y, (float)mv.Normal.Z));
			}

			foreach (var face in mesh.Faces)
			{
				// Faces that carry their own normal indices keep them; otherwise only the three
				// vertex indices are passed.
				if (face.HasNormalIndices)
				{
					go.AddFace(new Face(face.V0, face.V1, face.V2, face.N0, face.N1, face.N2));
				}

				else
				{
					go.AddFace(new Face(face.V0, face.V1, face.V2));
				}
			}

			return instance;
		}
	}
}
