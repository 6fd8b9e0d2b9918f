/*
 * Tests the link to the remote V4D viewer: loading sample and file pipelines, how DocumentProvider
 * names copy files and parks one remote setting per document, which images ImportHelper accepts,
 * where addresses and version gates come from, and how V4DHelperService picks copy paths and start
 * arguments. Each test starts from reset host options. Tests that need files write them into fresh
 * folders from HostSetup.NewFolder. The last test works on the document provider of the
 * RemoteV4D.Instance singleton, so its contexts outlive a single provider object.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using arivis.browser.remote;
using arivis.browser.remote.interop;
using Xunit;
using Zenlelio.Micro.AlraNor;
using Zenlelio.Micro.AlraNor.Interop;
using Zenlelio.Micro.Application;
using Zenlelio.Micro.Imaging;
using Zenlelio.Micro.Interfaces;

namespace Zenlelio.Micro.ArivisViewer.Tests.AlraNor
{
    public class RemoteLinkTests
    {
        public RemoteLinkTests()
        {
            HostSetup.Reset();
        }

        [Fact]
        public void EverySampleLoadsAsAPipeline()
        {
            // Takes each public static field of SampleFile as a sample name. Each of the eight
            // names must load as XML text.
            var names = typeof(PipelineHelper.SampleFile).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Select(f => (string)f.GetValue(null)).ToList();
            Assert.Equal(8, names.Count);
            Assert.All(names, n => Assert.StartsWith("<?xml", PipelineHelper.GetSample(n)));

            var samples = PipelineHelper.GetAllSamples();
            Assert.Equal(8, samples.Pipelines.Length);
            Assert.All(samples.Pipelines, p => Assert.Contains("<pipeline", p.Definition));
        }

        [Fact]
        public void PipelineFileIsReadAndOtherFilesAreRefused()
        {
            // Three files: one with a pipeline root element, one with another root, and one that
            // is empty. Only the first gives a pipeline; the other two give null.
            var folder = HostSetup.NewFolder();
            var pipeline = Path.Combine(folder, "Count.xml");
            File.WriteAllText(pipeline, "<pipeline name=\"Count\" />");
            var other = Path.Combine(folder, "Other.xml");
            File.WriteAllText(other, "<settings />");
            var empty = Path.Combine(folder, "Empty.xml");
            File.WriteAllText(empty, string.Empty);

            var read = PipelineHelper.GetPipelineFromFile(pipeline);
            Assert.Equal("Count", read.Name);
            Assert.Null(PipelineHelper.GetPipelineFromFile(other));
            Assert.Null(PipelineHelper.GetPipelineFromFile(empty));
        }

        [Fact]
        public void DocumentProviderKeepsOneContextPerOriginalAndHandsAParkedSettingOutOnce()
        {
            var folder = HostSetup.NewFolder();
            var original = Path.Combine(folder, "a.czi");
            File.WriteAllText(original, "image");
            // A copy named after the original plus ".sis" already exists. The provider therefore
            // moves to the next free name: a.czi.sis is taken, so it picks a.czi(2).sis.
            File.WriteAllText(original + ".sis", "earlier copy");
            var provider = new DocumentProvider();

            var context = provider.CreateOrGetDocumentContext(ViewerType.Viewer2d, original);
            Assert.Equal(Path.Combine(folder, "a.czi(2).sis"), context.CopyFile);
            Assert.Same(context, provider.CreateOrGetDocumentContext(ViewerType.Viewer2d, original));

            // TryGet only looks, because TryTake still succeeds after it. TryTake removes the
            // setting, so a second take fails.
            provider.SetRemainingRemoteSetting(new ContextAwareSetting { DocumentContext = context });
            Assert.True(provider.TryGetRemainingRemoteSetting(context, out _));
            Assert.True(provider.TryTakeRemainingRemoteSetting(context, out var taken));
            Assert.Same(context, taken.DocumentContext);
            Assert.False(provider.TryTakeRemainingRemoteSetting(context, out _));
        }

        [Fact]
        public void CanImportFileRefusesUnsavedAndNonCziImagesAndAcceptsAPlainCzi()
        {
            // CanSave set on a document without a file stands for an image that was never stored.
            var unsaved = new ImageDocument { CanSave = true };
            Assert.False(ImportHelper.CanImportFile(new DocumentContainer(unsaved), out var message));
            Assert.Contains("has not been stored", message);

            var tiff = NewImage("b.tif");
            Assert.False(ImportHelper.CanImportFile(new DocumentContainer(tiff), out message));
            Assert.Contains("not a .czi file", message);
            // A .tif is refused by its name, whether or not it has sub-blocks.
            tiff.SubBlocks.Clear();
            Assert.False(ImportHelper.CanImportFile(new DocumentContainer(tiff), out message));
            Assert.Contains("not a .czi file", message);

            var czi = NewImage("b.czi");
            Assert.True(ImportHelper.CanImportFile(new DocumentContainer(czi), out message));
            Assert.Equal(string.Empty, message);

            // The same .czi becomes refusable once its first sub-block reports an original
            // compression method.
            czi.SubBlocks[0].OriginalCompressionMethod = "JpgXr";
            Assert.False(ImportHelper.CanImportFile(new DocumentContainer(czi), out message));
            Assert.Contains("compressed data", message);
        }

        [Fact]
        public void RemoteAddressesComeFromTheOptionsOrTheDefault()
        {
            var config = new V4DConfigProvider();
            // With no options set, both addresses fall back to their defaults.
            Assert.Equal("net.pipe://localhost/zenlelio.zen.remote/V4D/", config.GetZenAddress());
            Assert.Equal("net.pipe://localhost/arivis.browser.remote/", ServiceStubFactory.V4DBaseAddress);

            // The Zen address is read from the Processing category, but the V4D address is read
            // from the Plugin category.
            HostSetup.Options.SetValue(OptionCategory.Processing, "Zen_RemoteAddress", "net.pipe://localhost/zen/");
            HostSetup.Options.SetValue(OptionCategory.Plugin, "V4D_RemoteAddress", "net.pipe://localhost/v4d/");
            Assert.Equal("net.pipe://localhost/zen/", config.GetZenAddress());
            Assert.Equal("net.pipe://localhost/v4d/", ServiceStubFactory.V4DBaseAddress);
            Assert.Equal("IRemoteApp", ServiceStubFactory.GetXMLQualifiedName(typeof(IRemoteApp)).Name);

            // A file with no version resource gives a null version rather than an exception.
            var unversioned = Path.Combine(HostSetup.NewFolder(), "v4d.exe");
            File.WriteAllText(unversioned, "no version resource");
            HostSetup.Options.SetValue(OptionCategory.Processing, "V4D_Path", unversioned);
            Assert.Null(config.GetV4DVersion());
        }

        [Fact]
        public void HelperServiceGatesFollowTheConfiguredVersion()
        {
            var helper = new V4DHelperService();
            // Without a ConfigProvider, the helper reports itself unavailable.
            Assert.False(helper.IsAvailable());

            var config = new FixedConfig();
            helper.ConfigProvider = config;
            // 3.0 allows pipelines but not WCF import, while 3.1.2 allows both. The WCF gate
            // therefore lies above 3.0 and at or below 3.1.2.
            config.Version = new Version(3, 0);
            Assert.True(helper.IsAvailable());
            Assert.True(helper.SupportsPipelines());
            Assert.False(helper.SupportsWcfImport());

            config.Version = new Version(3, 1, 2);
            Assert.True(helper.SupportsWcfImport());

            // A version lookup that throws makes IsAvailable return false instead of passing the
            // exception on.
            config.Failure = new FormatException();
            Assert.False(helper.IsAvailable());
        }

        [Fact]
        public void HelperServiceHandsBackAWritableCopyPathAndTheStartInfo()
        {
            var helper = new V4DHelperService();
            var copy = Path.Combine(HostSetup.NewFolder(), "a.czi.sis");
            // A path in an existing folder comes back unchanged, and no file is created there.
            Assert.True(helper.EnsureAccessRights(copy, out var usable));
            Assert.Equal(copy, usable);
            Assert.False(File.Exists(copy));

            // When the folder does not exist, the path is moved into the temp directory. A
            // separator is appended to the compared folder because Path.GetTempPath ends with one.
            var missingFolder = Path.Combine(HostSetup.NewFolder(), "gone", "c.czi.sis");
            Assert.True(helper.EnsureAccessRights(missingFolder, out usable));
            Assert.Equal(Path.GetTempPath(), Path.GetDirectoryName(usable) + Path.DirectorySeparatorChar);

            HostSetup.Options.SetValue(OptionCategory.Processing, "V4D_Path", "/opt/v4d/v4d.exe");
            // FileName comes from the V4D_Path option. The arguments are the original path and
            // then the copy path, each in quotes.
            var start = helper.GetProcessStartInfo(new DocumentContext { OriginalFile = "/x/a.czi", CopyFile = "/x/a.czi.sis" });
            Assert.Equal("/opt/v4d/v4d.exe", start.FileName);
            Assert.Equal("\"/x/a.czi\" \"/x/a.czi.sis\"", start.Arguments);
        }

        [Fact]
        public void ClosedNotificationMakesTheRemoteForgetTheDocument()
        {
            var contexts = RemoteV4D.Instance.HelperService.DocumentProvider;
            var folder = HostSetup.NewFolder();
            var original = Path.Combine(folder, "d.czi");
            var context = contexts.CreateOrGetDocumentContext(ViewerType.Viewer3d, original);
            contexts.SetRemainingRemoteSetting(new ContextAwareSetting { DocumentContext = context });

            // The closed notification names only the copy file. Going by that file alone, the
            // provider drops both the context, keyed by its original path, and that context's
            // parked setting.
            INotifiableClient client = new NotifiableClient();
            client.DocumentClosed(new DocumentContext { CopyFile = context.CopyFile });

            Assert.False(contexts.DocumentContexts.ContainsKey(original));
            Assert.False(contexts.TryGetRemainingRemoteSetting(context, out _));
        }

        /// <summary>
        /// Each image gets its own new folder and one sub-block, so the name's extension is the
        /// only thing that differs between the images.
        /// </summary>
        private static ImageDocument NewImage(string name)
        {
            var image = new ImageDocument { FileInfo = new FileInfo(Path.Combine(HostSetup.NewFolder(), name)) };
            image.SubBlocks.Add(new ImageSubBlock());
            return image;
        }

        /// <summary>
        /// Its fields are read on each call, so a test can change the version, or set a failure to
        /// throw, after handing the config to the helper.
        /// </summary>
        private sealed class FixedConfig : IV4DConfigProvider
        {
            public Version Version;

            public Exception Failure;

            public string GetV4DPath() => "v4d.exe";

            public Version GetV4DVersion() => Failure == null ? Version : throw Failure;

            public string GetZenAddress() => "net.pipe://localhost/zen/";
        }
    }
}
