// Stand-in for the Elravo host's API: the reporting framework that loads and drives report plug-ins.
using System;
using System.Collections.Generic;
using Elravo.ModelFramework;
using Elravo.Utils;
using Elravo.Utils.Qml;

namespace Elravo.Reporting.Shared
{
    public static class ReportingManager
    {
        public static readonly Guid AccessExportId = new Guid("{3A5C9E61-0B7D-4F2A-9C41-6E8D2B17F0A4}");
    }

    public class ReportPluginInfo
    {
        public Guid Guid { get; set; }
        public string Techname { get; set; }
        public string DisplayNameLid { get; set; }
        public int SortOrder { get; set; }
        public string RequiredLicense { get; set; }
    }

    /// <summary>
    /// What the host calls on a plug-in. MergeResources is left out: its WPF parameter type would
    /// keep the implementing class from loading where WPF is missing.
    /// </summary>
    public interface IReportingPluginHandle
    {
        ReportPluginInfo GetInfo();
        bool Initialize();
        ViewModels.ReportSettingsViewModel CreateReportSettingsViewModel();
        IReport CreateReporter(IReportSettingsModel aReportSettings);
        void Deinitialize();
    }

    public interface IReport
    {
        IReportWorker CreateReportWorker(List<BusinessModel> aSelectedModels);
    }

    public interface IReportWorker
    {
        IReportingPluginHandle ReportHandle { get; set; }
        ProgressSegment Progress { get; set; }
        QmlDocument Configuration { get; set; }
        void Cancel();
        bool Execute();
    }

    public interface IReportSettingsModel
    {
        string Filename { get; set; }
        void ReadFromQml(QmlElementNode aNode);
    }

    public class ReportSettingsModel : PropertyChangedNotifier, IReportSettingsModel
    {
        private string mFilename;

        /// <summary>
        /// The report's output, for the Access export the output folder.
        /// </summary>
        public string Filename
        {
            get { return mFilename; }
            set { mFilename = value; RaisePropertyChanged("Filename"); }
        }

        /// <summary>
        /// Reads the settings every report shares from a configuration node: its Filename attribute.
        /// </summary>
        public virtual void ReadFromQml(QmlElementNode aNode)
        {
            Filename = aNode.GetOptionalAttribute("Filename", Filename);
        }
    }

    public interface IModelFilter
    {
        bool IsExportable(BaseModel aModel);
        bool IsDescendable(BaseModel aModel);
        bool IsCheckable(BaseModel aModel);
    }
}

namespace Elravo.Reporting.Shared.ViewModels
{
    public abstract class ReportSettingsViewModel : PropertyChangedNotifier
    {
        /// <summary>
        /// Settings are kept per settings guid for the host's run, so a new view model finds them again.
        /// </summary>
        private static readonly Dictionary<Guid, ReportSettingsModel> sSettings = new Dictionary<Guid, ReportSettingsModel>();
        private bool mIsEnabled;

        protected ReportSettingsViewModel(ReportPluginInfo aInfo)
        {
        }

        public IReportSettingsModel Model { get; set; }

        public string Filename
        {
            get { return Model.Filename; }
            set { Model.Filename = value; RaisePropertyChanged("Filename"); }
        }

        public bool IsEnabled
        {
            get { return mIsEnabled; }
            set { mIsEnabled = value; RaisePropertyChanged("IsEnabled"); }
        }

        protected abstract Guid SettingsGuid { get; }

        protected T GetSettings<T>() where T : ReportSettingsModel, new()
        {
            ReportSettingsModel settings;
            if (!sSettings.TryGetValue(SettingsGuid, out settings))
            {
                settings = new T();
                sSettings.Add(SettingsGuid, settings);
            }
            return (T)settings;
        }

        protected abstract void VerifyCheckedModels(HashSet<BusinessModel> aCheckedModels);

        protected abstract void AdjustToCount(int aCount);

        public abstract void OnChooseFileNameClicked(object aParameter);
    }
}

