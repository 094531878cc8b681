/*
 * Adds alias, description and type queries to the editable composite container. Each query returns
 * null for names the composite does not hold and answers from the already loaded object when one
 * is cached. Otherwise it asks the first inner container, in enumeration order, that holds the
 * name. That container answers through its own repository methods when it implements
 * IMetadataAliasRepository; if it does not, the object is fetched from it and the property is
 * read.
 */
using System.Collections.Generic;
using VALRELIO.Runtime.Metadata.Engine.Containers;
using VALRELIO.Runtime.Metadata.Model;

namespace VALRELIO.Studio.Metadata.Engine
{
    public class EditableAliasCompositeMetadataContainer : EditableCompositeMetadataContainer, IMetadataAliasRepository
    {
        public EditableAliasCompositeMetadataContainer(string baseKey, IEditableMetadataContainer baseContainer,
            bool includePlatformMetadataContainer) : base(baseKey, baseContainer, includePlatformMetadataContainer)
        {
        }

        #region IMetadataAliasRepository 成员

        public IMultilingualField GetMetadataAlias(string metadataFullName)
        {
            if (!HasObject(metadataFullName)) return null;
            // The cached object takes precedence over the inner containers, so its current alias
            // is returned rather than the one held by an inner container.
            if (HasObjectInCache(metadataFullName))
            {
                return GetObject(metadataFullName).Alias;
            }
            // Only the first container holding the name is consulted; later containers with the
            // same name are ignored.
            foreach (KeyValuePair<string, IMetadataContainer> pair in InnerContainers)
            {
                IMetadataContainer container = pair.Value;
                if (container.HasObject(metadataFullName))
                {
                    if (container is IMetadataAliasRepository)
                    {
                        return (container as IMetadataAliasRepository).GetMetadataAlias(metadataFullName);
                    }
                    return container.GetObject(metadataFullName).Alias;
                }
            }

            // Reached when HasObject is true but neither the cache nor any inner container yields
            // the name.
            return null;
        }

        /// <summary>
        /// Follows the same lookup order as GetMetadataAlias, but reads Description.
        /// </summary>
        public IMultilingualField GetMetadataDescription(string metadataFullName)
        {
            if (!HasObject(metadataFullName)) return null;
            if (HasObjectInCache(metadataFullName))
            {
                return GetObject(metadataFullName).Description;
            }
            foreach (KeyValuePair<string, IMetadataContainer> pair in InnerContainers)
            {
                IMetadataContainer container = pair.Value;
                if (container.HasObject(metadataFullName))
                {
                    if (container is IMetadataAliasRepository)
                    {
                        return (container as IMetadataAliasRepository).GetMetadataDescription(metadataFullName);
                    }
                    return container.GetObject(metadataFullName).Description;
                }
            }

            return null;
        }

        /// <summary>
        /// Follows the same lookup order again; the result is the object's ObjectType or the inner
        /// repository's answer.
        /// </summary>
        public RootObjectType? GetMetadataType(string metadataFullName)
        {
            if (!HasObject(metadataFullName)) return null;
            if (HasObjectInCache(metadataFullName))
            {
                return GetObject(metadataFullName).ObjectType;
            }
            foreach (KeyValuePair<string, IMetadataContainer> pair in InnerContainers)
            {
                IMetadataContainer container = pair.Value;
                if (container.HasObject(metadataFullName))
                {
                    if (container is IMetadataAliasRepository)
                    {
                        return (container as IMetadataAliasRepository).GetMetadataType(metadataFullName);
                    }
                    return container.GetObject(metadataFullName).ObjectType;
                }
            }

            return null;
        }

        #endregion
    }
}
