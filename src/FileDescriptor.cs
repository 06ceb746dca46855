/*
 * Describes one node file with change-notifying properties for data binding. Each setter stores
 * the value and raises PropertyChanged only when the value differs. Equality and hashing both use
 * Name alone, so two descriptors with the same name count as one in hash-based collections,
 * whatever their location or version.
 */
using System;

namespace Node_Manager
{
    [Serializable]
    public class FileDescriptor : System.ComponentModel.INotifyPropertyChanged
    {
        private string _name;
        private string _version;
        private string _pdVersion;
        private string _location;
        private string _lastModified;
        private bool _removed;
        private bool _conflict;

        public string Name { get { return _name; } set { if (value != _name) { _name = value; NotifyPropertyChanged("Name"); } } }
        public string Version { get { return _version; } set { if (value != _version) { _version = value; NotifyPropertyChanged("Version"); } } }
        public string PDVersion { get { return _pdVersion; } set { if (value != _pdVersion) { _pdVersion = value; NotifyPropertyChanged("PDVersion"); } } }
        public string Location { get { return _location; } set { if (value != _location) { _location = value; NotifyPropertyChanged("Location"); } } }
        public string LastModified { get { return _lastModified; } set { if (value != _lastModified) { _lastModified = value; NotifyPropertyChanged("LastModified"); } } }
        public bool Removed { get { return _removed; } set { if (value != _removed) { _removed = value; NotifyPropertyChanged("Removed"); } } }
        public bool Conflict { get { return _conflict; } set { if (value != _conflict) { _conflict = value; NotifyPropertyChanged("Conflict"); } } }
        /// <summary>
        /// Marked non-serialized, so subscribed handlers are not serialized along with the object.
        /// </summary>
        [field: NonSerialized]
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public FileDescriptor(String name, String location, String pdVersion = "")
        {
            this.Name = name;
            this.Location = location;
            this.PDVersion = pdVersion;
        }

        /// <summary>
        /// Copies only Name, Location and PDVersion; Version, LastModified, Removed and Conflict
        /// keep their defaults.
        /// </summary>
        public FileDescriptor(FileDescriptor fileDescriptor)
        {
            this.Name = fileDescriptor.Name;
            this.Location = fileDescriptor.Location;
            this.PDVersion = fileDescriptor.PDVersion;
        }

        public override bool Equals(object obj)
        {
            if (obj != null)
            {
                FileDescriptor fd = obj as FileDescriptor;
                if (fd != null)
                {
                    // A null Name on the other object gives false, even when this object's Name is
                    // null too.
                    if (fd.Name != null)
                        return fd.Name.Equals(this.Name);
                }
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Null names hash to 0, which matches Equals comparing names only.
            return Name != null ? Name.GetHashCode() : 0;
        }

        protected void NotifyPropertyChanged(string propertyName)
        {
            // Raised after the backing field changes, so handlers read the new value.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

    }
}
