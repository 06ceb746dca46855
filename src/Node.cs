/*
 * Holds a named node with its URL, modification date and files, raising PropertyChanged when Name,
 * URL or LastModified changes.
 */
using System;
using System.Collections.ObjectModel;

namespace Node_Manager
{
    [Serializable]
    public class Node : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Changes to this collection are announced by its own events, not by PropertyChanged.
        /// </summary>
        public ObservableCollection<FileDescriptor> Files = new ObservableCollection<FileDescriptor>();

        /// <summary>
        /// Writing these public fields directly skips the change notification that the properties
        /// raise.
        /// </summary>
        public string _name;
        public DateTime _date;
        public string _url;

        public string Name { get { return _name; } set { if (value != _name) { _name = value; NotifyPropertyChanged("Name"); } } }

        public string URL { get { return _url; } set { if (value != _url) { _url = value; NotifyPropertyChanged("URL"); } } }

        public DateTime LastModified { get { return _date; } set { if (value != _date) { _date = value; NotifyPropertyChanged("LastModified"); } } }
        /// <summary>
        /// Not serialized, so handlers stay out of saved data.
        /// </summary>
        [field: NonSerialized]
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public Node(string Name)
        {
            this.Name = Name;
        }

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
