/*
 * Tests the GPU check and the mappings that turn its results into a performance class, a minimum
 * precision and quality settings, then the volume data reader and the early exits of mesh
 * extraction. The check is found as the host finds it, through its plug-in attribute among the
 * types that load. The constructor resets host services before each test, and the last test checks
 * that no job reached the shared job manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using arivis.eve;
using arivis.eve.model;
using Xunit;
using Zenlelio.Micro.EvtaLix.CalleVo;
using Zenlelio.Micro.Imaging;
using Zenlelio.Micro.Imaging.View;
using Zenlelio.Micro.Imaging3D.ViewModels;
using Zenlelio.Micro.Interfaces;
using Zenlelio.Micro.Reflection;

namespace Zenlelio.Micro.ArivisViewer.Tests.EvtaLix
{
    public class VolumeRenderingBaseTests
    {
        public VolumeRenderingBaseTests()
        {
            HostSetup.Reset();
        }

        [Fact]
        public void HostFindsTheGpuCheckAndGetsAClassAndMinimumPrecision()
        {
            // Finds the single loadable type marked as the plug-in for I3Dxl in the assembly that
            // holds GfxHwAssessment.
            var plugIn = HostSetup.LoadableTypes(typeof(GfxHwAssessment).Assembly)
                .Single(t => t.GetCustomAttributes(typeof(PlugInAttribute), false).Cast<PlugInAttribute>().Any(a => a.PlugInType == typeof(I3Dxl)));
            var check = (I3Dxl)Activator.CreateInstance(plugIn);

            var result = check.DoGfxHwPerformanceTest();
            Assert.Equal(5, result.Count);
            // 512³ / 1024 = 131,072 for the recommended memory per channel.
            Assert.Equal(512L * 512 * 512 / 1024, result[GfxHwPerformanceTestResultFields.RecommendedMaxMemoryPerChannel]);

            var performanceClass = check.PerformanceClassFromPerformanceTestResult(result);
            Assert.Equal((int)PerformanceClass.Good, performanceClass);
            Assert.Equal(5, check.PerformanceClassToMinPrecision(performanceClass));
        }

        [Fact]
        public void TestResultsWithoutAUsableRunTimeOrMemoryGiveClassZero()
        {
            var check = new GfxHwAssessment();
            // Builds a test result holding only the run time and the memory per channel.
            IReadOnlyDictionary<string, object> Result(object runTime, object memory) => new Dictionary<string, object>
            {
                [GfxHwPerformanceTestResultFields.RunTimeOfTest] = runTime,
                [GfxHwPerformanceTestResultFields.RecommendedMaxMemoryPerChannel] = memory,
            };

            // 8,388,608 is 2048³ / 1024, which with a run time of 800 gives the top class.
            Assert.Equal((int)PerformanceClass.Insane, check.PerformanceClassFromPerformanceTestResult(Result(800d, 8388608L)));
            // A missing result, a zero run time, or memory boxed as int rather than long all give
            // class 0.
            Assert.Equal(0, check.PerformanceClassFromPerformanceTestResult(null));
            Assert.Equal(0, check.PerformanceClassFromPerformanceTestResult(Result(0d, 8388608L)));
            Assert.Equal(0, check.PerformanceClassFromPerformanceTestResult(Result(800d, 8388608)));
        }

        [Fact]
        public void QualityMappingsClampThePrecisionAndMemoryGivesTheClass()
        {
            // Precision 11 maps like 10, and 0 maps like 1.
            Assert.Equal(2048, VolumeRenderingQualityMapping.GetMappedQuality(10));
            Assert.Equal(2048, VolumeRenderingQualityMapping.GetMappedQuality(11));
            Assert.Equal(8388608, VolumeRenderingQualityMapping.GetMappedQuality(1));
            Assert.Equal(8388608, VolumeRenderingQualityMapping.GetMappedQuality(0));
            Assert.Equal(128, MeshQuality.GetMappedQuality(11).SourceDataResolution);
            Assert.Equal(0.75f, MeshQuality.GetMappedQuality(0).DecimationFactor);

            // 2048 gives 8,388,608, 1024 gives 1,048,576 and 256 gives 16,384.
            long Budget(long resolution) => resolution * resolution * resolution / 1024;
            Assert.Equal(PerformanceClass.Insane, PerformanceClassMapping.PerformanceClassFromMaxMemoryPerChannel(Budget(2048)));
            Assert.Equal(PerformanceClass.Excellent, PerformanceClassMapping.PerformanceClassFromMaxMemoryPerChannel(Budget(1024)));
            Assert.Equal(PerformanceClass.Satisfactory, PerformanceClassMapping.PerformanceClassFromMaxMemoryPerChannel(Budget(256)));
            Assert.Equal(PerformanceClass.Insufficient, PerformanceClassMapping.PerformanceClassFromMaxMemoryPerChannel(0));
            // The five classes, in enum value order, need minimum precisions 7, 6, 5, 4 and 1.
            Assert.Equal(
                new[] { 7, 6, 5, 4, 1 },
                Enum.GetValues(typeof(PerformanceClass)).Cast<PerformanceClass>().Select(PerformanceClassMapping.PerformanceClassToMinPrecision));
        }

        [Fact]
        public void ReaderGivesEachChannelItsRangeAndReadsOnlyOnceFrozen()
        {
            var image = new ImageDocument(PixelType.Gray16, new SubsetBounds { SizeX = 4, SizeY = 3, SizeZ = 2, SizeC = 2 });
            var reader = new EveDataReader(image, null);
            // One setting for a two-channel image: channel 0 takes its 0.25 to 0.75 range, and
            // channel 1 falls back to 0 to 1.
            reader.SetChannelSettings(new[] { new ChannelSetting { Low = 0.25, High = 0.75 } });

            Assert.Equal(2, reader.GetChannelCount());
            Assert.Equal(new[] { 0.25, 0.75, 0, 1 }, new[]
            {
                reader.GetGlobalMinIntensityValue(0), reader.GetGlobalMaxIntensityValue(0), reader.GetGlobalMinIntensityValue(1), reader.GetGlobalMaxIntensityValue(1)
            });
            // Reading properties or data before the reader is frozen throws.
            Assert.Throws<InvalidOperationException>(() => reader.GetDataSetProperties());
            Assert.Throws<InvalidOperationException>(() => reader.ReadUInt8(new System.Drawing.Rectangle(0, 0, 4, 3), new System.Drawing.Rectangle(0, 0, 4, 3), 0, 0, 0, new byte[12]));

            // A region with one channel limits the reader to that channel.
            var roi = new SubsetBounds { StartX = 1, SizeX = 2, SizeY = 3, SizeZ = 2, SizeC = 1 };
            Assert.Equal(1, new EveDataReader(image, roi).GetChannelCount());
        }

        [Fact]
        public async Task FlatDataOrNoChannelsGiveNoSurfaceAndNoJob()
        {
            var model = new EveModel(null, null, false);
            // Sets the model up again as 8 by 8 by depth with one channel, then starts an
            // extraction for the given channels.
            Task Extract(int depth, List<int> extractionChannels)
            {
                model.InitializeDataModel(null, new DataSetProperties { Width = 8, Height = 8, Depth = depth, ChannelCount = 1 }, true);
                return MeshExtractor.RunMeshExtractions(null, model, extractionChannels, null, (s, f) => { }, MeshQuality.GetMappedQuality(5), 0, CancellationToken.None, false);
            }

            // Depth 1 is flat data and the second call asks for no channels; both must finish at
            // once with no surface.
            foreach (var task in new[] { Extract(1, new List<int> { 0 }), Extract(8, new List<int>()) })
            {
                Assert.True(task.IsCompleted);
                Assert.Null(await (Task<Surface>)task);
            }

            // Neither case registered a job.
            Assert.Empty(ApplicationJobManager.Instance.Jobs);
        }
    }
}
