/*
 * Stand-in for the runtime metadata framework's engine, containers and storages
 * (VALRELIO.Runtime.Metadata.Engine, .Containers, .Storages, .ModelTree), which can't be had here.
 * A storage lists and reads items; an editable container caches what it loads or is given, hands
 * edits to its storage and raises the add, load, save, refresh and remove events; a composite
 * container joins a base container with the platform's and referenced ones; the engine answers
 * through its container. The platform's own metadata can't be had, so its container is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VALRELIO.Runtime.Metadata.Engine.Containers;
using VALRELIO.Runtime.Metadata.Engine.Serialization;
using VALRELIO.Runtime.Metadata.Engine.Storages;
using VALRELIO.Runtime.Metadata.Model;

namespace VALRELIO.Runtime.Metadata.ModelTree
{
    public interface IModelTreeManager
    {
    }
}

namespace VALRELIO.Runtime.Metadata.Engine
{
    public delegate void MetadataVisitor(IRootMetadataObject metadata, ref bool cancel);

    public delegate void MetadataAddedHandler(IRootMetadataObject metadata);

    public delegate void MetadataRemovedHandler(string fullName);

    public delegate void MetadataSavedHandler(MetadataStorageInfo storageInfo);

    public interface IMetadataEngine
    {
        bool HasObject(string fullName);
        IRootMetadataObject TryGetObject(string fullName);
        T TryGetObject<T>(string fullName) where T : class;
        void VisitObjects(MetadataVisitor visitor);
        void VisitObjects(MetadataVisitor visitor, RootObjectType objectType);
    }

    public abstract class AbstractMetadataEngine : IMetadataEngine, ModelTree.IModelTreeManager
    {
        protected abstract IMetadataContainer Container { get; }

        public virtual bool DesignMode { get { return false; } }

        public bool NotifyEnabled { get; set; }

        public bool HasObject(string fullName)
        {
            return Container.HasObject(fullName);
        }

        /// <summary>The item, or null when the engine doesn't hold it.</summary>
        public IRootMetadataObject TryGetObject(string fullName)
        {
            return HasObject(fullName) ? Container.GetObject(fullName) : null;
        }

        public T TryGetObject<T>(string fullName) where T : class
        {
            return TryGetObject(fullName) as T;
        }

        public void VisitObjects(MetadataVisitor visitor)
        {
            Visit(visitor, Container.GetFullNames());
        }

        public void VisitObjects(MetadataVisitor visitor, RootObjectType objectType)
        {
            Visit(visitor, Container.GetFullNames(objectType));
        }

        private void Visit(MetadataVisitor visitor, string[] fullNames)
        {
            bool cancel = false;
            foreach (var fullName in fullNames)
            {
                var metadata = TryGetObject(fullName);
                if (metadata == null) continue;
                visitor(metadata, ref cancel);
                if (cancel) return;
            }
        }
    }
}

namespace VALRELIO.Runtime.Metadata.Engine.Storages
{
    public class MetadataStorageInfo
    {
        public static readonly MetadataStorageInfo Empty = new MetadataStorageInfo();

        public RootObjectType MetadataType { get; set; }
        public string StorageURL { get; set; }
        public string MetadataFullName { get; set; }
    }

    public interface IMetadataStorage
    {
        IMetadataEngine Engine { get; set; }
        string[] GetFullNames();
        string[] GetFullNames(RootObjectType objectType);
        bool HasObject(string fullName);
        MetadataPair GetObjectPair(string fullName);
        MetadataStorageInfo GetStorageInfo(string metadataFullName);
        MetadataStorageInfo[] StorageInfo { get; }
    }

    public interface IEditableMetadataStorage : IMetadataStorage
    {
        void AddObject(IRootMetadataObject rootObject);
        void RemoveObject(string fullName);
        MetadataStorageInfo SaveObject(IRootMetadataObject rootObject);
    }

    public abstract class AbstractMetadataStorage : IMetadataStorage
    {
        /// <summary>The engine that items read from this storage are given.</summary>
        public IMetadataEngine Engine { get; set; }

        public abstract void Reload();
        public abstract string[] GetFullNames();
        public abstract string[] GetFullNames(RootObjectType objectType);
        public abstract bool HasObject(string fullName);
        protected abstract MetadataPair InnerGetObjectPair(string fullName);

        public MetadataPair GetObjectPair(string fullName)
        {
            return InnerGetObjectPair(fullName);
        }

        /// <summary>Full name, type and the file the item is read from.</summary>
        public virtual MetadataStorageInfo GetStorageInfo(string metadataFullName)
        {
            var pair = HasObject(metadataFullName) ? InnerGetObjectPair(metadataFullName) : null;
            if (pair == null) return null;
            return new MetadataStorageInfo
            {
                MetadataFullName = pair.FullName,
                MetadataType = pair.MetadataObject.ObjectType,
                StorageURL = pair.StorageURL
            };
        }

        public virtual MetadataStorageInfo[] StorageInfo
        {
            get { return GetFullNames().Select(GetStorageInfo).Where(info => info != null).ToArray(); }
        }
    }
}

namespace VALRELIO.Runtime.Metadata.Engine.Containers
{
    public interface IMetadataContainer
    {
        bool HasObject(string fullName);
        IRootMetadataObject GetObject(string fullName);
        void RefreshObject(string fullName);
        void Refresh();
        string[] GetFullNames();
        string[] GetFullNames(RootObjectType objectType);
    }

    public interface IEditableMetadataContainer : IMetadataContainer
    {
        IMetadataEngine Engine { get; set; }
        bool HasObjectInCache(string fullName);
        void AddObject(IRootMetadataObject rootObject);
        void RemoveObject(string fullName);
        MetadataStorageInfo SaveObject(IRootMetadataObject rootObject);
    }

    /// <summary>Caches the items of one storage and raises the events of their edits.</summary>
    public class EditableMetadataContainer : IEditableMetadataContainer
    {
        private readonly IDictionary<string, MetadataPair> _pairs = new Dictionary<string, MetadataPair>(StringComparer.OrdinalIgnoreCase);
        private readonly IDictionary<RootObjectType, IList<IRootMetadataObject>> _objectsByType = new Dictionary<RootObjectType, IList<IRootMetadataObject>>();
        private readonly IEditableMetadataStorage _storage;

        public EditableMetadataContainer(IEditableMetadataStorage storage)
        {
            _storage = storage;
        }

        public event MetadataAddedHandler MetadataAdded;
        public event MetadataAddedHandler MetadataLoaded;
        public event MetadataRemovedHandler MetadataRefreshed;
        public event MetadataRemovedHandler MetadataRemoved;
        public event MetadataSavedHandler MetadataSaved;
        public event EventHandler AllMetadataRefreshed;

        protected IDictionary<string, MetadataPair> RootObjectPairs { get { return _pairs; } }

        protected IDictionary<RootObjectType, IList<IRootMetadataObject>> ObjectsByType { get { return _objectsByType; } }

        protected IEditableMetadataStorage EditableStorage { get { return _storage; } }

        public IMetadataEngine Engine
        {
            get { return _storage.Engine; }
            set { _storage.Engine = value; }
        }

        public bool HasObject(string fullName)
        {
            return _pairs.ContainsKey(fullName) || _storage.HasObject(fullName);
        }

        public bool HasObjectInCache(string fullName)
        {
            return _pairs.ContainsKey(fullName);
        }

        public virtual IRootMetadataObject GetObject(string fullName)
        {
            MetadataPair pair;
            if (!_pairs.TryGetValue(fullName, out pair)) pair = TryLoadObjectPair(fullName);
            return pair == null ? null : pair.MetadataObject;
        }

        /// <summary>Reads an item from the storage, caches it and raises MetadataLoaded.</summary>
        protected MetadataPair TryLoadObjectPair(string fullName)
        {
            var pair = _storage.HasObject(fullName) ? _storage.GetObjectPair(fullName) : null;
            if (pair == null) return null;
            var aware = pair.MetadataObject as IMetadataEngineAware;
            if (aware != null && aware.Engine == null) aware.Engine = Engine;
            Cache(pair);
            if (MetadataLoaded != null) MetadataLoaded(pair.MetadataObject);
            return pair;
        }

        public virtual void AddObject(IRootMetadataObject rootObject)
        {
            RemoveFromDict(rootObject.FullName);
            Cache(new MetadataPair(rootObject));
            _storage.AddObject(rootObject);
            OnMetadataAdded(rootObject);
        }

        protected void OnMetadataAdded(IRootMetadataObject rootObject)
        {
            if (MetadataAdded != null) MetadataAdded(rootObject);
        }

        public void RemoveObject(string fullName)
        {
            RemoveFromDict(fullName);
            _storage.RemoveObject(fullName);
            if (MetadataRemoved != null) MetadataRemoved(fullName);
        }

        /// <summary>Saves through the storage; the event carries where the item is kept.</summary>
        public MetadataStorageInfo SaveObject(IRootMetadataObject rootObject)
        {
            var info = _storage.SaveObject(rootObject);
            var saved = info == null || info.MetadataFullName == null ? _storage.GetStorageInfo(rootObject.FullName) : info;
            if (MetadataSaved != null) MetadataSaved(saved ?? info);
            return info;
        }

        /// <summary>Drops the cached item, so that it is read again from the storage.</summary>
        public void RefreshObject(string fullName)
        {
            if (_storage.HasObject(fullName)) RemoveFromDict(fullName);
            if (MetadataRefreshed != null) MetadataRefreshed(fullName);
        }

        public void Refresh()
        {
            var storage = _storage as AbstractMetadataStorage;
            if (storage != null) storage.Reload();
            _pairs.Clear();
            _objectsByType.Clear();
            if (AllMetadataRefreshed != null) AllMetadataRefreshed(this, EventArgs.Empty);
        }

        public string[] GetFullNames()
        {
            return _storage.GetFullNames().Concat(_pairs.Values.Select(pair => pair.FullName)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        public string[] GetFullNames(RootObjectType objectType)
        {
            IList<IRootMetadataObject> objects;
            var cached = _objectsByType.TryGetValue(objectType, out objects) ? objects.Select(o => o.FullName) : new string[0];
            return _storage.GetFullNames(objectType).Concat(cached).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        protected virtual MetadataPair RemoveFromDict(string fullName)
        {
            MetadataPair pair;
            if (!_pairs.TryGetValue(fullName, out pair)) return null;
            _pairs.Remove(fullName);
            IList<IRootMetadataObject> objects;
            if (_objectsByType.TryGetValue(pair.MetadataObject.ObjectType, out objects)) objects.Remove(pair.MetadataObject);
            return pair;
        }

        private void Cache(MetadataPair pair)
        {
            _pairs[pair.FullName] = pair;
            IList<IRootMetadataObject> objects;
            if (!_objectsByType.TryGetValue(pair.MetadataObject.ObjectType, out objects))
            {
                objects = new List<IRootMetadataObject>();
                _objectsByType.Add(pair.MetadataObject.ObjectType, objects);
            }
            if (!objects.Contains(pair.MetadataObject)) objects.Add(pair.MetadataObject);
        }
    }

    /// <summary>The platform's own metadata, which can't be had here: an empty, read-only container.</summary>
    public class PlatformMetadataContainer : IEditableMetadataContainer
    {
        public IMetadataEngine Engine { get; set; }
        public bool HasObject(string fullName) { return false; }
        public bool HasObjectInCache(string fullName) { return false; }
        public IRootMetadataObject GetObject(string fullName) { return null; }
        public void RefreshObject(string fullName) { }
        public void Refresh() { }
        public string[] GetFullNames() { return new string[0]; }
        public string[] GetFullNames(RootObjectType objectType) { return new string[0]; }
        public void AddObject(IRootMetadataObject rootObject) { throw new NotSupportedException(); }
        public void RemoveObject(string fullName) { throw new NotSupportedException(); }
        public MetadataStorageInfo SaveObject(IRootMetadataObject rootObject) { throw new NotSupportedException(); }
    }

    public static class WrapperUtils
    {
        public static IEditableMetadataContainer EditableContainer(PlatformMetadataContainer container)
        {
            return container;
        }
    }

    /// <summary>Containers under keys, asked in the order they were added.</summary>
    public class CompositeMetadataContainer : IMetadataContainer
    {
        private readonly List<KeyValuePair<string, IMetadataContainer>> _containers = new List<KeyValuePair<string, IMetadataContainer>>();

        protected IEnumerable<KeyValuePair<string, IMetadataContainer>> InnerContainers { get { return _containers; } }

        /// <summary>The engine given to containers added without one.</summary>
        public virtual IMetadataEngine Engine { get; set; }

        public void AddContainer(string key, IMetadataContainer container)
        {
            RemoveContainer(key);
            var editable = container as IEditableMetadataContainer;
            if (editable != null && editable.Engine == null) editable.Engine = Engine;
            _containers.Add(new KeyValuePair<string, IMetadataContainer>(key, container));
        }

        public void RemoveContainer(string key)
        {
            _containers.RemoveAll(pair => pair.Key == key);
        }

        public bool HasObject(string fullName)
        {
            return _containers.Any(pair => pair.Value.HasObject(fullName));
        }

        public bool HasObjectInCache(string fullName)
        {
            return _containers.Select(pair => pair.Value as IEditableMetadataContainer).Any(c => c != null && c.HasObjectInCache(fullName));
        }

        public IRootMetadataObject GetObject(string fullName)
        {
            var found = _containers.FirstOrDefault(pair => pair.Value.HasObject(fullName));
            return found.Value == null ? null : found.Value.GetObject(fullName);
        }

        public void RefreshObject(string fullName)
        {
            _containers.ForEach(pair => pair.Value.RefreshObject(fullName));
        }

        public void Refresh()
        {
            _containers.ForEach(pair => pair.Value.Refresh());
        }

        public string[] GetFullNames()
        {
            return _containers.SelectMany(pair => pair.Value.GetFullNames()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        public string[] GetFullNames(RootObjectType objectType)
        {
            return _containers.SelectMany(pair => pair.Value.GetFullNames(objectType)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        public string[] GetFullNames(string containerKey)
        {
            var found = _containers.FirstOrDefault(pair => pair.Key == containerKey);
            return found.Value == null ? new string[0] : found.Value.GetFullNames();
        }
    }

    /// <summary>A composite whose edits go to its base container.</summary>
    public class EditableCompositeMetadataContainer : CompositeMetadataContainer
    {
        public EditableCompositeMetadataContainer(string baseKey, IEditableMetadataContainer baseContainer, bool includePlatformMetadataContainer)
        {
            BaseContainer = baseContainer;
            AddContainer(baseKey, baseContainer);
            if (includePlatformMetadataContainer)
            {
                AddContainer(typeof(PlatformMetadataContainer).FullName, new PlatformMetadataContainer());
            }
        }

        public IEditableMetadataContainer BaseContainer { get; private set; }

        public override IMetadataEngine Engine
        {
            get { return base.Engine; }
            set
            {
                base.Engine = value;
                BaseContainer.Engine = value;
            }
        }

        public void AddObject(IRootMetadataObject rootObject)
        {
            BaseContainer.AddObject(rootObject);
        }

        public void RemoveObject(string fullName)
        {
            BaseContainer.RemoveObject(fullName);
        }

        public MetadataStorageInfo SaveObject(IRootMetadataObject rootObject)
        {
            return BaseContainer.SaveObject(rootObject);
        }
    }
}

namespace VALRELIO.Runtime.Metadata.Engine.Serialization
{
    /// <summary>A root item and where it was read from.</summary>
    public class MetadataPair
    {
        public MetadataPair(IRootMetadataObject metadataObject)
        {
            MetadataObject = metadataObject;
        }

        public IRootMetadataObject MetadataObject { get; private set; }

        public string FullName { get { return MetadataObject.FullName; } }

        public string StorageURL { get; internal set; }
    }
}
