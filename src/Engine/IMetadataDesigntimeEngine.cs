/*
 * Combines the metadata engine, model tree manager and alias lookups into one design-time engine
 * contract. It adds a reference manager, keyed links to other design-time engines, referenced
 * assembly files, and add, remove, save and refresh calls for cached objects. It also adds
 * full-name queries and events for those changes. LinkPropertyUtils scans relations through
 * GetFullNames by object type and registers the relations it creates through AddObject.
 */
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Runtime.Metadata.Engine.Containers;
using VALRELIO.Runtime.Metadata.Engine.Storages;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.ModelTree;
using VALRELIO.Studio.Metadata.References;
using System;

namespace VALRELIO.Studio.Metadata.Engine
{
    public interface IMetadataDesigntimeEngine:IMetadataEngine,IModelTreeManager,IMetadataAliasRepository
    {
        IReferenceManager RefManager { get; }

        #region 操作

        void AddRefEngine(string key, IMetadataDesigntimeEngine engine);
        void RemoveRefEngine(string key);       



        void AddRefAssembly(string assemblyFile);
        void RemoveAssembly(string assemblyFile);


        bool HasObjectInCache(string fullName);
        void AddObject(IRootMetadataObject rootObject);
        void RemoveObject(string fullName);
        /// <summary>
        /// Saving returns a MetadataStorageInfo, the same type that IRefNodeStorage.OnMetadataSaved
        /// receives.
        /// </summary>
        MetadataStorageInfo SaveObject(IRootMetadataObject rootObject);
        void RefreshObject(String fullName);
        void Refresh();
        #endregion
        #region 
        string[] GetFullNames();
        bool IsFromRefEngineOrRefAssembly(string metadataFullName);
        string[] GetFullNames(RootObjectType objectType);
        string[] GetFullNames(string containerKey);
        string GetRefEngineFullPath(string metadataFullName);
        #endregion
        #region 事件
        event MetadataAddedHandler MetadataAdded;
        event MetadataRemovedHandler MetadataRemoved;
        event MetadataSavedHandler MetadataSaved;
        event MetadataAddedHandler MetadataLoaded;
        event MetadataRemovedHandler MetadataRefreshed;
        event EventHandler AllMetadataRefreshed;
        #endregion
    }
}
