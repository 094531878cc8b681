/*
 * Implements the studio's design-time metadata engine. One composite container holds the project's
 * own metadata plus one sub-container per referenced engine or referenced assembly, and every
 * query, add, save and refresh goes through it. The public constructor builds a ReferenceManager
 * over a RefNodeStorage and forwards the file container's add, load, save, refresh and remove
 * events to this engine's own events. The internal constructors build only a container. Referenced
 * engines are linked both ways through their reference managers, keyed by each engine's GUID id.
 * Referenced assemblies are tracked in a lower-case path map that is used to find where an item
 * comes from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Logging;
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Runtime.Metadata.Engine.Containers;
using VALRELIO.Runtime.Metadata.Engine.Storages;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.ModelTree;
using VALRELIO.Studio.Metadata.References;
using VALRELIO.Studio.Metadata.References.Storage;

namespace VALRELIO.Studio.Metadata.Engine
{
    /// <summary>
    ///     Designtime的元数据引擎,用于设计器
    /// </summary>
    internal class MetadataDesigntimeEngine : AbstractMetadataEngine, IMetadataDesigntimeEngine, IMetadataAliasRepository
    {   
        private static readonly ILog _logger = LogManager.GetLogger<MetadataDesigntimeEngine>();
        /// <summary>
        /// Referenced engines by the key they were added under, kept so RemoveRefEngine can unlink
        /// their reference managers; adding the same key again replaces the entry.
        /// </summary>
        private Dictionary<string, MetadataDesigntimeEngine> _refEngines = new Dictionary<string, MetadataDesigntimeEngine>();

        /// <summary>
        /// Stays null when the engine is built by the internal constructors, and then AddRefEngine
        /// and RemoveRefEngine skip all reference-manager linking.
        /// </summary>
        private ReferenceManager _refManager;
        private NullReferenceManager _nullRefManager;
        private EditableAliasCompositeMetadataContainer _container;

        /// <summary>
        /// Assembly storages keyed by the lower-cased file path, so "C:\Lib\A.dll" is stored under
        /// "c:\lib\a.dll" and lookups ignore case.
        /// </summary>
        private Dictionary<string, IEditableMetadataStorage> _assemblyStorages = new Dictionary<string, IEditableMetadataStorage>();

        /// <summary>
        /// A new GUID for each instance; other engines' reference managers record this engine's
        /// manager under this id.
        /// </summary>
        private string _engineId = Guid.NewGuid().ToString();


        /// <summary>
        /// Builds an engine over the platform metadata only, with no reference index (RefManager is a
        /// NullReferenceManager) and with change notifications off.
        /// </summary>
        internal MetadataDesigntimeEngine()
        {
            _container = new EditableAliasCompositeMetadataContainer(typeof(PlatformMetadataContainer).FullName,
                                                                      WrapperUtils.EditableContainer(
                                                                          new PlatformMetadataContainer()), false);
            _container.Engine = this;

            NotifyEnabled = false;

        }

        public MetadataDesigntimeEngine(string rootPath, IEditableMetadataStorage metadataStorage)
        {
            var refNodeStorage = new RefNodeStorage(this, rootPath, metadataStorage);
            _refManager = new ReferenceManager(this, refNodeStorage);

            MetadataDesigntimeContainer fileContainer = new MetadataDesigntimeContainer(metadataStorage);
            // Subscribed before OnMetadataSaved, so on each save the reference node storage is
            // updated before this engine's MetadataSaved listeners run, because multicast
            // delegates are invoked in subscription order.
            fileContainer.MetadataSaved += refNodeStorage.OnMetadataSaved;
            fileContainer.MetadataAdded += OnMetadataAdded;
            fileContainer.MetadataLoaded += OnMetadataLoaded;
            fileContainer.MetadataRefreshed += OnMetadataRefreshed;
            fileContainer.MetadataRemoved += OnMetadataRemoved;
            fileContainer.MetadataSaved += OnMetadataSaved;
            fileContainer.AllMetadataRefreshed += OnAllMetadataRefreshed;

            _container = new EditableAliasCompositeMetadataContainer(rootPath, fileContainer, true);
            // Gives the composite container a link back to this engine.
            _container.Engine = this;
            NotifyEnabled = true;
        }


        /// <summary>
        /// Builds a file-backed engine with no reference index (RefManager is a NullReferenceManager),
        /// whose container events are not forwarded to this engine's events.
        /// </summary>
        internal MetadataDesigntimeEngine(string rootPath, string rootNamespace = "")
        {
            IEditableMetadataStorage metadataStorage = new MetadataFileStorage(rootPath, rootNamespace);

            _container = new EditableAliasCompositeMetadataContainer(rootPath, new MetadataDesigntimeContainer(metadataStorage),
                                                                      true);
            _container.Engine = this;

            NotifyEnabled = true;
        }

        protected override IMetadataContainer Container
        {
            get { return _container; }
        }

        #region Events

        public event MetadataAddedHandler MetadataAdded;

        public event MetadataRemovedHandler MetadataRemoved;

        public event MetadataSavedHandler MetadataSaved;

        public event MetadataAddedHandler MetadataLoaded;

        public event MetadataRemovedHandler MetadataRefreshed;

        public event EventHandler AllMetadataRefreshed;

        private void OnMetadataAdded(IRootMetadataObject rootObject)
        {
            if (MetadataAdded != null)
            {
                MetadataAdded(rootObject);
            }
        }

        private void OnMetadataRemoved(string fullName)
        {
            if (MetadataRemoved != null)
            {
                MetadataRemoved(fullName);
            }
        }

        private void OnMetadataSaved(MetadataStorageInfo storageInfo)
        {
            if (MetadataSaved != null)
            {
                MetadataSaved(storageInfo);
            }
        }

        private void OnMetadataLoaded(IRootMetadataObject metadata)
        {
            if (MetadataLoaded != null)
            {
                MetadataLoaded(metadata);
            }
        }

        private void OnMetadataRefreshed(string fullName)
        {
            if (MetadataRefreshed != null)
            {
                MetadataRefreshed(fullName);
            }
        }

        private void OnAllMetadataRefreshed(object sender, EventArgs args)
        {
            if (AllMetadataRefreshed != null)
            {
                AllMetadataRefreshed(sender, args);
            }
        }

        #endregion

        public bool HasObjectInCache(string fullName)
        {
            return _container.HasObjectInCache(fullName);
        }

        public void AddObject(IRootMetadataObject rootObject)
        {
            if (rootObject == null)
            {
                throw new VALRELIOMetadataException("000001$METADATA_IS_NULL");
            }

            // Engine-aware objects are bound to this engine before the container receives them.
            if (rootObject is IMetadataEngineAware)
            {
                ((IMetadataEngineAware)rootObject).Engine = this;
            }

            _container.AddObject(rootObject);
        }

        public void RemoveObject(string fullName)
        {
            _container.RemoveObject(fullName);
        }

        public MetadataStorageInfo SaveObject(IRootMetadataObject rootObject)
        {
            return _container.SaveObject(rootObject);
        }

        public void RefreshObject(string fullName)
        {
            Container.RefreshObject(fullName);
        }

        public virtual void Refresh()
        {
            Container.Refresh();
        }

        public string[] GetFullNames()
        {
            return Container.GetFullNames().ToArray();
        }

        public string[] GetFullNames(RootObjectType objectType)
        {
            return Container.GetFullNames(objectType).ToArray();
        }

        public string[] GetFullNames(string containerKey)
        {
            return _container.GetFullNames(containerKey);
        }

        /// <summary>
        ///     添加引用引擎
        /// </summary>
        public void AddRefEngine(string key, IMetadataDesigntimeEngine engine)
        {
            // Only MetadataDesigntimeEngine instances can be linked, because their container and
            // id are needed; any other implementation is silently ignored.
            var refEng = engine as MetadataDesigntimeEngine;
            if (refEng == null)
                return;
            // Registers the referenced engine's base container under key, so its metadata becomes
            // visible through this engine's queries.
            _container.AddContainer(key, refEng._container.BaseContainer);
            _refEngines[key] = refEng;

            // Makes a two-way link: this manager records the referenced engine's manager, and the
            // referenced manager records this one as influenced by it, each keyed by the other
            // engine's id.
            if (_refManager != null)
            {
                _refManager.AddRefereceManager(refEng._engineId, refEng.RefManager);
                refEng.RefManager.AddInflucence(_engineId, _refManager);
            }
        }

        public void RemoveRefEngine(string key)
        {
            // The container is removed even when the key is not in _refEngines; manager links are
            // undone only for keys that were added through AddRefEngine.
            _container.RemoveContainer(key);

            if (_refEngines.ContainsKey(key))
            {
                if (_refManager != null)
                {
                    _refManager.RemoveRefereceManager(_refEngines[key]._engineId);
                    _refEngines[key].RefManager.RemoveInflucence(_engineId);
                }
                _refEngines.Remove(key);
            }
        }

        public void AddRefAssembly(string assemblyFile)
        {
            var storage = new AssemblyFileMetadataStorage(assemblyFile);
            // The container is keyed by the path exactly as given, while the storage map uses its
            // lower-case form; RemoveAssembly follows the same split.
            _container.AddContainer(assemblyFile, new EditableAliasMetadataContainer(storage));
            _assemblyStorages[assemblyFile.ToLower()] = storage;
        }

        public void RemoveAssembly(string assemblyFile)
        {
            _container.RemoveContainer(assemblyFile);
            var mapKey = assemblyFile.ToLower();
            if (_assemblyStorages.ContainsKey(mapKey))
            {
                _assemblyStorages.Remove(mapKey);
            }
        }

        #region IMetadataEngine接口实现

        public override bool DesignMode
        {
            get { return true; }
        }

        public IReferenceManager RefManager
        {
            get
            {
                return (IReferenceManager)_refManager ?? (_nullRefManager ?? (_nullRefManager = new NullReferenceManager(this)));
            }
        }

        #endregion IMetadataEngine接口实现

        public bool IsFromRefEngineOrRefAssembly(string metadataFullName)
        {
            if (string.IsNullOrEmpty(metadataFullName))
            {
                throw new ArgumentNullException("The metadataFullName must not be empty!");
            }
            // Returns true whenever the engine's own base container lacks the name, which also
            // covers a name that no container holds at all.
            return !_container.BaseContainer.HasObject(metadataFullName);
        }

        /// <summary>
        /// 获取当前应用程序中的某个元数据所在的引用组件的路径
        /// </summary>
        /// <returns>如果元数据不存在于引用的组件中返回为空</returns>
        public string GetRefEngineFullPath(string metadataFullName)
        {
            // Only the assembly map is searched, so a name that comes from a referenced engine
            // yields null; a match returns the lower-cased path key, for example "c:\lib\a.dll".
            if (IsFromRefEngineOrRefAssembly(metadataFullName))
            {
                foreach (var keyValuePair in _assemblyStorages)
                {
                    if (keyValuePair.Value.HasObject(metadataFullName))
                    {
                        return keyValuePair.Key;
                    }
                }
            }
            return null;
        }

        public IMultilingualField GetMetadataAlias(string metadataFullName)
        {
            if (string.IsNullOrEmpty(metadataFullName))
            {
                throw new ArgumentNullException("获取别名时，指定的元数据全名不能为空.");
            }
            return _container.GetMetadataAlias(metadataFullName);
        }

        public IMultilingualField GetMetadataDescription(string metadataFullName)
        {
            if (string.IsNullOrEmpty(metadataFullName))
            {
                throw new ArgumentNullException("获取描述时，指定的元数据全名不能为空.");
            }
            return _container.GetMetadataDescription(metadataFullName);
        }

        public RootObjectType? GetMetadataType(string metadataFullName)
        {
            if (string.IsNullOrEmpty(metadataFullName))
            {
                throw new ArgumentNullException("获取元数据类型时，指定的元数据全名不能为空.");
            }
            return _container.GetMetadataType(metadataFullName);
        }
    }
}
