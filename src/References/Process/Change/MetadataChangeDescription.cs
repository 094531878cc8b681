/*
 * Holds the root metadata object, an object path, and the old and new values of one change.
 * ReflectPropertyChange passes these values unchanged to the preview callback. Each property only
 * reads or writes its backing field.
 */
using VALRELIO.Runtime.Metadata.Model;

namespace VALRELIO.Studio.Metadata.References.Process.Change {
    class MetadataChangeDescription {
        private IRootMetadataObject _metadata;
        
        private string _objectPath;

        private object _oldValue;
        
        private object _newValue;

        public MetadataChangeDescription(IRootMetadataObject metadata, string objectPath, object oldValue, object newValue) {
            Metadata = metadata;
            ObjectPath = objectPath;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public IRootMetadataObject Metadata {
            get { return _metadata; }
            set { _metadata = value; }
        }

        public string ObjectPath {
            get { return _objectPath; }
            set { _objectPath = value; }
        }
        
        public object OldValue {
            get { return _oldValue; }
            set { _oldValue = value; }
        }

        public object NewValue {
            get { return _newValue; }
            set { _newValue = value; }
        }
    }
}
