using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

using Elravo.Utils;
using Elravo.Utils.Qml;
using Elravo.Utils.Exceptions;
using Elravo.Utils.Manifests;
using Elravo.Utils.Trace;
using Elravo.ModelFramework.Utils;
using Elravo.Reporting.Shared;
using Elravo.Export.Access;
using Elravo.Reporting.AccessExport.Bundles;


namespace Elravo.Reporting.AccessExport
{
    /// <summary>
    /// Runs the export of every selected package through the native library, one package at a time.
    /// The library's repository is process-wide state, so each package is cleared before it is
    /// rebuilt and exported.
    /// </summary>
    class AccessExportMain : IReportWorker
    {

        public IReportingPluginHandle ReportHandle { get; set; }
        public ProgressSegment Progress { get; set; }
        public QmlDocument Configuration { get; set; }

        private readonly AccessSettingsModel mSettingsModel;
        /// <summary>
        /// Set from another thread by Cancel. It is checked before each package, so a cancel takes
        /// effect once the running export is done and not inside a native call.
        /// </summary>
        bool mCancelRequested = false;


        public AccessExportMain(AccessSettingsModel aSettingsModel)
        {
            mSettingsModel = aSettingsModel;
            mCancelRequested = false;
        }

        public void Cancel()
        {
            mCancelRequested = true;
        }


        /// <summary>
        /// Builds the native export config for the package the reader has just processed. Only
        /// XML selects the XML exporter; every binary format selects the binary exporter with its
        /// byte order.
        /// </summary>
        private static AccessExportConfig GetExportConfig(AccessBundleReader aReader, QmlElementNode aPackage, IntPtr aRegionList, uint aNumGroups)
        {
            AccessExportConfig config = Repository.GetDefaultExportConfig(
                aReader.CurrentFileFormat==ExportFormat.XML ? AccessExportFormat.XML : AccessExportFormat.Binary);

            switch(aReader.CurrentFileFormat)
            {
                case ExportFormat.BinaryBE:
                    config.BinEncoding = AccessBinaryEncoding.BigEndian;
                    break;
                case ExportFormat.BinaryLE:
                    config.BinEncoding = AccessBinaryEncoding.LittleEndian;
                    break;
                default:
                    config.BinEncoding = AccessBinaryEncoding.LittleEndian;
                    break;
            }

            // If the BlockSize attribute is not a valid UInt32, the library default is kept.
            string blockString = aPackage.GetOptionalAttribute("BlockSize", config.BlockSizeByte.ToString());
            UInt32 blockSize;
            if (UInt32.TryParse(blockString, out blockSize))
                config.BlockSizeByte = blockSize;

            config.pRegions = aRegionList;

            config.NumRegions = aNumGroups;
            // NonBlocking is always set on top of the reader's filter flags; Execute polls the
            // export until it is done.
            config.Flags = aReader.ExportFilterFlags | (uint)AccessExportFlags.NonBlocking;

            return config;
        }

        public bool Execute()
        {
            // Cleared again here so that a Cancel left over from an earlier run does not stop this
            // run at once.
            mCancelRequested = false;

            try
            {
                if (!Repository.Initialize())
                {
                    throw new BaseException("/Elravo.Export.Access.Exception.WrongVersion");
                }

                QmlDocument doc;
                QmlElementNode rootNode;

                // With no Configuration set, the package file named in the settings is loaded.
                // Otherwise the "Bundle" node of the given configuration is used. If that node is
                // missing, rootNode is null.
                if (Configuration == null)
                {
                    doc = QmlDocument.CreateFromFile(mSettingsModel.PackageFileName);
                    rootNode = doc.RootNode;
                }
                else
                {
                    rootNode = Configuration.RootNode.SelectSingleNode("Bundle");
                }

                // The log goes into the directory part of Filename, up to and including the last
                // separator. For "C:\out\data" this gives "C:\out\collisions.log". If Filename has
                // no separator, LastIndexOf returns -1 and the log path is just "collisions.log".
                string logPath = mSettingsModel.Filename.Substring(0, mSettingsModel.Filename.LastIndexOf(Path.DirectorySeparatorChar) + 1) + "collisions.log";
                AccessBundleReader reader = new AccessBundleReader(rootNode);

                QmlNodeList packages = reader.ListExportablePackages();
                List<QmlElementNode> selectedPackages;
                // An empty checked set means every exportable package is exported. Otherwise only
                // packages whose Name attribute is in the set are exported.
                if (mSettingsModel.CheckedPackages.Count > 0)
                {
                    selectedPackages = packages.Where(pkg => mSettingsModel.CheckedPackages.Contains(pkg.Attributes["Name"])).ToList();
                }
                else
                {
                    selectedPackages = packages;
                }
 
                // Each package has a range of 100 progress units. The first half is reached after
                // processing and the second half follows the native export progress. With 3
                // packages the maximum is 300 and the first package moves through 50, then up to
                // 100.
                Progress.SetMaxProgress(selectedPackages.Count * 100);
                double totalProgress = 50.0;

                // A two-byte buffer holding a single region id of 0. It is passed to every export
                // as a region list with one entry and must stay alive until the loop ends.
                IntPtr pRegions = Marshal.AllocHGlobal(2);
                Marshal.WriteInt16(pRegions, 0);

                try
                {
                    foreach (QmlElementNode package in selectedPackages)
                    {
                        if (mCancelRequested)
                        {
                            break;
                        }

                        // The repository must be emptied before each package, or objects from the
                        // previous package would be written into this file too.
                        Repository.Clear();

                        reader.Reset();
                        reader.ProcessPackage(package, Progress, logPath);

                        Progress.SetProgress(totalProgress);

                        // Export package
                        string path = Path.Combine(mSettingsModel.Filename, reader.CurrentFileName);
                        AccessExportConfig cfg = GetExportConfig(reader, package, pRegions, 1);

                        Repository.Export(path, cfg);

                        double lastProgress = 0.0;
                        // The native export runs on its own. This loop polls it without sleeping
                        // until it reports done, also after a cancel, so Shutdown is never called
                        // while it runs.
                        while (!Repository.GetExportDone())
                        {
                            double progress = Repository.GetExportProgress();
                            // Progress is only reported when the fraction changes, so the busy
                            // loop does not flood the progress sink.
                            if (progress != lastProgress)
                            {
                                Progress.SetProgress(totalProgress + progress * 50.0);
                                lastProgress = progress;
                            }
                        }

                        Progress.SetProgress(totalProgress + 50.0);
                        totalProgress += 100.0;

                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(pRegions);
                }

                return true;
            }
            catch (Exception ex)
            {
                Progress.ReportProgress(ex.Message, true, LogEntryType.ErrorMessage);
                if (!ApplicationManifest.Instance.IsInteractive)
                    throw;
            }
            finally
            {
                // Runs on success, failure and rethrow, so the library is shut down even when
                // Initialize fails.
                Repository.Shutdown();
            }
            return false;
        }

    }
}
