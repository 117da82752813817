/*
 * Backs the Access export settings screen. It reads a chosen package XML file through
 * AccessBundleReader and turns each exportable package node into a checkable entry. Check changes
 * on the entries come back through CheckedChange, which keeps the settings' CheckedPackages name
 * list in step. When the saved settings are loaded, entries take their checked state from the
 * saved names. Choosing a new package file checks every entry. The output target is a folder,
 * stored in Filename, and choosing one enables the export.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using Elravo.Api;
using Elravo.ElravoObject;
using Elravo.ModelFramework;
using Elravo.Reporting.AccessExport.Bundles;
using Elravo.Reporting.Shared;
using Elravo.Reporting.Shared.Resources;
using Elravo.Reporting.Shared.ViewModels;
using Elravo.Utils.Qml;
using Elravo.Wpf.Framework.Commands;
using Elravo.Wpf.Framework.Windows;
using Microsoft.Win32;
using ICommand = System.Windows.Input.ICommand;
using MessageBox = Elravo.Wpf.Framework.Windows.MessageBoxEx;
using ModelCollection = Elravo.ModelFramework.ObservableList<Elravo.ModelFramework.BusinessModel>;

namespace Elravo.Reporting.AccessExport.ViewModels
{
	class AccessSettingsViewModel : ReportSettingsViewModel, ICheckedPackageHandler
	{
		/// <summary>
		/// ParsePackageFile clears and refills this on every parse, so the entry objects are
		/// replaced whenever the package file changes.
		/// </summary>
		private readonly ObservableList<AccessPackageEntryViewModel> mPackageEntries;

		public AccessSettingsViewModel(ReportPluginInfo aInfo)
			: base(aInfo)
		{
			mPackageEntries = new ObservableList<AccessPackageEntryViewModel>();
			// Model must be assigned before PackageFileName is read below, because Settings casts
			// Model and would otherwise be null.
			Model = GetSettings<AccessSettingsModel>();
			ChoosePackageCommand = new DelegateCommand(OnChoosePackageFile);
			ChooseOutputCommand = new DelegateCommand(OnChooseFileNameClicked);
			if (!string.IsNullOrEmpty(PackageFileName))
			{
				ParsePackageFile();
				// Restores the saved selection by name, so a package that is not in
				// CheckedPackages starts unchecked.
				foreach (AccessPackageEntryViewModel entry in PackageEntries)
				{
					entry.IsChecked = Settings.CheckedPackages.Contains(entry.Name);
				}
			}
		}

		public string PackageFileName
		{
			get { return Settings.PackageFileName; }
			set
			{
				Settings.PackageFileName = value;
				// Setting the file name parses it right away, so PackageEntries always reflects
				// the current file.
				ParsePackageFile();
			}
		}

		public ICommand ChoosePackageCommand { get; private set; }

		public ICommand ChooseOutputCommand { get; private set; }

		public string CaptionLid
		{
			get { return "Elravo.Export.Access.Title.Caption"; }
		}

		private AccessSettingsModel Settings
		{
			get
			{
				return Model as AccessSettingsModel;
			}
		}

		public ObservableList<AccessPackageEntryViewModel> PackageEntries
		{
			get
			{
				return mPackageEntries;
			}
		}

		private void OnChoosePackageFile(object aParameter)
		{
			var dlg = new Microsoft.Win32.OpenFileDialog { DefaultExt = ".xml", CheckPathExists = true, CheckFileExists = true, Filter = "Access Package file (*.xml)|*.xml" };
			bool? bResult = dlg.ShowDialog();
			// A null dialog result is treated like Cancel, and nothing changes.
			if (bResult ?? false)
			{
				PackageFileName = dlg.FileName;
				ParsePackageFile();
				// A freshly chosen file starts with all packages checked, unlike the constructor,
				// which restores the saved selection.
				foreach (AccessPackageEntryViewModel entry in PackageEntries)
				{
					entry.IsChecked = true;
				}
			}
		}

		protected override void VerifyCheckedModels(HashSet<BusinessModel> aCheckedModels)
		{
		}

		protected override void AdjustToCount(int aCount)
		{
		}

		private void ParsePackageFile()
		{
			try
			{
				// Old entries are dropped first. If reading fails partway, the list keeps only the
				// entries added before the exception.
				PackageEntries.Clear();
				QmlDocument qmlDocument = QmlDocument.CreateFromFile(PackageFileName);
				var reader = new AccessBundleReader(qmlDocument.RootNode);
				QmlNodeList nodes = reader.ListExportablePackages();

				foreach (QmlElementNode node in nodes)
				{
					PackageEntries.Add(new AccessPackageEntryViewModel(this, node));
				}
				// Export is enabled here only when the output folder already exists. Otherwise
				// IsEnabled is left as it was.
				if (!string.IsNullOrEmpty(Filename) && Directory.Exists(Filename))
				{
					IsEnabled = true;
				}

			}
			catch (Exception e)
			{
				// The stored name is then cleared through Settings directly, not through the
				// PackageFileName setter, which would try to parse again.
				MessageBox.Show(e.Message);
				// remove the package file from the settings, since it didn't work
				Settings.PackageFileName = string.Empty;
			}
		}

		protected override Guid SettingsGuid
		{
			get { return new Guid("{FC81FCB2-C343-4CE1-89FD-ADF3E40B262E}"); }
		}

		public override void OnChooseFileNameClicked(object aParameter)
		{
			// The dialog opens at the current output folder, because Filename holds a directory
			// path, not a file.
			var dlg = new FolderBrowserDialog { Description = "Select output path", SelectedPath = Filename, ShowNewFolderButton = true };
			if (dlg.ShowDialog() == DialogResult.OK)
			{
				Filename = dlg.SelectedPath;
				IsEnabled = true;
			}
		}

		public void CheckedChange(bool aChecked, AccessPackageEntryViewModel aViewModel)
		{
			if (!aChecked)
			{
				Settings.CheckedPackages.Remove(aViewModel.Name);
			}
			else
			{
				// The contains check keeps names unique in CheckedPackages when the same entry is
				// checked more than once.
				if (!Settings.CheckedPackages.Contains(aViewModel.Name))
				{
					Settings.CheckedPackages.Add(aViewModel.Name);
				}
			}
		}
	}
}
