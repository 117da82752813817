/*
 * Holds the Access export settings on top of the shared report settings: the names of the checked
 * packages and the package file name. Each setter raises a property change notification.
 */
using Elravo.Reporting.Shared;
using System.Collections.Generic;
using Elravo.Utils.Qml;

namespace Elravo.Reporting.AccessExport
{
    class AccessSettingsModel : ReportSettingsModel
    {             
        private List<string> mCheckedPackages = new List<string>();
        private string mPackageFileName;

        #region GETTERS & SETTERS
       
        public List<string> CheckedPackages
        {
            get { return mCheckedPackages; }
            // Only assigning a new list raises the notification. Adding to or removing from the
            // existing list does not.
            set { mCheckedPackages = value; base.RaisePropertyChanged("CheckedPackages"); }
        }

        public string PackageFileName
        {
            get { return this.mPackageFileName; }
            set
            {
                this.mPackageFileName = value;
                base.RaisePropertyChanged("PackageFileName");
            }
        }

        #endregion

        /// <summary>
        /// Only the base settings are read from QML, so CheckedPackages and PackageFileName keep
        /// their current values.
        /// </summary>
        public override void ReadFromQml(QmlElementNode aNode)
        {            
            base.ReadFromQml(aNode);
        }
    }
}
