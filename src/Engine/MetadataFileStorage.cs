/*
 * Indexes the metadata files under a root folder by their dotted full name and reads them back on
 * request. The constructor calls Reload, which clears the index and walks the folder tree through
 * ListAllFiles, skipping folders that FilterDirectory rejects. Each accepted file is keyed by a
 * name built from its relative path and the optional root namespace. Every lookup reads only that
 * index, so files added to or removed from the disk are seen only after the next Reload. The add,
 * remove and save members change neither the index nor the disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALRELIO.Runtime.Metadata.Engine.Storages;
using Common.Logging;
using System.IO;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Engine.Serialization;
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Studio.Metadata.Utils;

namespace VALRELIO.Studio.Metadata.Engine
{
    /// <summary>
    /// 基于文件系统的元数据存储实现
    /// </summary>
    public class MetadataFileStorage : AbstractMetadataStorage, IEditableMetadataStorage, IMetadataAliasRepository
    {
        /// <summary>
        /// One index entry: the object type taken from the file name, the file's full path in
        /// FileName, and the dotted full name that is its key. The folder scan never sets Alias or
        /// Description; the two getters below read them from the file.
        /// </summary>
        private struct RootMetadataFile
        {
            public RootObjectType Type { get; set; }
            public string FileName { get; set; }
            public string FullName { get; set; }
            public IMultilingualField Alias { get; set; }
            public IMultilingualField Description { get; set; }
        }


        private readonly ILog _logger = LogManager.GetLogger<MetadataFileStorage>();
        /// <summary>
        /// Keyed by full name with ordinal case-insensitive comparison, so "Sales.Order" and
        /// "sales.order" find the same entry and cannot both be added.
        /// </summary>
        private readonly Dictionary<string, RootMetadataFile> _fileHash = new Dictionary<string, RootMetadataFile>(StringComparer.OrdinalIgnoreCase);
        private readonly string _rootPath;
        private readonly string _rootNamespace;

        /// <summary>
        /// The whole tree under rootPath is scanned here, so creating the storage costs a full
        /// directory walk and fails if the scan throws.
        /// </summary>
        public MetadataFileStorage(string rootPath, string rootNamespace)
        {
            _rootPath = rootPath;
            _rootNamespace = rootNamespace;

            Reload();
        }

        #region IMetadataStorage 成员

        public override void Reload()
        {
            // Clearing first makes the rescan start from nothing; without it, Add would throw on
            // the first file that is already indexed.
            _fileHash.Clear();
            ListAllFiles(_rootPath);
        }

        public override string[] GetFullNames()
        {

            return _fileHash.Values.Select(mFile => mFile.FullName).ToArray();
        }

        public override string[] GetFullNames(RootObjectType objectType)
        {
            return _fileHash.Values.Where(mFile => mFile.Type == objectType).Select(mFile => mFile.FullName).ToArray();
        }


        public override bool HasObject(string fullName)
        {
            return _fileHash.ContainsKey(fullName);
        }


        #endregion

        /// <summary>
        /// Returns null for a name not in the index. Otherwise it opens the indexed file, takes the
        /// root object type again from the file name, and hands the stream, full name, type and the
        /// base's Engine to the shared serializer.
        /// </summary>
        protected override MetadataPair InnerGetObjectPair(string fullName)
        {
            if (!_fileHash.ContainsKey(fullName))
            {
                return null;
            }

            FileInfo mFileInfo = new FileInfo(_fileHash[fullName].FileName);

            try
            {
                using (Stream stream = mFileInfo.OpenRead())
                {
                    RootObjectType rootObjectType = RootObjectTypeHelper.GetRootObjectType(_fileHash[fullName].FileName);
                    return MetadataSerializer.Instance.Deserialize(stream, fullName, rootObjectType, Engine);
                }
            }
            catch (FileNotFoundException ex)
            {
                // Only a missing file, for example one deleted since the last Reload, is wrapped
                // into the metadata exception together with its path; other I/O and
                // deserialization errors pass up unchanged.
                throw new VALRELIOMetadataException(ex, "000004$DESERIALIZE_METADATA_FAILURE", mFileInfo.FullName);
            }
        }

        /// <summary>
        /// Depth-first scan: indexes the metadata files of this folder, then recurses into each
        /// subfolder. It stops at any folder that FilterDirectory rejects, along with everything
        /// beneath it.
        /// </summary>
        private void ListAllFiles(string path)
        {
            if (FilterDirectory(path))
            {
                return;
            }

            //加载路径下的所有元数据文件
            Array.ForEach(Directory.GetFiles(path, "*.metadata.*"), fullPath =>
            {
                var fileName = Path.GetFileName(fullPath);
                // The wildcard only preselects names containing ".metadata."; the helper decides
                // which of them are real metadata files, and the rest are skipped.
                if (!RootObjectTypeHelper.IsMetadataFile(fileName))
                {
                    return;
                }

                //构造元数据的全名
                var relativePath = fullPath.Replace(_rootPath, "");

                // Example: with _rootPath "C:\M" and file "C:\M\Sales\Order.metadata.x",
                // relativePath is "\Sales\Order.metadata.x". The part before the last ".metadata."
                // is "\Sales\Order", separators become dots, and trimming gives "Sales.Order";
                // root namespace "App" then makes it "App.Sales.Order".
                var fullName = relativePath.Substring(0, relativePath.LastIndexOf(".metadata.")).Replace(Path.DirectorySeparatorChar, '.').Trim('.');
                if (!string.IsNullOrEmpty(_rootNamespace))
                {
                    fullName = _rootNamespace + "." + fullName;
                }

                var rootFile = new RootMetadataFile
                                   {
                                       Type = RootObjectTypeHelper.GetRootObjectType(fileName),
                                       FileName = fullPath,
                                       FullName = fullName
                                   };

                // Add throws when the full name is already present (case-insensitively), so two
                // files mapping to one name make the constructor or Reload fail.
                _fileHash.Add(rootFile.FullName, rootFile);
                _logger.Debug(formatter => formatter("加载元数据文件：{0}", fullPath));
            });

            //递归进入子文件夹
            Array.ForEach(Directory.GetDirectories(path), dir => ListAllFiles(dir));
        }


        /// <summary>
        /// 对于需要跳过的文件夹进行过滤
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private bool FilterDirectory(string path)
        {
            // Rejects folders named .svn or _svn and existing folders that carry the Hidden
            // attribute. The root folder passes through this check too, so a hidden root yields an
            // empty index.
            var directoryName = Path.GetFileName(path);
            var mDir = new DirectoryInfo(path);
            if (".svn" == directoryName
                || "_svn" == directoryName
                || (mDir.Exists && (mDir.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                )
            {
                return true;
            }
            return false;
        }

        public void AddObject(IRootMetadataObject rootObject)
        {
            // no-op
        }

        public void RemoveObject(string fullName)
        {
            // no-op
        }

        public MetadataStorageInfo SaveObject(IRootMetadataObject rootObject)
        {
            return MetadataStorageInfo.Empty;
        }

        /// <summary>
        /// Returns null for an unknown name. For a known name, the alias is read from the file, and
        /// an empty MultilingualField is used when the file holds none. If the file no longer
        /// exists, the entry's Alias is returned as it stands.
        /// </summary>
        public IMultilingualField GetMetadataAlias(string metadataFullName)
        {
            if (!HasObject(metadataFullName))
            {
                return null;
            }
            var file = _fileHash[metadataFullName];
            if (file.Alias == null)
            {
                FileInfo metadataFile = new FileInfo(file.FileName);
                if (metadataFile.Exists)
                {
                    using (Stream stream = metadataFile.OpenRead())
                    {
                        var alias = MetadataFileAliasHelper.ReadAlias(stream, true);
                        if (alias == null) alias = new MultilingualField();
                        file.Alias = alias;

                    }
                }
            }

            return file.Alias;
        }

        /// <summary>
        /// Same lookup as GetMetadataAlias, but it reads the description from the file.
        /// </summary>
        public IMultilingualField GetMetadataDescription(string metadataFullName)
        {
            if (!HasObject(metadataFullName))
            {
                return null;
            }
            var file = _fileHash[metadataFullName];
            if (file.Description == null)
            {
                FileInfo metadataFile = new FileInfo(file.FileName);
                if (metadataFile.Exists)
                {
                    using (Stream stream = metadataFile.OpenRead())
                    {
                        var description = MetadataFileAliasHelper.ReadDescription(stream, true);
                        if (description == null) description = new MultilingualField();
                        file.Description = description;
                    }
                }
            }

            return file.Description;
        }


        /// <summary>
        /// Nullable, so an unknown name gives null while a known one gives the type recorded during
        /// the scan, without opening the file.
        /// </summary>
        public RootObjectType? GetMetadataType(string metadataFullName)
        {
            if (!HasObject(metadataFullName))
            {
                return null;
            }

            var file = _fileHash[metadataFullName];
            return file.Type;
        }
    }
}
