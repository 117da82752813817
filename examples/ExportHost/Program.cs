using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Elravo.ModelFramework;
using Elravo.Reporting.Shared;
using Elravo.Reporting.Shared.ViewModels;
using Elravo.Utils;
using Elravo.Utils.Manifests;
using Elravo.Utils.Qml;

namespace ExportHost
{
    /// <summary>
    /// Does the Elravo host's part for the Access export plug-in: loads it, shows its info, fills
    /// its settings as the settings view would, and runs the export.
    /// </summary>
    static class Program
    {
        const string Usage = "usage: ExportHost PROJECT BUNDLE (OUTDIR|--browse) [PACKAGE ...]\n"
                           + "       ExportHost PROJECT --config CONFIG\n"
                           + "       ExportHost PROJECT --tree";

        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            string basePath = ApplicationManifest.Instance.BasePath;
            RootModel.Instance.TextRepository.Load(basePath + "AccessExport.texts");
            ModelRepository.Instance.Open(args[0]);

            Assembly plugin = Assembly.LoadFrom(basePath + "AccessExport.ReportingPlugin.dll");
            if (args[1] == "--tree")
            {
                var filter = (IModelFilter)Activator.CreateInstance(plugin.GetTypes().First(t => typeof(IModelFilter).IsAssignableFrom(t)));
                foreach (HierarchicalModel root in ModelRepository.Instance.GetModels<HierarchicalModel>().Where(m => m.Parent == null))
                    PrintTree(filter, root, "");
                return 0;
            }

            var handle = (IReportingPluginHandle)Activator.CreateInstance(plugin.GetTypes().First(t => typeof(IReportingPluginHandle).IsAssignableFrom(t)));
            if (!handle.Initialize())
            {
                Console.Error.WriteLine("The plug-in can't start: AccessCAPI.dll is missing from " + basePath);
                return 1;
            }
            ReportPluginInfo info = handle.GetInfo();
            Console.WriteLine("{0} ({1}, {2}), sort order {3}, licence {4}", RootModel.Instance.TextRepository.LocalizeStringNoFormat(info.DisplayNameLid),
                info.Techname, info.Guid, info.SortOrder, info.RequiredLicense);

            ReportSettingsViewModel settings = handle.CreateReportSettingsViewModel();
            QmlDocument configuration = null;
            if (args[1] == "--config")
            {
                // Batch mode: no user to ask, and the settings come from the configuration.
                ApplicationManifest.Instance.IsInteractive = false;
                configuration = QmlDocument.CreateFromFile(args[2]);
                settings.Model.ReadFromQml(configuration.RootNode);
            }
            else
            {
                // Set as the settings view binds them: by property name, the output folder first,
                // since reading the package file enables the export only for an existing folder.
                if (args[2] == "--browse")
                    ((System.Windows.Input.ICommand)settings.GetType().GetProperty("ChooseOutputCommand").GetValue(settings)).Execute(null);
                else
                    settings.Filename = args[2];
                PropertyInfo packageFileName = settings.GetType().GetProperty("PackageFileName");
                packageFileName.SetValue(settings, args[1]);
                // A package file that can't be read is cleared, and the settings view model has
                // shown why.
                if (string.IsNullOrEmpty((string)packageFileName.GetValue(settings)))
                    return 1;
                foreach (object entry in (IEnumerable)settings.GetType().GetProperty("PackageEntries").GetValue(settings))
                {
                    if (args.Skip(3).Contains((string)entry.GetType().GetProperty("Name").GetValue(entry)))
                        entry.GetType().GetProperty("IsChecked").SetValue(entry, true);
                }
                if (!settings.IsEnabled)
                {
                    Console.Error.WriteLine("The export is not enabled: choose an existing output folder.");
                    return 1;
                }
            }

            IReportWorker worker = handle.CreateReporter(settings.Model).CreateReportWorker(new List<BusinessModel>());
            worker.Configuration = configuration;
            worker.Progress = new ProgressSegment();
            bool done;
            try
            {
                done = worker.Execute();
            }
            catch (Exception) when (configuration != null)
            {
                // Batch mode: Execute has reported the error and then thrown it.
                done = false;
            }
            handle.Deinitialize();
            Console.WriteLine(done ? "Export done." : "Export failed.");
            return done ? 0 : 1;
        }

        /// <summary>
        /// The export tree as the host shows it: [x] checkable, * exportable, descending where the
        /// filter allows it.
        /// </summary>
        static void PrintTree(IModelFilter aFilter, HierarchicalModel aModel, string aIndent)
        {
            Console.WriteLine("{0}{1}{2} {3} {4}", aIndent, aFilter.IsCheckable(aModel) ? "[x]" : "   ", aFilter.IsExportable(aModel) ? "*" : " ",
                aModel.GetType().Name, aModel.DisplayName);
            if (aFilter.IsDescendable(aModel))
            {
                foreach (HierarchicalModel child in aModel.Children)
                    PrintTree(aFilter, child, aIndent + "  ");
            }
        }
    }
}
