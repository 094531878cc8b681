/*
 * Stand-in for the runtime metadata framework's entity model (VALRELIO.Runtime.Metadata.Model.Entity),
 * which can't be had here: persistent entities with their properties and key, link properties and
 * relations. Navigation (parent entity, inherited entities, table, relation, opposite entity) resolves
 * through the engine that the root item was loaded by. Only the members the studio library uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALRELIO.Runtime.Metadata.Model.Entity
{
    using VALRELIO.Runtime.Metadata.Model.Table;
    using VALRELIO.Runtime.Metadata.Utils;

    public enum RelationType { ManytoOne, OnetoMany, OnetoOne, Association, Aggregation }

    public interface IPropertyInfo : IMetadataObject
    {
    }

    public interface IPersistentPropertyInfo : IPropertyInfo
    {
        DataType DataType { get; }
        DbType DbType { get; }
        string ColumnName { get; set; }
        int Length { get; }
        int Scale { get; }
        bool IsNullable { get; }
        bool IsMultilingual { get; }
        bool CreateIndex { get; }
    }

    public interface ILinkPropertyInfo : IPropertyInfo
    {
        DataType DataType { get; set; }
        string ColumnName { get; set; }
        string RelationName { get; set; }
        bool IsNullable { get; set; }
        bool IsAbstracted { get; }
        IRelationInfo Relation { get; }
        bool IsSource { get; }
        IPersistentEntityInfo OppositeEntity { get; }
    }

    public interface IEntityKeyInfo : IMetadataObject
    {
        string PropertyName { get; set; }
    }

    public interface IPersistentEntityInfo : IRootMetadataObject
    {
        bool UseParentTable { get; }
        bool IsAbstracted { get; }
        bool AllowSubUseMyTable { get; }
        string ParentEntityName { get; }
        IPersistentEntityInfo ParentEntity { get; }
        string TableName { get; set; }
        IDataTableInfo Table { get; }
        IEntityKeyInfo EntityKey { get; set; }
        IPersistentEntityInfo[] InheritedEntities { get; }
        MetadataList<IPropertyInfo> Properties { get; }
        IEnumerable<ILinkPropertyInfo> GetAllLinkProperties();
        IEnumerable<IPersistentPropertyInfo> GetAllPersistentProperties();
    }

    public interface IRelationInfo : IRootMetadataObject
    {
        RelationType RelationType { get; set; }
        string SourceEntityName { get; set; }
        string SourcePropertyName { get; set; }
        string DestinationEntityName { get; set; }
        string DestinationPropertyName { get; set; }
        string ColumnName { get; }
        ILinkPropertyInfo ColumnMappingProperty { get; }
        bool IsCompose { get; set; }
        bool IsBidirectional { get; set; }
    }

    public class EntityKeyInfo : AbstractMetadataObject, IEntityKeyInfo
    {
        private string propertyName;

        public string PropertyName { get { return propertyName; } set { SetValue(ref propertyName, value, "PropertyName"); } }
    }

    public class PersistentPropertyInfo : AbstractMetadataObject, IPersistentPropertyInfo
    {
        private DataType dataType;
        private DbType dbType;
        private string columnName;
        private int length;
        private int scale;
        private bool isNullable;
        private bool isMultilingual;
        private bool isUnicode;
        private bool createIndex;

        public DataType DataType { get { return dataType; } set { dataType = Adopt(value, "DataType"); } }
        public DbType DbType { get { return dbType; } set { dbType = value; } }
        public string ColumnName { get { return columnName; } set { SetValue(ref columnName, value, "ColumnName"); } }
        public int Length { get { return length; } set { length = value; } }
        public int Scale { get { return scale; } set { scale = value; } }
        public bool IsNullable { get { return isNullable; } set { isNullable = value; } }
        public bool IsMultilingual { get { return isMultilingual; } set { isMultilingual = value; } }
        public bool IsUnicode { get { return isUnicode; } set { isUnicode = value; } }
        public bool CreateIndex { get { return createIndex; } set { createIndex = value; } }
    }

    public class LinkPropertyInfo : AbstractMetadataObject, ILinkPropertyInfo
    {
        private DataType dataType;
        private string relationName;
        private string columnName;
        private bool isNullable;
        private bool isAbstracted;

        public DataType DataType { get { return dataType; } set { dataType = Adopt(value, "DataType"); } }
        public string RelationName { get { return relationName; } set { SetValue(ref relationName, value, "RelationName"); } }
        public string ColumnName { get { return columnName; } set { SetValue(ref columnName, value, "ColumnName"); } }
        public bool IsNullable { get { return isNullable; } set { isNullable = value; } }
        public bool IsAbstracted { get { return isAbstracted; } set { isAbstracted = value; } }

        public IRelationInfo Relation
        {
            get { return GetObject<IRelationInfo>(relationName); }
        }

        /// <summary>True when the entity holding this property is the relation's source through it.</summary>
        public bool IsSource
        {
            get
            {
                var entity = MetadataUtils.GetParent<IPersistentEntityInfo>(this);
                var relation = Relation;
                return entity != null && relation != null
                    && string.Equals(relation.SourceEntityName, entity.FullName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(relation.SourcePropertyName, Name, StringComparison.OrdinalIgnoreCase);
            }
        }

        public IPersistentEntityInfo OppositeEntity
        {
            get
            {
                var relation = Relation;
                return relation == null ? null : GetObject<IPersistentEntityInfo>(IsSource ? relation.DestinationEntityName : relation.SourceEntityName);
            }
        }
    }

    public class PersistentEntityInfo : AbstractRootMetadataObject, IPersistentEntityInfo
    {
        private string parentEntityName;
        private string tableName;
        private bool useParentTable;
        private bool allowSubUseMyTable;
        private bool isAbstracted;
        private EntityKeyInfo entityKey;
        private MetadataList<IPropertyInfo> properties;

        public PersistentEntityInfo()
        {
            properties = new MetadataList<IPropertyInfo>(this, "Properties");
        }

        public override RootObjectType ObjectType { get { return RootObjectType.Entity; } }

        public string ParentEntityName { get { return parentEntityName; } set { SetValue(ref parentEntityName, value, "ParentEntityName"); } }
        public string TableName { get { return tableName; } set { SetValue(ref tableName, value, "TableName"); } }
        public bool UseParentTable { get { return useParentTable; } set { useParentTable = value; } }
        public bool AllowSubUseMyTable { get { return allowSubUseMyTable; } set { allowSubUseMyTable = value; } }
        public bool IsAbstracted { get { return isAbstracted; } set { isAbstracted = value; } }
        public IEntityKeyInfo EntityKey { get { return entityKey; } set { entityKey = Adopt((EntityKeyInfo)value, "EntityKey"); } }
        public MetadataList<IPropertyInfo> Properties { get { return properties; } }

        public IPersistentEntityInfo ParentEntity { get { return GetObject<IPersistentEntityInfo>(parentEntityName); } }

        public IDataTableInfo Table { get { return GetObject<IDataTableInfo>(tableName); } }

        /// <summary>The entities of the engine whose parent chain reaches this one.</summary>
        public IPersistentEntityInfo[] InheritedEntities
        {
            get
            {
                var result = new List<IPersistentEntityInfo>();
                if (Engine == null) return result.ToArray();
                Engine.VisitObjects((IRootMetadataObject obj, ref bool cancel) =>
                {
                    var entity = obj as IPersistentEntityInfo;
                    for (var parent = entity == null ? null : entity.ParentEntity; parent != null; parent = parent.ParentEntity)
                    {
                        if (string.Equals(parent.FullName, FullName, StringComparison.OrdinalIgnoreCase))
                        {
                            result.Add(entity);
                            break;
                        }
                    }
                }, RootObjectType.Entity);
                return result.ToArray();
            }
        }

        public IEnumerable<ILinkPropertyInfo> GetAllLinkProperties()
        {
            return GetAllProperties().OfType<ILinkPropertyInfo>();
        }

        public IEnumerable<IPersistentPropertyInfo> GetAllPersistentProperties()
        {
            return GetAllProperties().OfType<IPersistentPropertyInfo>();
        }

        /// <summary>Own properties, then the inherited ones that this entity doesn't override.</summary>
        private IEnumerable<IPropertyInfo> GetAllProperties()
        {
            var result = properties.ToList();
            var parent = ParentEntity as PersistentEntityInfo;
            if (parent != null)
            {
                result.AddRange(parent.GetAllProperties().Where(p => !properties.ContainsKey(p.Name)));
            }
            return result;
        }
    }

    public class RelationInfo : AbstractRootMetadataObject, IRelationInfo
    {
        private RelationType relationType;
        private string sourceEntityName;
        private string sourcePropertyName;
        private string destinationEntityName;
        private string destinationPropertyName;
        private string columnName;
        private bool isCompose;
        private bool isBidirectional;

        public override RootObjectType ObjectType { get { return RootObjectType.Relation; } }

        public RelationType RelationType { get { return relationType; } set { relationType = value; } }
        public string SourceEntityName { get { return sourceEntityName; } set { SetValue(ref sourceEntityName, value, "SourceEntityName"); } }
        public string SourcePropertyName { get { return sourcePropertyName; } set { SetValue(ref sourcePropertyName, value, "SourcePropertyName"); } }
        public string DestinationEntityName { get { return destinationEntityName; } set { SetValue(ref destinationEntityName, value, "DestinationEntityName"); } }
        public string DestinationPropertyName { get { return destinationPropertyName; } set { SetValue(ref destinationPropertyName, value, "DestinationPropertyName"); } }
        public string ColumnName { get { return columnName; } set { columnName = value; } }
        public bool IsCompose { get { return isCompose; } set { isCompose = value; } }
        public bool IsBidirectional { get { return isBidirectional; } set { isBidirectional = value; } }

        /// <summary>The link property named by DestinationPropertyName on the destination entity.</summary>
        public ILinkPropertyInfo ColumnMappingProperty
        {
            get
            {
                var destination = GetObject<IPersistentEntityInfo>(destinationEntityName);
                if (destination == null || destinationPropertyName == null || !destination.Properties.ContainsKey(destinationPropertyName)) return null;
                return destination.Properties[destinationPropertyName] as ILinkPropertyInfo;
            }
        }
    }
}
