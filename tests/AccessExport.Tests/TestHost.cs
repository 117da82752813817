using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Elravo.Api;
using Elravo.Export.Access;
using Elravo.ModelFramework;
using Elravo.Reporting.AccessExport;
using Elravo.Reporting.AccessExport.Bundles;
using Elravo.Reporting.AccessExport.ViewModels;
using Elravo.Utils;
using Elravo.Utils.Manifests;
using Elravo.Utils.Qml;
using Xunit;

// The repository library and the host stand-in hold process-wide state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AccessExport.Tests
{
    /// <summary>
    /// Does the host's part for the tests: its texts, the test project, bundles and export runs.
    /// </summary>
    static class TestHost
    {
        public static readonly string BasePath = ApplicationManifest.Instance.BasePath;

        static TestHost()
        {
            RootModel.Instance.TextRepository.Load(BasePath + "AccessExport.texts");
            ModelRepository.Instance.Open(BasePath + "Data/project.xml");
        }

        public static string Text(string aKey)
        {
            return RootModel.Instance.TextRepository.LocalizeStringNoFormat(aKey);
        }

        public static ObjectProxy Proxy(ulong aId)
        {
            return new ObjectProxy(ModelRepository.Instance.GetModel(aId));
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "accessexport-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Writes a bundle file holding the given packages.
        /// </summary>
        public static string WriteBundle(string aPackages)
        {
            string file = Path.Combine(NewFolder(), "bundle.xml");
            File.WriteAllText(file, "<Bundle>" + aPackages + "</Bundle>");
            return file;
        }

        public static AccessBundleReader Reader(string aPackages)
        {
            return new AccessBundleReader(QmlDocument.CreateFromFile(WriteBundle(aPackages)).RootNode);
        }

        public static XElement Process(string aPackages)
        {
            return Process(Reader(aPackages), false);
        }

        /// <summary>
        /// Processes package P into an emptied repository and exports it as XML, read back: all of
        /// its regions, or region 0 alone as the plug-in does.
        /// </summary>
        public static XElement Process(AccessBundleReader aReader, bool aRegionZeroOnly)
        {
            Assert.True(Repository.Initialize());
            IntPtr regions = Marshal.AllocHGlobal(2);
            try
            {
                aReader.ProcessPackage(aReader.GetPackageByName("P"), new ProgressSegment(), Path.Combine(NewFolder(), "collisions.log"));
                Marshal.WriteInt16(regions, 0);
                return ExportRepository(aRegionZeroOnly ? regions : IntPtr.Zero);
            }
            finally
            {
                Marshal.FreeHGlobal(regions);
                Repository.Shutdown();
            }
        }

        /// <summary>
        /// Exports the repository as XML, read back: every region, or the one region listed at
        /// aRegion.
        /// </summary>
        public static XElement ExportRepository(IntPtr aRegion = default(IntPtr))
        {
            AccessExportConfig config = Repository.GetDefaultExportConfig(AccessExportFormat.XML);
            if (aRegion != IntPtr.Zero)
            {
                config.NumRegions = 1;
                config.pRegions = aRegion;
            }
            string file = Path.Combine(NewFolder(), "out.xml");
            Repository.Export(file, config);
            return XDocument.Load(file).Root;
        }

        /// <summary>
        /// The settings view model as the host makes it, for the given package file, with no
        /// packages ticked.
        /// </summary>
        public static AccessSettingsViewModel Settings(string aPackageFile, string aOutputFolder)
        {
            var settings = (AccessSettingsViewModel)new AccessExportHandle().CreateReportSettingsViewModel();
            ((AccessSettingsModel)settings.Model).CheckedPackages.Clear();
            settings.Filename = aOutputFolder;
            settings.PackageFileName = aPackageFile;
            return settings;
        }

        /// <summary>
        /// Runs the export of the given settings as the host does.
        /// </summary>
        public static bool Export(AccessSettingsViewModel aSettings, ProgressSegment aProgress, QmlDocument aConfiguration = null)
        {
            var handle = new AccessExportHandle();
            var worker = handle.CreateReporter(aSettings.Model).CreateReportWorker(null);
            worker.Progress = aProgress;
            worker.Configuration = aConfiguration;
            return worker.Execute();
        }
    }

    /// <summary>
    /// Tests that work on the test project and a repository started for each test.
    /// </summary>
    public abstract class RepositoryTests : IDisposable
    {
        protected RepositoryTests()
        {
            Assert.NotNull(TestHost.BasePath);
            Assert.True(Repository.Initialize());
        }

        public void Dispose()
        {
            Repository.Shutdown();
        }
    }
}
