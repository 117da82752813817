/*
 * Describes the Access export reporting plugin and builds the objects it needs. GetInfo supplies
 * its identity, display-text key, sort order and required license. CreateReporter returns a
 * ReportAccessExport bound to this handle and the given settings, and
 * CreateReportSettingsViewModel builds the settings view model from the same info. Initialize
 * reports the plugin usable only when AccessCAPI.dll exists under the application base path, and
 * MergeResources adds the plugin's XAML resources to a host dictionary.
 */
using System;
using Elravo.Tools.Licensing;
using Elravo.Utils.Manifests;
using Elravo.Reporting.Shared;
using System.IO;
using Elravo.Reporting.AccessExport.ViewModels;
using System.Windows;

namespace Elravo.Reporting.AccessExport
{
    class AccessExportHandle : IReportingPluginHandle
    {          
        public ReportPluginInfo GetInfo()
        {
            ReportPluginInfo theInfo = new ReportPluginInfo();

            theInfo.Guid = ReportAccessExport.Id;
            theInfo.Techname = "AccessExport";
            theInfo.DisplayNameLid = "Elravo.Reporting.AccessExport.DisplayName";
            theInfo.SortOrder = 1000;
            theInfo.RequiredLicense = LicenseGlobals.AccessExport;

            return theInfo;           
        }

        public IReport CreateReporter(IReportSettingsModel aReportSettings)
        { 
            // If the settings are not an AccessSettingsModel, the as-cast leaves ExportSettings
            // null instead of throwing.
            return new ReportAccessExport() { ExportSettings = aReportSettings as AccessSettingsModel, ReportHandle = this };       
        }

        public Elravo.Reporting.Shared.ViewModels.ReportSettingsViewModel CreateReportSettingsViewModel()
        {
            return new ViewModels.AccessSettingsViewModel(GetInfo());
        }

        public bool Initialize()
        {
            String path = ApplicationManifest.Instance.BasePath;
 
            // The path is built by plain concatenation, so BasePath has to end with a directory
            // separator for the file to be found.
            return File.Exists(path + "AccessCAPI.dll");
        }

        public void MergeResources(ResourceDictionary aResourceDictionary)
        {
            ResourceDictionary resDictionary = new ResourceDictionary();
            resDictionary.Source = new Uri("/AccessExport.ReportingPlugin;component/ProviderResources.xaml", UriKind.Relative);
            aResourceDictionary.MergedDictionaries.Add(resDictionary);
        }

        public void Deinitialize()
        {         
        }

        public void ResetSettings()
        {           
        }
    }
}
