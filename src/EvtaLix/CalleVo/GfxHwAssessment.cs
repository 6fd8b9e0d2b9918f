/*
 * Checks whether the graphics hardware meets the renderer's requirements and, if it does, runs a
 * performance test. The test profile is packed into a dictionary of named results, and that
 * dictionary can later be turned back into an integer performance class. The class is derived only
 * from the recommended memory per channel, through PerformanceClassMapping. Both the requirement
 * check and the test are given the byte array from GetRibForEve.
 */
using arivis.eve;
using arivis.eve.Rendering.Interfacing;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Zenlelio.Micro.Interfaces;
using Zenlelio.Micro.Reflection;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
    /// <summary>
    /// Registered as the I3Dxl plug-in implementation.
    /// </summary>
    [PlugIn(typeof(I3Dxl), typeof(GfxHwAssessment))]
    public class GfxHwAssessment : I3Dxl
    {

        [CanBeNull]
        public IReadOnlyDictionary<string, object> DoGfxHwPerformanceTest()
        {
            GpuProperties gpuProperties = RequirementsFulFilled(0);

            // Hardware lacking OGL33 or Barrier support gets null instead of a test result.
            if (!gpuProperties.OGL33 || !gpuProperties.Barrier)
            {
                return null;
            }

            PerformanceProfile profile = ExecuteGfxPerformanceAssessment(new EveLogger(new VideoHardwareInfoService()));

            Dictionary<string, object> resultDictionary = new Dictionary<string, object>();
            // The boxed types matter: memory per channel is stored as a long because the reader
            // unboxes it with a (long) cast.
            resultDictionary.Add(GfxHwPerformanceTestResultFields.RunTimeOfTest, (double)profile.TimeElapsedDuringPerformanceAssessment);
            resultDictionary.Add(GfxHwPerformanceTestResultFields.RecommendedInteractivePrecision, (double)profile.InteractivePrecision);
            resultDictionary.Add(GfxHwPerformanceTestResultFields.RecommendedInteractiveAccuracy, (double)profile.InteractiveAccuracy);
            resultDictionary.Add(GfxHwPerformanceTestResultFields.RecommendedMaxMemoryPerChannel, (long)profile.MaxAmountOfMemoryPerChannel);
            resultDictionary.Add(GfxHwPerformanceTestResultFields.RecommendedMaxNumberOfTrianglesPerSurface, (long)profile.MaxAmountOfTrianglesPerSurface);

            return resultDictionary;
        }

        public int PerformanceClassToMinPrecision(int perfClass)
        {
            return PerformanceClassMapping.PerformanceClassToMinPrecision((Imaging3D.ViewModels.PerformanceClass)perfClass);
        }

        public int PerformanceClassFromPerformanceTestResult(IReadOnlyDictionary<string, object> perfAssessmentResult)
        {
            if (perfAssessmentResult == null)
                return 0;

            object runtime;
            // A missing runtime entry does not block classification; only a runtime that is
            // present and not positive yields 0.
            if (perfAssessmentResult.TryGetValue(GfxHwPerformanceTestResultFields.RunTimeOfTest, out runtime) &&
                Convert.ToDouble(runtime) <= 0)
            {
                return 0;
            }

            object memoryPerChannel;
            if (perfAssessmentResult.TryGetValue(GfxHwPerformanceTestResultFields.RecommendedMaxMemoryPerChannel, out memoryPerChannel))
            {
                try
                {
                // Unboxing requires a boxed long exactly; a boxed int or double throws
                // InvalidCastException, which falls through to 0.
                return (int)PerformanceClassMapping.PerformanceClassFromMaxMemoryPerChannel((long)memoryPerChannel);
                }
                catch (InvalidCastException)
                {
                }
            }
            return 0;
        }


        private static PerformanceProfile ExecuteGfxPerformanceAssessment(IEveLogger logger)
        {
            return EveController.RunPerformanceTest(GetRibForEve(), logger);
        }

        private static byte[] GetRibForEve()
        {
            var serviceProvider = ApplicationServiceProvider.Instance.TryGetService<IClassFactoryService>();

            // Yields null when the class factory service or its utilities are unavailable, and
            // that null is passed on to the callee.
            return serviceProvider?.CreateMiscUtilities()?.GenKeyForEve();
        }

        public static GpuProperties RequirementsFulFilled(int minFreeRamRequired)
        {
            // A temporary WinForms control is handed to the GPU collector and disposed as soon as
            // the information has been gathered.
            using (var control = new Control())
            {
                return GpuPropertiesCollector.CollectFullGpuInfo(GetRibForEve(), control);
            }
        }

    }
}
