/*
 * Describes the Access export report to the reporting framework: it holds the settings and plugin
 * handle assigned from outside, and each CreateReportWorker call builds a new AccessExportMain
 * from the current settings.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Elravo.Export.Access;
using Elravo.ModelFramework;
using Elravo.Reporting.Shared;
using Elravo.Utils.Macros;

namespace Elravo.Reporting.AccessExport
{
	class ReportAccessExport : IReport
	{
		public static Guid Id => ReportingManager.AccessExportId;

		private AccessSettingsModel mExportSettings;
		public AccessSettingsModel ExportSettings
		{
			get
			{
				return mExportSettings;
			}
			set
			{
				mExportSettings = value;
			}
		}

		public IReportWorker CreateReportWorker(
			List<BusinessModel> aSelectedModels
			)
		{
			// The settings reference is passed on as it is, so it must be set before this call;
			// aSelectedModels is not used.
			return new AccessExportMain(ExportSettings);
		}

		private IReportingPluginHandle mReportHandle;
		public IReportingPluginHandle ReportHandle
		{
			get
			{
				return mReportHandle;
			}
			set
			{
				mReportHandle = value;
			}
		}

	}
}
