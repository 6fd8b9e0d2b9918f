// Stand-in for the host application's 3D graphics contracts (Zenlelio.Micro.Interfaces): the GPU
// check plug-in's interface, the names of its result fields, and the class factory service that
// makes the rendering engine's key. No class here makes a key.
using System.Collections.Generic;

namespace Zenlelio.Micro.Interfaces
{
    /// <summary>
    /// The GPU check the host runs through its plug-in: a performance test, the performance class
    /// its result gives, and the minimum precision of a class.
    /// </summary>
    public interface I3Dxl
    {
        IReadOnlyDictionary<string, object> DoGfxHwPerformanceTest();

        int PerformanceClassFromPerformanceTestResult(IReadOnlyDictionary<string, object> perfAssessmentResult);

        int PerformanceClassToMinPrecision(int perfClass);
    }

    public static class GfxHwPerformanceTestResultFields
    {
        public const string RunTimeOfTest = "RunTimeOfTest";

        public const string RecommendedInteractivePrecision = "RecommendedInteractivePrecision";

        public const string RecommendedInteractiveAccuracy = "RecommendedInteractiveAccuracy";

        public const string RecommendedMaxMemoryPerChannel = "RecommendedMaxMemoryPerChannel";

        public const string RecommendedMaxNumberOfTrianglesPerSurface = "RecommendedMaxNumberOfTrianglesPerSurface";
    }

    public interface IClassFactoryService
    {
        IMiscUtilities CreateMiscUtilities();
    }

    public interface IMiscUtilities
    {
        byte[] GenKeyForEve();
    }
}
