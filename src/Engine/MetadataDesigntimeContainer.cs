/*
 * Designer-time container that keys root objects by lower-cased full name and follows their
 * renames. Every object it loads or adds is subscribed to MetadataPropertyChanged, so a change to
 * Name or Namespace moves its entry to the new key in both the dictionary and the storage;
 * RemoveFromDict drops that subscription. AddObject replaces any entry with the same name, files
 * the object under its type, writes it to storage and raises the added event. Alias, description
 * and type queries go through MetadataFileAliasHelper.
 */
using System;
using System.Collections.Generic;
using VALRELIO.Runtime.Metadata.Engine.Containers;
using VALRELIO.Runtime.Metadata.Engine.Serialization;
using VALRELIO.Runtime.Metadata.Engine.Storages;
using VALRELIO.Runtime.Metadata.Listener;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Studio.Metadata.Utils;

namespace VALRELIO.Studio.Metadata.Engine
{
    /// <summary>
    /// 设计器时的Container
    /// </summary>
    internal class MetadataDesigntimeContainer : EditableMetadataContainer, IMetadataAliasRepository
    {
        public MetadataDesigntimeContainer(IEditableMetadataStorage storage) : base(storage)
        {
        }

        public override IRootMetadataObject GetObject(string fullName)
        {
            // Lookups ignore case because keys are stored lower-cased; a cached pair whose own
            // full name no longer matches its key is treated as corrupt data and throws.
            fullName = fullName.ToLower();
            MetadataPair pair = null;
            if (RootObjectPairs.ContainsKey(fullName))
            {
                pair = RootObjectPairs[fullName];
                if (pair.FullName.ToLower() == fullName)
                {
                    return pair.MetadataObject;
                }

                throw new Exception("Container里的数据错误");
            }

            // If the object is not cached, it is loaded from storage; null is returned when it is
            // absent, and a loaded object is subscribed to rename tracking.
            pair = TryLoadObjectPair(fullName);
            if (pair == null) return null;
            IRootMetadataObject metadataObject = pair.MetadataObject;
            if (metadataObject is IValueChangeNotifier)
            {
                (metadataObject as IValueChangeNotifier).MetadataPropertyChanged +=
                    Metadata_PropertyChanged;
            }
            return metadataObject;
        }

        public override void AddObject(IRootMetadataObject  rootObject)
        {
            if (rootObject == null)
            {
                return;
            }
            // Any existing entry for the name is dropped and unsubscribed first, so re-adding the
            // same instance ends with only one handler attached.
            RemoveFromDict(rootObject.FullName);
            RootObjectPairs.Add(rootObject.FullName.ToLower(), new MetadataPair(rootObject));
            IList<IRootMetadataObject> objList;
            ObjectsByType.TryGetValue(rootObject.ObjectType, out objList);
            if (objList == null)
            {
                objList = new List<IRootMetadataObject>();
                ObjectsByType.Add(rootObject.ObjectType, objList);
            }
            // Removing before adding keeps a re-added instance from appearing twice in its type
            // list.
            objList.Remove(rootObject);
            
            objList.Add(rootObject);

            if (rootObject is IValueChangeNotifier)
            {
                (rootObject as IValueChangeNotifier).MetadataPropertyChanged +=
                    Metadata_PropertyChanged;
            }
            EditableStorage.AddObject(rootObject);
            OnMetadataAdded(rootObject);
        }

        /// <summary>
        /// FullName already holds the new value, so the old key is rebuilt from OldValue and the
        /// unchanged part. For example, with Namespace "Sales" and Name changed from "Order" to
        /// "Invoice", oldKey is "sales.order" and newKey is "sales.invoice". The dictionary entry
        /// and the storage record are then moved to the new key.
        /// </summary>
        private void Metadata_PropertyChanged(object sender, PropertyChangedArgs args)
        {
            // Property names are compared without regard to case, and only Name and Namespace
            // changes re-key the object.
            string prop = args.PropertyName.ToLower();
            if (prop == "name" || prop == "namespace")
            {
                IRootMetadataObject obj = sender as IRootMetadataObject;
                if (obj == null)
                {
                    return;
                }
                string newKey = obj.FullName.ToLower();
                string oldKey;
                if (prop == "name")
                {
                    oldKey = (obj.Namespace + "." + args.OldValue).ToLower();
                }
                else
                {
                    oldKey = (args.OldValue + "." + obj.Name).ToLower();
                }

                RootObjectPairs.Remove(oldKey);
                RootObjectPairs[newKey] = new MetadataPair(obj);
                EditableStorage.RemoveObject(oldKey);
                EditableStorage.AddObject(obj);
            }
        }

        /// <summary>
        /// Unsubscribes the removed object so that its later renames no longer affect this
        /// container.
        /// </summary>
        protected override MetadataPair RemoveFromDict(string fullName)
        {
            MetadataPair pair = base.RemoveFromDict(fullName);
            if (pair == null) return null;
            IRootMetadataObject metadataObject = pair.MetadataObject;
            if (metadataObject is IValueChangeNotifier)
            {
                (metadataObject as IValueChangeNotifier).MetadataPropertyChanged -=
                    Metadata_PropertyChanged;
            }
            return pair;
        }

        #region IMetadataAliasRepository 成员

        public IMultilingualField GetMetadataAlias(string metadataFullName)
        {
            return MetadataFileAliasHelper.GetAliasOrDescription(this, EditableStorage, metadataFullName, true);
        }

        public IMultilingualField GetMetadataDescription(string metadataFullName)
        {
            return MetadataFileAliasHelper.GetAliasOrDescription(this, EditableStorage, metadataFullName, false);
        }

        public RootObjectType? GetMetadataType(string metadataFullName)
        {
            return MetadataFileAliasHelper.GetMetadataType(this, EditableStorage, metadataFullName);
        }

        #endregion
    }
}
