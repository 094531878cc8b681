/*
 * Single-storage editable container that answers alias, description and type queries through
 * MetadataFileAliasHelper, passing it both itself and its editable storage.
 */
using VALRELIO.Runtime.Metadata.Engine.Containers;
using VALRELIO.Runtime.Metadata.Engine.Storages;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Studio.Metadata.Utils;

namespace VALRELIO.Studio.Metadata.Engine
{
    public class EditableAliasMetadataContainer : EditableMetadataContainer, IMetadataAliasRepository
    {
        public EditableAliasMetadataContainer(IEditableMetadataStorage storage) : base(storage)
        {
        }

        #region IMetadataAliasRepository 成员

        /// <summary>
        /// The final argument selects the alias (true) or the description (false) from the same
        /// helper.
        /// </summary>
        public  IMultilingualField  GetMetadataAlias(string metadataFullName)
        {
            return MetadataFileAliasHelper.GetAliasOrDescription(this, EditableStorage, metadataFullName,true);
        }

        public IMultilingualField GetMetadataDescription(string metadataFullName)
        {
            return MetadataFileAliasHelper.GetAliasOrDescription(this, EditableStorage, metadataFullName,false);
        }

        /// <summary>
        /// The type lookup uses a separate helper method with the same container and storage.
        /// </summary>
        public RootObjectType? GetMetadataType(string metadataFullName)
        {
            return MetadataFileAliasHelper.GetMetadataType(this, EditableStorage, metadataFullName);
        }

        #endregion
    }
}
