/*
 * Tests that the pipeline plug-in catalog registers a tab and a function-tree plug-in, and that
 * this tree plug-in fills a tree with the sample pipelines. The constructor resets the shared host
 * setup and registers the catalog before each test. The tree test reads the stored pipeline
 * folders from the host options. The last test checks that the value each tree item carries
 * creates the pipeline function.
 */
using System.Linq;
using Xunit;
using Zenlelio.Micro.AlraNor;
using Zenlelio.Micro.Processing.ViewModels;
using Zenlelio.Micro.Reflection;

namespace Zenlelio.Micro.ArivisViewer.Tests.AlraNor
{
    public class PipelineTabTests
    {
        /// <summary>
        /// Every sample item in the tree is expected to carry this value. The last test checks that
        /// it instantiates a PipelineFunction.
        /// </summary>
        private const string FunctionValue = "Zenlelio.Micro.ArivisViewer;Zenlelio.Micro.AlraNor.PipelineFunction";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from reset host state
        /// with only this catalog's plug-ins registered.
        /// </summary>
        public PipelineTabTests()
        {
            HostSetup.Reset();
            new PlugInCatalogAlraNor().RegisterPlugIns(HostSetup.PlugIns);
        }

        [Fact]
        public void CatalogRegistersTheTabAndTheTreePlugIn()
        {
            var registered = HostSetup.PlugIns.GetPlugInTypes(typeof(PlugInAttribute))
                .Select(entry => (entry.Type, ((PlugInAttribute)entry.Attribute).PlugInType, ((PlugInAttribute)entry.Attribute).Key))
                .ToList();

            // Exactly two registrations: the tab has no key, while the tree plug-in is keyed
            // "PipelineViewModel", the key InitializePlugIns looks up in the next test.
            Assert.Equal(2, registered.Count);
            Assert.Contains((typeof(V4DBridgePipelineToolViewModel), typeof(Zenlelio.Micro.Application.ViewModels.IApplicationTabEntry), (string)null), registered);
            Assert.Contains((typeof(PipelineViewModelPlugin), typeof(FunctionTreePlugInBase), "PipelineViewModel"), registered);
        }

        [Fact]
        public void TreePlugInFillsTheTreeWithTheSamplesAndSkipsEmptyStoredEntries()
        {
            // What is stored after a folder was added and removed again.
            HostSetup.Options.SetValue("V4D_PipelineDirectories", ";");
            var tree = new FunctionTreeItem("root");

            // ";" splits into two empty entries, and both must be skipped. This leaves the "Sample
            // Pipelines" folder, with its empty Directory, as the tree's only child.
            var plugIns = FunctionTreePlugInBase.InitializePlugIns(tree, "PipelineViewModel");

            Assert.IsType<PipelineViewModelPlugin>(Assert.Single(plugIns));
            var samples = Assert.IsType<PipelineTreeItem>(Assert.Single(tree));
            Assert.Equal("Sample Pipelines", samples.Name);
            Assert.Equal(string.Empty, samples.Directory);
            Assert.True(samples.IsAvailable);
            // Eight, the same count of samples that RemoteLinkTests finds in
            // PipelineHelper.SampleFile.
            Assert.Equal(8, samples.Count);
            Assert.All(samples.Cast<PipelineTreeItem>(), item =>
            {
                Assert.Equal(FunctionValue, item.Value);
                Assert.Equal(item.Pipeline.Name, item.InternalName);
                Assert.True(item.IsAvailable);
            });
        }

        [Fact]
        public void PipelineItemValueCreatesThePipelineFunction()
        {
            Assert.IsType<PipelineFunction>(PipelineViewModel.InstantiationHelper.InstantiateFunction(FunctionValue));
        }
    }
}
