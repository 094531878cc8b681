/*
 * Keeps an in-memory index of reference containers, keyed case-insensitively by metadata full
 * name, and mirrors it to one ".ref" file per container in a folder that ReferenceStorageHelper
 * maps from the metadata root path. Construction loads every readable ".ref" file under that
 * folder. After that, CheckRefNode, CheckAllReferences and OnMetadataSaved compare each object's
 * file write time with the container's recorded timestamp. They rebuild stale containers through
 * the reference process for the object's type, the designtime engine and the shared serializer.
 * Containers whose object is gone from the metadata storage are removed from both the dictionary
 * and the disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VALRELIO.Runtime.Metadata.Model;
using Common.Logging;
using VALRELIO.Studio.Metadata.References.Model;
using VALRELIO.Studio.Metadata.References.Manager;
using VALRELIO.Studio.Metadata.References.Process;
using VALRELIO.Studio.Metadata.Engine;
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Runtime.Metadata.Engine.Storages;

namespace VALRELIO.Studio.Metadata.References.Storage
{
    /// <summary>
    /// 元数据目录树节点业务层, 支持磁盘文件的同步
    /// </summary>
    internal class RefNodeStorage : IRefNodeStorage, IOwnerAware, IMetadataEngineAware
    {
        /// <summary>
        /// Appended to a container Id to form its file name, so Id "A.B" is stored as "A.B.ref"
        /// directly in the index folder; ListAllFiles searches with a literal "*.ref" pattern
        /// rather than this constant.
        /// </summary>
        public const string REFCONTAINER_FILE_EXTENSION = ".ref";

        private readonly ILog _logger = LogManager.GetLogger<RefNodeStorage>();

        /// <summary>
        /// Keyed by each container's MetadataName, not by its Id. The ignore-case comparer makes
        /// names that differ only in case share one entry, matching the case-insensitive checks in
        /// SaveRefNode and RemoveInvalidRefFiles.
        /// </summary>
        private readonly Dictionary<string, IMetadataReferenceContainer> _fileHash
            = new Dictionary<string, IMetadataReferenceContainer>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Process-wide singleton, so every storage serializes with the same alias and converter
        /// setup.
        /// </summary>
        private readonly ReferenceIndexSerializer _serializer = ReferenceIndexSerializer.Instance;

        /// <summary>
        /// Absolute index folder for this metadata root; CalcRefFilePath builds every .ref path
        /// directly under it.
        /// </summary>
        private string _rootIndexPath;

        private IMetadataStorage _metadataStorage;

        /// <summary>
        /// 元数据仓库是可维护的元数据存储，构造本对象需要使用元数据上下文
        /// </summary>
        public RefNodeStorage(IMetadataDesigntimeEngine engine, string rootPath, IMetadataStorage metadataStorage)
        {
            // CheckRefContainer later uses this engine to fetch the object whose references it
            // builds.
            _engine = engine;
            _metadataStorage = metadataStorage;
            _rootIndexPath = ReferenceStorageHelper.GetRefStorageFolder(rootPath); // 设计一个算法, 将rootPath转换成一个唯一ID, 然后按ID建文件夹.建一个xml文件,记录绝对路径和文件夹之间的映射关系.记完后, 将.ref文件报错到这个文件夹下面

            // 首先从磁盘加载引用树
            this.ReLoad();
        }

        #region IMetadataTreeManager成员

        /// <summary>
        /// 重新加载注册表
        /// </summary>
        public void ReLoad()
        {
            // Clearing first means the dictionary afterwards reflects only what is on disk, so
            // containers whose files were deleted externally disappear.
            _fileHash.Clear();
            ListAllFiles(_rootIndexPath);
        }

        /// <summary>
        /// 检查单个文件的索引对象有效性.如果磁盘索引节点失效,自动创建索引节点
        /// </summary>
        /// <param name="file">元数据存储的信息结构</param>
        private void CheckRefContainer(MetadataStorageInfo file, bool force)
        {
            // Lookup key, and for a new container also its Id and therefore its file name.
            string fileName = file.MetadataFullName;
            FileInfo fi = new FileInfo(file.StorageURL);
            // File time of the metadata file's last write. It is compared for exact equality with
            // the stored timestamp, so any change in write time, forward or back, marks the
            // container stale.
            long timestamp = fi.LastWriteTime.ToFileTime();

            //检查工程是否被索引
            IMetadataReferenceContainer refNode = GetRefNode(fileName);

            IReferenceProcess refProcess = ReferenceFactory.GetReferenceProcess(file.MetadataType);
            // When the metadata type has no reference process, nothing happens even if force is
            // true, so such objects never get a container. Otherwise a rebuild occurs when forced,
            // when no container exists, or when the timestamps differ.
            if (refProcess != null && (force || refNode == null || refNode.MetadataTimeStamp != timestamp))
            {
                if (refNode == null)
                {
                    refNode = new MetadataReferenceContainer();
                    refNode.Id = fileName;
                    refNode.ObjectType = file.MetadataType;
                }
                // For a container loaded from disk, its Id came from the file name and can differ
                // from this name; SaveRefNode then moves the file to match.
                refNode.MetadataName = fileName;

                // The container is registered before its references are built. If the build below
                // throws, it stays in the dictionary without the new timestamp, and a later
                // unforced check will try again.
                AddRefNodeToDict(refNode, refNode.Id);

                try
                {
                    IRootMetadataObject metadataObject = _engine.TryGetObject(fileName);
                    IReference[] references = refProcess.BuildReferences(metadataObject);
                    // Replacing rather than merging keeps references that the object no longer has
                    // from lingering in the container.
                    refNode.References.Clear();
                    Array.ForEach(references, reference => refNode.References.Add(reference));
                    // The timestamp is set only after the references are in place, so a failed
                    // build never marks the container current.
                    refNode.MetadataTimeStamp = timestamp;
                    // SaveRefNode swallows write errors, so after a failure the dictionary can be
                    // newer than the file on disk.
                    SaveRefNode(refNode);
                }
                catch (Exception ex)
                {
                    string msg = string.Format("检查[{0}]索引有效性时发生错误:", fileName);
                    _logger.Error(msg, ex);
                }
            }
        }

        /// <summary>
        /// 检查元数据节点的有效性,自动清除过期节点,自动添加丢失节点.
        /// </summary>
        /// <param name="force">强制更新,设为true后将无视索引节点内的时间戳,强制重新构建索引节点</param>
        public void CheckRefNode(string metadataFullName, bool force = false)
        {
            // The metadata storage decides the branch: a missing object loses its container and
            // file, while an existing one goes through the timestamp check.
            if (!_metadataStorage.HasObject(metadataFullName))
            {
                //清除过期文件,如果文件不存在,移除索引
                try
                {
                    if (this.HasRefNode(metadataFullName))
                    {
                        // 需要清除
                        RemoveRefNode(metadataFullName);
                    }
                }
                catch (Exception ex)
                {
                    string msg = string.Format("清除过期索引[{0}]时发生异常:", metadataFullName);
                    _logger.Error(msg, ex);
                }
            }
            else
            {
                MetadataStorageInfo file = _metadataStorage.GetStorageInfo(metadataFullName);
                CheckRefContainer(file, force);
            }
        }

        public void CheckAllReferences(bool force = false)
        {
            try
            {
                // A forced run empties the in-memory index, deletes the whole index folder and
                // recreates it. Because force also bypasses timestamps, every container with a
                // reference process is then rebuilt from scratch.
                if (force)
                {
                    _fileHash.Clear();
                }

                if (force && Directory.Exists(_rootIndexPath)) 
                {
                    // 如果强制全部刷新的话, 先把索引全部清空
                    try
                    {
                        Directory.Delete(_rootIndexPath, true);
                    }
                    catch (Exception)
                    {
					    //忽略, 到时候建新的文件夹可能会失败,,判断即能
                    }

                    // If this fails, the outer catch swallows it; SaveRefNode recreates the
                    // directory before each write anyway.
                    Directory.CreateDirectory(_rootIndexPath);
                }
            }
            catch (Exception)
            {
            }


            //创建文件根索引对象的引用关系
            MetadataStorageInfo[] files = _metadataStorage.StorageInfo;
            foreach (var file in files)
            {
                // Each storage entry is checked on its own; an error on one entry is logged inside
                // CheckRefContainer and does not stop the loop.
                CheckRefContainer(file, force);
            }

            //清除过时节点
            RemoveInvalidRefFiles();
        }

        /// <summary>
        /// Drops every container whose MetadataName is not among the storage's full names. Example:
        /// the storage lists "X" and "Y" and the dictionary holds "x" and "Z"; "x" stays because
        /// matching ignores case, while "Z" is removed along with its file.
        /// </summary>
        private void RemoveInvalidRefFiles()
        {
            MetadataStorageInfo[] files = _metadataStorage.StorageInfo;
            HashSet<string> set = new HashSet<string>();
            if (files != null) 
            {
                // A null storage list leaves the set empty, so every container is treated as
                // obsolete.
                Array.ForEach(files, file => set.Add(file.MetadataFullName));
            }

            // The keys are copied first because RemoveRefNode modifies the dictionary inside the
            // loop.
            string[] oldIds = _fileHash.Keys.ToArray();
            foreach (string id in oldIds)
            {
                // The comparer overload of Enumerable.Contains scans the set linearly and ignores
                // case, agreeing with the dictionary rather than with the set's default ordinal
                // comparer.
                if (!set.Contains(id, StringComparer.OrdinalIgnoreCase))
                {
                    //注意,这里很可能会失败,失败的原因是文件确实存在
                    //但没有在文件夹里被加载.收到extensibility这一层是并没
                    // 有检测这个异常
                    try
                    {
                        RemoveRefNode(id);
                    }
                    catch (Exception ex)
                    {
                        string msg = string.Format("移除过时索引文件[{0}]时发生异常.", id);
                        _logger.Error(msg, ex);
                    }
                }
            }
        }

        #endregion

        #region IMetadataCatalogRegistry

        /// <summary>
        /// 递归列出该路径下的所有可见的对象
        /// </summary>
        private void ListAllFiles(string path)
        {
            // A missing folder loads nothing and leaves the dictionary empty. The filter below
            // applies to the root too, so a hidden index folder also loads nothing.
            if (!Directory.Exists(path)) { return; }

            //过滤目录,这些目录不进行处理,提高效率,目前只针对svn的路径进行过滤
            if (FilterDirectory(path))
            {
                return;
            }

            // Files are loaded before subfolders are visited. When two files carry the same
            // MetadataName, the one loaded later replaces the earlier entry.
            Array.ForEach(Directory.GetFiles(path, "*.ref"), fullPath =>
                {
                    LoadRefFileToDict(fullPath);
                });

            //寻找下级目录
            Array.ForEach(Directory.GetDirectories(path), dir => ListAllFiles(dir)); 
        }

        /// <summary>
        /// Deserializes one .ref file into the dictionary; a file that cannot be read or parsed is
        /// logged and skipped, and loading continues with the rest.
        /// </summary>
        private void LoadRefFileToDict(string fullPath)
        {
            try
            {
                IMetadataReferenceContainer refNode = _serializer.Deserialize<IMetadataReferenceContainer>(fullPath);
                // The Id comes from the file name rather than the file content, so CalcRefFilePath
                // reproduces this file's path when it sits directly in the index folder.
                string id = Path.GetFileNameWithoutExtension(fullPath);
                refNode.Id = id;

                if (refNode is IOwnerAware)
                {
                    ((IOwnerAware)refNode).Owner = this; // 这句用来保持Owner的一致性, 这样, ClearContext时才可以一起清除掉
                }

                // Keyed by the MetadataName stored inside the file, which SaveRefNode compares
                // with the Id to detect a rename.
                _fileHash[refNode.MetadataName] = refNode;
                _logger.Debug((formatter) => { formatter("加载元数据索引文件：{0}", fullPath); });
            }
            catch (Exception e)
            {
                _logger.Error((formatter) => { formatter("加载元数据索引文件发生错误：{0}", e); });
            }
        }

        /// <summary>
        /// 过滤掉.svn, _svn目录.资源管理器无法访问, 其他也没必要得到元数据对象树, 注意这个函数不验证路径的合法性.
        /// </summary>
        /// <param name="path"></param>
        /// <returns>如果该路径或目录应当被过滤掉,返回true, 否则返回false   </returns>
        private bool FilterDirectory(string path)
        {
            //.svn文件夹过滤掉
            string directoryName = Path.GetFileName(path);
            DirectoryInfo dir = new DirectoryInfo(path);
            // True for the two skipped folder names, or for any existing folder with the Hidden
            // attribute.
            if (directoryName == ".svn" || directoryName == "_svn" ||
                (dir.Exists && (dir.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden))
            {
                return true;
            }

            return false;
        }
        #endregion

        #region IRefNodeStorage

        public IMetadataReferenceContainer[] RefNodes
        {
            // Returns a snapshot array; later changes to the dictionary do not affect it.
            get { return _fileHash.Values.ToArray(); }
        }

        public IMetadataReferenceContainer GetRefNode(string metadataFullName)
        {
            IMetadataReferenceContainer refNode;
            // Yields null for a name that is not indexed.
            _fileHash.TryGetValue(metadataFullName, out refNode);
            return refNode;
        }

        /// <summary>
        /// An unknown name is ignored. Otherwise the dictionary entry is removed first, so a failed
        /// file delete is only logged and the entry stays removed.
        /// </summary>
        public void RemoveRefNode(string metadataFullName)
        {
            IMetadataReferenceContainer refNode;
            if (!_fileHash.TryGetValue(metadataFullName, out refNode))
            {
                return;
            }

            _fileHash.Remove(metadataFullName);

            // The file is located by Id, which can differ from the dictionary key until
            // SaveRefNode renames it.
            string filepath = CalcRefFilePath(refNode.Id);
            FileInfo fi = new FileInfo(filepath);
            try
            {
                if (fi.Exists)
                {
                    fi.Delete();
                    _logger.Debug((formatter) => { formatter("删除元数据索引文件：{0}", filepath); });
                }
            }
            catch (Exception e)
            {
                _logger.Error((formatter) => { formatter("删除元数据索引文件发生错误：{0}", e); });
            }
        }

        /// <summary>
        /// Stored under MetadataName, replacing any container already registered under the same
        /// name ignoring case.
        /// </summary>
        private void AddRefNodeToDict(IMetadataReferenceContainer refNode, string id)
        {
            if (refNode is IOwnerAware)
            {
                ((IOwnerAware)refNode).Owner = this; // 这句用来保持Owner的一致性, 这样, ClearContext时才可以一起清除掉
            }
            _fileHash[refNode.MetadataName] = refNode;
        }

        /// <summary>
        /// Rebuilds with force on every save, so the container is refreshed even when the write
        /// time is unchanged.
        /// </summary>
        public void OnMetadataSaved(MetadataStorageInfo storageInfo)
        {
            try
            {
                this.CheckRefContainer(storageInfo, true);
            }
            catch (Exception ex)
            {
                _logger.Error("保存索引文件发生错误.", ex);
            }
        }

        #endregion

        /// <summary>
        /// Example: index folder F and Id "A.B" give F\A.B.ref.
        /// </summary>
        private string CalcRefFilePath(string refContainerId)
        {
            string file = Path.Combine(_rootIndexPath, refContainerId + REFCONTAINER_FILE_EXTENSION);
            return file;
        }

        private string CalcId(IMetadataReferenceContainer refContainer)
        {
            return refContainer.MetadataName;
        }

        public bool HasRefNode(string metadataFullName)
        {
            return _fileHash.ContainsKey(metadataFullName);
        }

        /// <summary>
        /// Writes the container under its MetadataName. Example: a container loaded from "Old.ref"
        /// (Id "Old") with MetadataName "New" has Old.ref deleted, its Id set to "New", and is
        /// written to New.ref. Names equal ignoring case keep the existing file, so a case-only
        /// change does not rename it.
        /// </summary>
        private void SaveRefNode(IMetadataReferenceContainer refNode)
        {
            string file = CalcRefFilePath(refNode.Id);

            string metadataFullName = refNode.MetadataName;
            if (!string.Equals(metadataFullName, refNode.Id, StringComparison.OrdinalIgnoreCase))
            {
                // 如果当前的Key与Id不一样, 可能是重命名了.这时, 要删除原来的文件, 重新生成一个.
                if (File.Exists(file))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception)
                    {
						//忽略删除失败, 有可能会失败但可以忽略
                    }
                }

                file = CalcRefFilePath(metadataFullName);
                refNode.Id = metadataFullName;
            }

            try
            {
                string path = Path.GetDirectoryName(file);
                // The directory may be missing after a forced CheckAllReferences; serialization
                // errors are swallowed and leave the old file or no file.
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                _serializer.Serialize(refNode, file);
            }
            catch (Exception)
            {
            }
        }
        #region IMetadataEngineAware EngineContext

        /// <summary>
        /// 引擎上下文
        /// </summary>
        private IMetadataDesigntimeEngine _engine = null;

        /// <summary>
        /// 实现<c>T6</c>元数据Engine接口
        /// </summary>
        public IMetadataEngine Engine { get { return _engine; } set { throw new NotSupportedException(); } }

        #endregion

        #region IOwnerAware
        /// <summary>
        /// The storage is the top of the owner chain: containers point to it through their Owner,
        /// while its own Owner is null and cannot be set.
        /// </summary>
        public IOwnerAware Owner
        {
            get
            {
                return null;
            }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Empty because the storage is not a member of any parent object; setting it throws.
        /// </summary>
        public string MemberName
        {
            get
            {
                return string.Empty;
            }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// 在磁盘文件系统元数据对象树中，在返回到树的结点时需要生成当前对象在元数据树中的路径,默认返回子元数据
        /// </summary>
        public string ObjectPath { get { return @"/"; } }
        #endregion
    }
}
