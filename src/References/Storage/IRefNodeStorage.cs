/*
 * Stores the reference containers for metadata objects. It offers lookup by full name, reload,
 * checks of one or all containers that can be forced, and a hook for a saved metadata file; the
 * internal delegate carries a loaded file's storage info.
 */
using VALRELIO.Runtime.Metadata.Engine.Storages;
using VALRELIO.Studio.Metadata.Engine;
using VALRELIO.Studio.Metadata.References.Model;

namespace VALRELIO.Studio.Metadata.References.Storage
{
    internal delegate void MetadataFileLoadedListener(MetadataStorageInfo file);
    public interface IRefNodeStorage
    {
        IMetadataReferenceContainer[] RefNodes { get; }        
        bool HasRefNode(string metadataFullName);
        IMetadataReferenceContainer GetRefNode(string metadataFullName);
        void ReLoad();
        /// <summary>
        /// 强制检查所有引用节点   方法名中Force指的是Require(请求)是否真实发生
        /// 实际工作:删除/更新 被引用对象中无此引用对象存在;删除/更新 引用对象中无被引用对象存在
        /// </summary>
        void CheckRefNode(string metadataFullName, bool force=false);
        void CheckAllReferences(bool force=false);
        void OnMetadataSaved(MetadataStorageInfo storageInfo);    
    }
}
