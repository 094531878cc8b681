/*
 * A change that does nothing: it always reports that it can change and redo, Undo, Excute and
 * PreviewChange are empty, and Redo just calls Excute again.
 */
namespace VALRELIO.Studio.Metadata.References.Process.Change {
    class ChangeBase : IMetadataChange,IMetadataChangePreview {
        #region IMetadataChange Members

        public virtual bool CanChange {
            get { return true; }
        }

        public virtual bool CanRedo {
            get { return true; }
        }

        public virtual void Undo() { }
        public virtual void Excute() { }

        #endregion

        #region IMetadataChange Members
        public virtual void Redo() {
            Excute();
        }

        public virtual void PreviewChange(PreviewCallBack previewCallBack) { }

        #endregion
    }
}
