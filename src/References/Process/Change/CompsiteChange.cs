/*
 * Groups several changes into one. It executes them in array order and undoes them in reverse
 * order, so each child is undone against the state its own Excute left.
 */
using System;

namespace VALRELIO.Studio.Metadata.References.Process.Change {
    class CompsiteChange : ChangeBase {
        IMetadataChange[] _changes;
        public CompsiteChange(IMetadataChange[] changes){
            _changes = changes;
        }

        public override bool CanChange {
            get {
                return GetResult(change => change.CanChange);
            }
        }

        public override bool CanRedo {
            get {
                return GetResult(change => change.CanRedo);
            }
        }

        public override void Excute() {
            for (int i = 0; i < _changes.Length; i++) {
                _changes[i].Excute();
            }
        }

        public override void Undo() {
            for (int i = _changes.Length - 1; i >= 0; i--) {
                _changes[i].Undo();
            }
        }

        public override void PreviewChange(PreviewCallBack previewCallBack) {
            GetResult(change => {
                                         change.PreviewChange(previewCallBack);
                                         return true;
                                     });
        }

        /// <summary>
        /// Short-circuit AND over the children: it stops at the first false, returns false for a
        /// null array and returns true for an empty one. PreviewChange passes a function that
        /// always returns true, so every child is visited.
        /// </summary>
        bool GetResult(Func<IMetadataChange, bool> outFunc) {
            if (_changes == null) return false;

            for (int i = 0; i < _changes.Length; i++) {
                if (!outFunc(_changes[i])) {                    
                    return false;
                }
            }

            return true;
        }
    }
}
