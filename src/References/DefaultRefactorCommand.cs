/*
 * Builds a refactoring command from one or more described metadata edits. At construction it asks
 * the reference manager for the root objects each edit influences. From those it lazily builds one
 * composite change, using the per-type reference process of each influenced object. Before records
 * which root objects the change will touch, Excute applies it, and After saves those objects
 * through their design-time engine and then refreshes every influenced object by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Logging;
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Studio.Metadata.Engine;
using VALRELIO.Studio.Metadata.References.Process;
using VALRELIO.Studio.Metadata.References.Process.Change;
using VALRELIO.Studio.Metadata.References.Manager;
using VALRELIO.Studio.Metadata.References.Command;
using VALRELIO.Runtime.Metadata.Model;

namespace VALRELIO.Studio.Metadata.References
{
    public class DefaultRefactorCommand : RefactorCommandBase
    {
        private IReferenceManager _refManager;

        private readonly ILog _logger = LogManager.GetLogger<DefaultRefactorCommand>();

        private IList<IRootMetadataObject> _refactRootObjects = new List<IRootMetadataObject>();
        private IDictionary<MetadataDescription, RootMetadataWrapper[]> _influenceMetadatas = new Dictionary<MetadataDescription, RootMetadataWrapper[]>();

        private IMetadataChange _change = null;

        public DefaultRefactorCommand(IReferenceManager refManager, params MetadataDescription[] metadatas)
        {
            this._refManager = refManager;

            // A failure while checking references is only logged, so the command is still built
            // and searches influences with whatever index state the manager holds.
            try
            {
                this._refManager.CheckAllReferences();
            }
            catch (Exception e)
            {
                this._logger.Error("检查索引时，发生异常.", e);
            }

            // Each description becomes a dictionary key compared by reference, so passing the same
            // instance twice makes Add throw. The influence lists found here stay fixed for the
            // command's lifetime.
            if (metadatas != null)
            {
                foreach (var item in metadatas)
                {
                    RootMetadataWrapper[] influences = this._refManager.SearchInflucences(item.MetadataFullName);
                    this._influenceMetadatas.Add(item, influences);
                }
            }
        }

        /// <summary>
        /// Returns true at the first influenced object whose reference process reports that the
        /// described edit affects it. Objects with no loaded metadata are skipped, and with no
        /// descriptions or no influences the result is false.
        /// </summary>
        public bool IsInflucenceChange()
        {
            foreach (var item in this._influenceMetadatas)
            {
                RootMetadataWrapper[] metadatas = item.Value.ToArray();
                var pattern = item.Key;

                foreach (var wrapper in metadatas)
                {
                    if (wrapper.Metadata == null)
                    {
                        continue;
                    }

                    IReferenceProcess rp = ReferenceFactory.GetReferenceProcess(wrapper.MetadataType);
                    // The changed metadata is represented by a fresh wrapper on the manager's
                    // engine, built from the description's full name and root type.
                    if (rp.HasInfluence(wrapper.Metadata, new RootMetadataWrapper(this._refManager.Engine, pattern.MetadataFullName, pattern.RootType), pattern.ObjectPath,pattern.OldValue , pattern.NewValue))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        protected override void Before()
        {
            // Cleared first so that a Redo, which reruns Excute, does not carry over objects from
            // the previous run.
            _refactRootObjects.Clear();

            // PreviewChange reports each (metadata, path, old, new) edit; only distinct root
            // objects are kept, so an object edited at several paths is saved once in After.
            MetadataChange.PreviewChange((metadata, objectPath, oldValue, newValue) =>
            {
                if (!_refactRootObjects.Contains(metadata))
                {
                    _refactRootObjects.Add(metadata);
                }
            });
        }

        protected override void After()
        {
            foreach (var itm in this._refactRootObjects)
            {

                // Objects that expose no engine, or whose engine is not a design-time engine, are
                // left unsaved.
                IMetadataEngineAware ma = itm as IMetadataEngineAware;
                if (ma == null)
                {
                    continue;
                }

                IMetadataDesigntimeEngine de  = ma.Engine as IMetadataDesigntimeEngine;
                if (de == null)
                {
                    // Only support IMetadataDesigntimeEngine
                    continue;
                }

                // 保存到引擎中去
                de.SaveObject(itm);

            }

            foreach (var item in this._influenceMetadatas)
            {
                RootMetadataWrapper[] metadatas = item.Value.ToArray();

                // 刷新表达式
                foreach (var wrapper in metadatas)
                {
                    // Every influenced object is refreshed, not only the ones saved above, each
                    // one through its own wrapper's engine and under its own name.
                    wrapper.Engine.RefreshObject(wrapper.MetadataName);
                }
            }
        }

        protected override IMetadataChange MetadataChange
        {
            get
            {
                // Built once on first access, which may come from CanExcute or ChangePreview
                // rather than Excute; later calls, including Undo and Redo, reuse the same change.
                if (this._change == null)
                {
                    this._change = CreateChange();
                }

                return this._change;
            }
        }


        private IMetadataChange CreateChange()
        {
            IList<IMetadataChange> changes = new List<IMetadataChange>();

            foreach (var item in this._influenceMetadatas)
            {
                RootMetadataWrapper[] metadatas = item.Value.ToArray();
                var pattern = item.Key;

                foreach (var wrapper in metadatas)
                {
                    if (wrapper.Metadata == null)
                    {
                        continue;
                    }

                    IReferenceProcess rp = ReferenceFactory.GetReferenceProcess(wrapper.MetadataType);
                    var change = rp.CreateChange(wrapper.Metadata, new RootMetadataWrapper(this._refManager.Engine, pattern.MetadataFullName,pattern.RootType), pattern.ObjectPath, pattern.OldValue, pattern.NewValue);

                    changes.Add(change);
                }
            }

            // Holds one child change per influenced object with loaded metadata; when there are
            // none, the composite wraps an empty array.
            return new CompsiteChange(changes.ToArray());
        }
    }
}
