/*
 * Checks the description the plug-in gives the host, and that it initializes only when the
 * repository library is found under the base path.
 */
using System.IO;
using Elravo.Reporting.AccessExport;
using Elravo.Reporting.Shared;
using Elravo.Utils.Manifests;
using Xunit;

namespace AccessExport.Tests
{
    public class PluginTests
    {
        [Fact]
        public void DescribesItselfToTheHost()
        {
            var info = new AccessExportHandle().GetInfo();

            Assert.Equal(ReportingManager.AccessExportId, info.Guid);
            Assert.Equal("AccessExport", info.Techname);
            Assert.Equal("Access export", TestHost.Text(info.DisplayNameLid));
            Assert.Equal(1000, info.SortOrder);
            Assert.Equal("AccessExport", info.RequiredLicense);
        }

        [Fact]
        public void StartsOnlyBesideTheRepositoryLibrary()
        {
            var handle = new AccessExportHandle();
            Assert.True(handle.Initialize());

            string basePath = ApplicationManifest.Instance.BasePath;
            // An empty folder holds no repository library. The trailing separator matches the real
            // base path, which is joined to file names by concatenation.
            ApplicationManifest.Instance.BasePath = TestHost.NewFolder() + Path.DirectorySeparatorChar;
            try
            {
                Assert.False(handle.Initialize());
            }
            finally
            {
                ApplicationManifest.Instance.BasePath = basePath;
            }
        }
    }
}
