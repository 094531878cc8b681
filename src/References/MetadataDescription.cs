/*
 * Holds one metadata edit as an immutable description: which root object changed (full name and
 * root type), the object path inside it, and the old and new values. DefaultRefactorCommand uses
 * it both as a dictionary key and as the pattern handed to each reference process.
 */
using VALRELIO.Runtime.Metadata.Model;

namespace VALRELIO.Studio.Metadata.References
{
    public class MetadataDescription
    {
        private string _metadataFullName;

        private string _objectPath;

        private RootObjectType _rootType;

        private object _oldValue;

        private object _newValue;

        /// <summary>
        /// No argument is checked, so null names, paths or values are stored as given, and the
        /// values stay untyped objects.
        /// </summary>
        public MetadataDescription(string metadataFullName, RootObjectType rootType , string objectPath   ,object oldValue , object newValue)
        {
            MetadataFullName = metadataFullName;
            RootType = rootType;
            ObjectPath = objectPath;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public string MetadataFullName
        {
            get { return _metadataFullName; }
            private set { _metadataFullName = value; }
        }

        public string ObjectPath
        {
            get { return _objectPath; }
            private set { _objectPath = value; }
        }

        public RootObjectType RootType
        {
            get { return _rootType; }
            private set { _rootType = value; }
        }

        public object OldValue
        {
            get { return _oldValue; }
            private set { _oldValue = value; }
        }

        public object NewValue
        {
            get { return _newValue; }
            private set { _newValue = value; }
        }
    }
}
