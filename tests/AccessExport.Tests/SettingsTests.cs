/*
 * Checks how the settings view model lists a bundle's packages, keeps their ticks across view
 * models, and handles a package file that cannot be read.
 */
using System;
using System.IO;
using System.Linq;
using Elravo.Reporting.AccessExport;
using Xunit;

namespace AccessExport.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Package Types has no Filename and is expected to be left out of the list.
        /// </summary>
        const string Packages = "<Package Name='A' Filename='a.xml'/><Package Name='Types'/><Package Name='B' Filename='b.bin' Type='BinaryLE'/>";

        [Fact]
        public void ListsTheExportablePackagesAndKeepsTheirTicks()
        {
            var settings = TestHost.Settings(TestHost.WriteBundle(Packages), TestHost.NewFolder());
            var model = (AccessSettingsModel)settings.Model;

            Assert.Equal(new[] { "A", "B" }, settings.PackageEntries.Select(e => e.Name));
            Assert.Equal("b.bin", settings.PackageEntries[1].FileName);
            Assert.True(settings.IsEnabled);

            settings.PackageEntries[1].IsChecked = true;
            // Ticking B twice adds it only once. The checked list keeps tick order, so B comes
            // before A.
            settings.PackageEntries[1].IsChecked = true;
            settings.PackageEntries[0].IsChecked = true;
            Assert.Equal(new[] { "B", "A" }, model.CheckedPackages);
            settings.PackageEntries[1].IsChecked = false;
            Assert.Equal(new[] { "A" }, model.CheckedPackages);

            // A view model from a new handle shows the ticks kept in the settings model: A ticked,
            // B not.
            var again = (Elravo.Reporting.AccessExport.ViewModels.AccessSettingsViewModel)new AccessExportHandle().CreateReportSettingsViewModel();
            Assert.Equal(new[] { true, false }, again.PackageEntries.Select(e => e.IsChecked));
        }

        [Fact]
        public void ReportsAndClearsAnUnreadablePackageFile()
        {
            string bundle = TestHost.WriteBundle(Packages);
            TestHost.Settings(bundle, TestHost.NewFolder());
            File.Delete(bundle);
            var shown = new StringWriter();
            TextWriter error = Console.Error;
            // Errors about unreadable package files go to standard error, which is captured here
            // and restored in finally; both file names are expected in it.
            Console.SetError(shown);
            try
            {
                // The saved package file is gone when the settings view opens again.
                var settings = (Elravo.Reporting.AccessExport.ViewModels.AccessSettingsViewModel)new AccessExportHandle().CreateReportSettingsViewModel();
                // The saved bundle was deleted, so the file name is cleared instead of kept.
                Assert.Equal(string.Empty, settings.PackageFileName);

                settings.PackageFileName = Path.Combine(TestHost.NewFolder(), "missing.xml");
                Assert.Equal(string.Empty, settings.PackageFileName);
                Assert.Empty(settings.PackageEntries);
            }
            finally
            {
                Console.SetError(error);
            }

            Assert.Contains("bundle.xml", shown.ToString());
            Assert.Contains("missing.xml", shown.ToString());
        }
    }
}
