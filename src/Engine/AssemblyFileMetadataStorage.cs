/*
 * Presents the metadata resources embedded in an assembly file as a read-only storage. Reload, run
 * once by the constructor, loads the assembly and indexes every manifest resource whose name
 * contains ".metadata." under the text before the last occurrence of that marker, and all later
 * lookups go through that index. Reading an object opens the matching resource stream and
 * deserializes it. Alias and description are read from the resource on first request and then
 * cached on the index entry. Add, remove and save all throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using VALRELIO.Runtime.Metadata.Engine.Serialization;
using VALRELIO.Runtime.Metadata.Engine.Storages;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Studio.Metadata.Utils;

namespace VALRELIO.Studio.Metadata.Engine
{
    public class AssemblyFileMetadataStorage : AbstractMetadataStorage, IEditableMetadataStorage, IMetadataAliasRepository
    {
        /// <summary>
        /// Index entry for one embedded resource: StorageURL holds the manifest resource name, and
        /// Alias and Description stay null until first requested, after which they keep the loaded
        /// value.
        /// </summary>
        public class AssemblyFileStorageInfo : MetadataStorageInfo
        {
            public string AssemblyFileName;
            internal IMultilingualField Alias;
            internal IMultilingualField Description;
        }

        private readonly MetadataSerializer _serializer = MetadataSerializer.Instance;
        /// <summary>
        /// Maps each metadata full name to its entry, comparing keys without regard to case, so two
        /// resources whose names differ only by case before ".metadata." make Add in Reload throw
        /// an ArgumentException.
        /// </summary>
        private readonly Dictionary<string, AssemblyFileStorageInfo> _storageHash;
        private readonly string _assemblyFile;
        /// <summary>
        /// Stays null until a Reload finds the file; while it is null the index is empty, so
        /// lookups return before they use it.
        /// </summary>
        private Assembly _asm;

        public AssemblyFileMetadataStorage(string assemblyFile)
        {
            _storageHash = new Dictionary<string, AssemblyFileStorageInfo>(StringComparer.OrdinalIgnoreCase);
            _assemblyFile = assemblyFile;
            Reload();
        }

        public override void Reload()
        {
            // If the file is missing, the previously loaded assembly and index are kept unchanged.
            if (File.Exists(_assemblyFile))
            {
                _asm = Assembly.LoadFile(_assemblyFile);
                _storageHash.Clear();

                foreach (string res in _asm.GetManifestResourceNames())
                {
                    // For "Foo.Bar.metadata.xml" the index is 7, so the full name becomes
                    // "Foo.Bar"; resource names without the marker are skipped.
                    int index = res.LastIndexOf(".metadata.", StringComparison.OrdinalIgnoreCase);
                    if (index < 0)
                    {continue;}
                    // The root object type is taken from the whole resource name, not from the
                    // trimmed full name.
                    RootObjectType type = RootObjectTypeHelper.GetRootObjectType(res);
                    string fullName = res.Remove(index);
                    _storageHash.Add(fullName, new AssemblyFileStorageInfo
                        {
                            MetadataType = type,
                            AssemblyFileName = _assemblyFile,
                            StorageURL = res,
                            MetadataFullName = fullName
                        });
                }
            }
        }

        public override string[] GetFullNames()
        {
            return _storageHash.Values.Select(info => info.MetadataFullName).ToArray();
        }

        public override string[] GetFullNames(RootObjectType objectType)
        {
            return _storageHash.Values.Where(info => info.MetadataType == objectType).Select(info => info.MetadataFullName).ToArray();
        }

        public override bool HasObject(string fullName)
        {
            return _storageHash.ContainsKey(fullName);
        }

        private Stream TryGetMetadataStream(string fullName)
        {
            if (HasObject(fullName))
            {
                AssemblyFileStorageInfo info;
                _storageHash.TryGetValue(fullName, out info);
                return _asm.GetManifestResourceStream(info.StorageURL);
            }
            return null;
        }

        /// <summary>
        /// Returns the raw resource stream, or null for an unknown name; the caller must close it.
        /// </summary>
        public Stream GetObjectStream(string fullName)
        {
            return TryGetMetadataStream(fullName);
        }

        /// <summary>
        /// Returns null for unknown names; otherwise the finally block closes the stream even if
        /// deserialization throws.
        /// </summary>
        protected override MetadataPair InnerGetObjectPair(string fullName)
        {
            Stream stream = TryGetMetadataStream(fullName);
            if (stream == null)
            {
                return null;
            }
            RootObjectType type = GetStorageInfo(fullName).MetadataType;
            try
            {
                return _serializer.Deserialize(stream, fullName, type, Engine);
            }
            finally
            {
                stream.Close();
            }
        }

        public override MetadataStorageInfo GetStorageInfo(string metadataFullName)
        {
            AssemblyFileStorageInfo info;
            return _storageHash.TryGetValue(metadataFullName, out info) ? info : null;
        }

        public override MetadataStorageInfo[] StorageInfo
        {
            get
            {
                return _storageHash.Values.ToArray();
            }
        }

        #region IMetadataAliasRepository 成员

        /// <summary>
        /// Reads the alias from the resource only once; when the resource carries none, an empty
        /// field is cached so later calls return it without reading the resource again.
        /// </summary>
        public IMultilingualField GetMetadataAlias(string metadataFullName)
        {
            var info = GetStorageInfo(metadataFullName) as AssemblyFileStorageInfo;
            if (info == null) { return null; }

            if (info.Alias == null)
            {
                Stream stream = _asm.GetManifestResourceStream(info.StorageURL);
                var alias = MetadataFileAliasHelper.ReadAlias(stream, true);
                if (alias == null) alias = new MultilingualField();
                info.Alias = alias;
            }

            return info.Alias;
        }

        /// <summary>
        /// Uses the same lazy, cached read as the alias, but for the description.
        /// </summary>
        public IMultilingualField GetMetadataDescription(string metadataFullName)
        {
            var info = GetStorageInfo(metadataFullName) as AssemblyFileStorageInfo;
            if (info == null) { return null; }

            if (info.Description == null)
            {
                Stream stream = _asm.GetManifestResourceStream(info.StorageURL);
                var description = MetadataFileAliasHelper.ReadDescription(stream, true);
                if (description == null) description = new MultilingualField();
                info.Description = description;
            }

            return info.Description;
        }

        /// <summary>
        /// Answers from the index alone, without opening the resource.
        /// </summary>
        public RootObjectType? GetMetadataType(string metadataFullName)
        {
            var info = GetStorageInfo(metadataFullName) as AssemblyFileStorageInfo;
            if (info == null) { return null; }

            return info.MetadataType;
        }
        #endregion

        #region EditableStorage功能

        /// <summary>
        /// Editing is unsupported here: each of these members throws NotSupportedException.
        /// </summary>
        public void AddObject(IRootMetadataObject rootObject)
        {
            throw new NotSupportedException();
        }

        public void RemoveObject(string fullName)
        {
            throw new NotSupportedException();
        }

        public MetadataStorageInfo SaveObject(IRootMetadataObject rootObject)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
