/*
 * View model for one package entry read from a QML element node, exposing its Name, FileName and
 * Type attributes and a check state. Setting IsChecked raises a property change. It then passes
 * the new state and the entry to the checked-package handler, when one was given.
 */
using Elravo.ModelFramework;
using Elravo.Utils.Qml;

namespace Elravo.Reporting.AccessExport.ViewModels
{
    class AccessPackageEntryViewModel : PropertyChangedNotifier
    {
        private readonly ICheckedPackageHandler mCheckedHandler;           
        private bool mIsChecked;
        private string mName;
        private readonly QmlElementNode mNode;
   
        public AccessPackageEntryViewModel(ICheckedPackageHandler aCheckedHandler, QmlElementNode aNode)
        {       
            this.mCheckedHandler = aCheckedHandler;
            this.mNode = aNode;
            // Name is read through the indexer, whereas Filename and Type use TryGetValue, so
            // those two may be missing from the node.
            this.mName = aNode.Attributes["Name"];

            string filename;
            aNode.Attributes.TryGetValue("Filename", out filename);
            this.FileName = filename;

            string type;
            aNode.Attributes.TryGetValue("Type", out type);
            this.Type = type;
        }

        public string Name
        {
            get { return this.mName; }
            set
            {
                this.mName = value;
                this.RaisePropertyChanged("Name");
            }
        }

        public bool IsChecked
        {
            get { return this.mIsChecked; }
            // The handler is called after the notification, even when the value has not changed.
            set
            {
                this.mIsChecked = value;
                this.RaisePropertyChanged("IsChecked");
                if (this.mCheckedHandler != null)
                {                    
                    this.mCheckedHandler.CheckedChange(value, this);
                }
            }
        }

        public QmlElementNode Node 
        { 
            get{ return this.mNode; }
        }

        public string FileName { get; private set; }

        public string Type { get; set; }
    }
}
