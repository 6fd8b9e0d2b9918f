using System.IO;
using Xunit;
using Zenlelio.Micro.Application;
using Zenlelio.Micro.Interfaces;
using Zenlelio.Micro.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenlelio.Micro.ArivisViewer.Tests
{
    /// <summary>
    /// Registers fresh host services, as the host does before it loads the plug-in.
    /// </summary>
    internal static class HostSetup
    {
        public static IOptionsService Options;

        public static DocumentService Documents;

        public static PlugInProvider PlugIns;

        public static void Reset()
        {
            Options = new OptionsService();
            Documents = new DocumentService();
            PlugIns = new PlugInProvider();
            ApplicationServiceProvider.Instance.RegisterService(Options);
            ApplicationServiceProvider.Instance.RegisterService<IDocumentService>(Documents);
            ApplicationServiceProvider.Instance.RegisterService<IDocumentContainerService>(Documents);
            ApplicationServiceProvider.Instance.RegisterService<IPlugInProvider>(PlugIns);
        }

        public static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
