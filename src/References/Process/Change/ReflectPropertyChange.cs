/*
 * Sets one named member of an object through ReflectHelper and restores it on Undo; the
 * MetadataChangeDescription it carries is used only for previews. Excute records the current value
 * before writing the new one, so Undo puts back the value seen by the latest Excute. CanRedo is
 * true only after Excute has run; Redo clears the flag and calls Excute again through the base
 * class, which sets the flag again and records the old value afresh.
 */
using VALRELIO.Studio.Metadata.References.PathPattern.PathModel;

namespace VALRELIO.Studio.Metadata.References.Process.Change {
    class ReflectPropertyChange : ChangeBase {
        object _obj;
        string _propertyName;
        object _newValue;
        object _oldValue;
        MetadataChangeDescription _metadata;
        
        public ReflectPropertyChange(MetadataChangeDescription metadata, object obj, string propertyName, object newValue):this(obj, propertyName, newValue) {
            _metadata = metadata;
        }

        private ReflectPropertyChange(object obj, string propertyName, object newValue) {
            _obj = obj;
            _propertyName = propertyName;
            _newValue = newValue;
        }

        bool _hasExecuted=false;

        public override bool CanChange {
            get {
                return ReflectHelper.HasProperty(_obj,_propertyName);
            }
        }

        public override bool CanRedo {
            get {
                return _hasExecuted;
            }
        }

        public override void Redo() {
            _hasExecuted = false;
            base.Redo();
        }

        public override void Excute() {
            _hasExecuted = true;

            _oldValue = ReflectHelper.GetPropertyValue(_obj, _propertyName);
            ReflectHelper.SetPropertyValue(_obj, _propertyName, _newValue);
        }

        public override void Undo() {
            ReflectHelper.SetPropertyValue(_obj, _propertyName, _oldValue);
        }

        public override void PreviewChange(PreviewCallBack previewCallBack) {
            // Without a description, nothing is reported to the callback.
            if (_metadata != null) {
                previewCallBack(_metadata.Metadata, _metadata.ObjectPath, _metadata.OldValue, _metadata.NewValue);
            }
        }
    }
}
