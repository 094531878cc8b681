/*
 * Gives an entity concrete copies of the abstract link properties that its ancestors declare and
 * that it lacks by name. OverrideLinkProperties and HasLinkPropertyToOverride share the same
 * collect-then-filter step over the parent chain. OverrideLinkProperties then passes each
 * remaining property to AddLinkProperty, which binds the copy to a relation found in the engine or
 * creates and registers one. GetLinkProperty and GetOppositeEntity resolve link properties by name
 * up the same chain.
 */
using VALRELIO.Runtime.Metadata.Model.Entity;
using VALRELIO.Studio.Metadata.Engine;
using System;
using System.Collections.Generic;

namespace VALRELIO.Studio.Metadata.Utils
{
    public static class LinkPropertyUtils
    {
        /// <summary>
        /// Keeps the candidates whose name is not a key of the entity's own Properties, so any
        /// property with that name, link or not, counts as an override. Order is kept.
        /// </summary>
        private static List<ILinkPropertyInfo> GetLinkPropertiesHaventOverride(IPersistentEntityInfo entity,
            List<ILinkPropertyInfo> propertiesNeedOverride)
        {
            List<ILinkPropertyInfo> list = new List<ILinkPropertyInfo>();

            foreach (var linkprop in propertiesNeedOverride)
            {
                if (!entity.Properties.ContainsKey(linkprop.Name))
                {
                    list.Add(linkprop);
                }
            }
            return list;
        }

        /// <summary>
        /// The entity's own abstract link properties come first, then, recursively, the ancestors'
        /// ones that this level does not redeclare. Example: P has abstract A, and its parent G has
        /// abstract A and B; for P the result is P's A, then G's B, because G's A is dropped.
        /// </summary>
        private static List<ILinkPropertyInfo> GetLinkPropertiesNeedOverride(IPersistentEntityInfo entity)
        {

            List<ILinkPropertyInfo> list = new List<ILinkPropertyInfo>();

            //先把本身的List都加进去，再把父类中的List加进去
            foreach (var p in entity.Properties)
            {
                if (p is ILinkPropertyInfo)
                {
                    if ((p as ILinkPropertyInfo).IsAbstracted)//IsAbstracted ILinkPropertyInfo 上才有假设把IsAbstracted加在PropertyInfo上，不处理
                    {
                        list.Add(p as ILinkPropertyInfo);
                    }
                }
            }
            if (entity.ParentEntity != null)
            { 
                //Override属性
                List<ILinkPropertyInfo> lstPropertiesNeedOverride = GetLinkPropertiesNeedOverride(entity.ParentEntity);
                List<ILinkPropertyInfo> newPropertiesNeedOverride = GetLinkPropertiesHaventOverride(entity, lstPropertiesNeedOverride);
                list.AddRange(newPropertiesNeedOverride);
            }
            return list;
        }

        /// <summary>
        /// Only inspects: true when a parent exists and at least one inherited abstract link
        /// property has no same-named property on the entity.
        /// </summary>
        public static bool HasLinkPropertyToOverride(IPersistentEntityInfo entity)
        {
            if (entity.ParentEntity == null)
                return false;
            List<ILinkPropertyInfo> lstPropertiesNeedOverride = GetLinkPropertiesNeedOverride(entity.ParentEntity);
            List<ILinkPropertyInfo> newPropertiesNeedOverride = GetLinkPropertiesHaventOverride(entity, lstPropertiesNeedOverride);
            return newPropertiesNeedOverride.Count>0;
        }
  

        /// <summary>
        /// Returns the added copies in collection order, or an empty array when there is no parent
        /// or nothing is left to override; a second call returns empty because the copies now hold
        /// those names.
        /// </summary>
        public static ILinkPropertyInfo[] OverrideLinkProperties(IPersistentEntityInfo entity,IMetadataDesigntimeEngine engine)
        {
            if (entity.ParentEntity == null)
                return new ILinkPropertyInfo[0];
            List<ILinkPropertyInfo> returnList=new List<ILinkPropertyInfo>();
            List<ILinkPropertyInfo> lstPropertiesNeedOverride = GetLinkPropertiesNeedOverride(entity.ParentEntity);
            List<ILinkPropertyInfo> newPropertiesNeedOverride = GetLinkPropertiesHaventOverride(entity, lstPropertiesNeedOverride);
            foreach(var prop in newPropertiesNeedOverride)
            {
                var rtn = AddLinkProperty(entity, prop, engine);               
                returnList.Add(rtn);
            }
            return returnList.ToArray();
        }

      

        public static IPersistentEntityInfo GetOppositeEntity(IPersistentEntityInfo entity, string linkPropertyName)
        {

            ILinkPropertyInfo ptyInfo = GetLinkProperty(entity, linkPropertyName);
            if (ptyInfo != null)
                return ptyInfo.OppositeEntity;
            return null;
        }

        public static ILinkPropertyInfo GetLinkProperty(IPersistentEntityInfo entity, string linkPropertyName)
        {
            if (entity == null)
                return null;
            // A name found at this level ends the search: a non-link property there yields null
            // rather than a parent lookup. A null entity, or running past the root, also yields
            // null.
            if (entity.Properties.ContainsKey(linkPropertyName))
            {
                return entity.Properties[linkPropertyName] as ILinkPropertyInfo;
            }
            else if (entity.ParentEntity != null)
            {
                return GetLinkProperty(entity.ParentEntity, linkPropertyName);
            }
            else return null;
        }

        private static IRelationInfo GetRelation(IMetadataDesigntimeEngine engine, string entityName, string propertyName)
        {
            // Returns the first relation whose source or destination end is exactly this entity
            // and property, or null if none is. An exception while fetching or reading one
            // relation, including a null fetch result, only skips that relation.
            string[] fullnames = engine.GetFullNames(Runtime.Metadata.Model.RootObjectType.Relation);
            foreach (string fullname in fullnames)
            {
                try
                {
                    IRelationInfo relation = engine.TryGetObject<IRelationInfo>(fullname);
                    if ((string.Compare(relation.SourceEntityName, entityName) == 0 && string.Compare(relation.SourcePropertyName, propertyName) == 0)
                        || (string.Compare(relation.DestinationEntityName, entityName) == 0 && string.Compare(relation.DestinationPropertyName, propertyName) == 0))
                        return relation;
                }
                catch (Exception) { }
            }
            return null;
        }

        private static ILinkPropertyInfo AddLinkProperty(IPersistentEntityInfo entity, ILinkPropertyInfo refProperty, IMetadataDesigntimeEngine engine)
        {
            bool isSource = refProperty.IsSource;
            IRelationInfo relation = refProperty.Relation;
            ILinkPropertyInfo info = new LinkPropertyInfo();
            info.Name= refProperty.Name;
            info.DataType= refProperty.DataType.Clone() as DataType;
            info.IsNullable=refProperty.IsNullable;
            info.ColumnName=refProperty.ColumnName;
            info.Alias.Assign(refProperty.Alias);
            info.Description.Assign(refProperty.Description);
            info.ExtData.Assign(refProperty.ExtData);
          

            //virtual relation
            var vrelation = GetRelation(engine, entity.FullName, info.Name);
            if (vrelation == null)
            {
                // The new relation takes the entity's namespace and SysVersion, a name of R_ plus
                // a short unique id, and the inherited relation's kind, alias, description and
                // extension data.
                vrelation = new RelationInfo();
                vrelation.Namespace = entity.Namespace;
                vrelation.Name = "R_"+IDUtils.GetShortUniqueID();
                vrelation.SysVersion = entity.SysVersion;
      
                vrelation.IsCompose= relation.IsCompose;
                vrelation.IsBidirectional = relation.IsBidirectional;
                vrelation.RelationType = relation.RelationType;

                vrelation.ExtData.Assign(relation.ExtData);
                vrelation.Alias.Assign(relation.Alias);
                vrelation.Description.Assign(relation.Description);
                // The end the inherited property sat on moves to this entity, and the other end is
                // kept. Example: an inherited relation from source P.Owner to D.Items with
                // IsSource true gives, for child C, source C.Owner to D.Items.
                if (isSource)
                {
                    vrelation.SourceEntityName = entity.FullName;
                    vrelation.SourcePropertyName = info.Name;
                    vrelation.DestinationEntityName = relation.DestinationEntityName;
                    vrelation.DestinationPropertyName = relation.DestinationPropertyName;

                }
                else
                {
                    vrelation.DestinationEntityName = entity.FullName;
                    vrelation.DestinationPropertyName = info.Name;
                    vrelation.SourceEntityName = relation.SourceEntityName;
                    vrelation.SourcePropertyName = relation.SourcePropertyName;
                }
                engine.AddObject(vrelation);
            }
            else
            {
                // Only a reused relation points the type name at the opposite end's entity; a new
                // relation leaves the cloned type name.
                if (isSource)
                    info.DataType.FullTypeName = vrelation.DestinationEntityName;
                else
                    info.DataType.FullTypeName = vrelation.SourceEntityName;
            }
            // Adding the copy to Properties is what makes later collection passes treat the name
            // as overridden.
            info.RelationName = vrelation.FullName;
            entity.Properties.Add(info);
            return info;
        }
    }
}
