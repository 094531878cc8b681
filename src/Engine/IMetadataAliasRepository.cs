/*
 * Looks up, by a metadata object's full name, its multilingual alias and description and its root
 * object type, which may be null.
 */
using VALRELIO.Runtime.Metadata.Model;

namespace VALRELIO.Studio.Metadata.Engine
{
   public interface IMetadataAliasRepository
    {
       IMultilingualField GetMetadataAlias(string metadataFullName);
       IMultilingualField GetMetadataDescription(string metadataFullName);
       RootObjectType? GetMetadataType(string metadataFullName);
    }
}
