/*
 * Converts one table metadata object into a persistent entity plus the relation objects its
 * foreign keys imply. ConvertObject resets the output list, and Build fills the shared
 * _persistentEntityInfo from _dataTableInfo in a fixed order: base information, link properties
 * from foreign keys, plain properties for the remaining columns, then the entity key. Each link
 * property also appends a RelationInfo to the same output list, so the returned array holds the
 * entity first and then its relations. The naming helpers first look for an existing entity
 * through Engine whose TableName matches, and only then fall back to string rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.Entity;
using VALRELIO.Runtime.Metadata.Model.Table;

namespace VALRELIO.Studio.Metadata.Model.Converter
{
    public class TableToEntityConverter : ModelConverterBase
    {
        internal const string DATATABLE_TABLENAME = "T_";
        internal const string DATATABLE_PRIMARYKEY = "PK_";
        /// <summary>
        /// Prefix removed from column names by GetDestPropertyName before Pascal casing, so
        /// "F_USER_NAME" yields "UserName".
        /// </summary>
        internal const string DATATABLE_DATAFIELD = "F_";
        internal const string DATATABLE_FOREIGNKEY = "FK_";
        internal const string DATATABLE_INDEX = "I_";
        internal const string DATATABLE_UNIQUEINDEX = "UK_";
        /// <summary>
        /// Per-conversion state shared by all Translate and Create methods; Build overwrites the
        /// table and entity, and ConvertObject replaces the output list on every call.
        /// </summary>
        IDataTableInfo _dataTableInfo = null;
        IPersistentEntityInfo _persistentEntityInfo = null;
        List<IRootMetadataObject> _rootMetadataObjectList = null;

        protected override RootObjectType GetSrcObjectType()
        {
            return RootObjectType.Table;
        }

        protected override RootObjectType GetDestObjectType()
        {
            return RootObjectType.Entity;
        }

        protected override IRootMetadataObject[] ConvertObject(IRootMetadataObject srcObject)
        {
            _rootMetadataObjectList = new List<IRootMetadataObject>();
            // The entity is added before Build returns, but relations are appended to the list
            // during Build, so after ToArray the entity still sits at index 0 followed by its
            // relations.
            _rootMetadataObjectList.Add(Build(srcObject as DataTableInfo));
            return _rootMetadataObjectList.ToArray();
        }

        private IPersistentEntityInfo Build(DataTableInfo dataTableInfo)
        {
            _persistentEntityInfo = new PersistentEntityInfo();
            _dataTableInfo = dataTableInfo;
            TranslateBaseInformation();
            // Link properties must exist before TranslatePersistentProperties runs, because that
            // step skips columns already covered by a link property.
            TranslateLinkProperties();
            TranslatePersistentProperties();
            // Runs last, so the earlier steps use PrimaryKey?. and tolerate a table without a key
            // until this step throws.
            TranslateEntityKey();
            return _persistentEntityInfo;
        }
        private void TranslateBaseInformation()
        {
            // Keeps only the last non-empty dot segment of the resolved full name, e.g.
            // "Sales.OrderEntity" gives Name "OrderEntity"; TableName keeps the table's full name
            // so later lookups can match entities back to tables.
            _persistentEntityInfo.Name = GetDestObjectName(_dataTableInfo.FullName).Split('.').Last(name => !string.IsNullOrEmpty(name));
            _persistentEntityInfo.IsUserDefine = _dataTableInfo.IsUserDefine;
            _persistentEntityInfo.Alias = _dataTableInfo.Alias;
            _persistentEntityInfo.Description = _dataTableInfo.Description;
            _persistentEntityInfo.Namespace = _dataTableInfo.Namespace;
            _persistentEntityInfo.SysVersion = _dataTableInfo.SysVersion;
            _persistentEntityInfo.TableName = _dataTableInfo.FullName;
        }
        private void TranslatePersistentProperties()
        {
            foreach (var dataColumn in _dataTableInfo.Columns)
            {
                var lp = _persistentEntityInfo.GetAllLinkProperties().Where(linkProperty => linkProperty.ColumnName == dataColumn.Name).FirstOrDefault();
                // A column that already has a link property gets no plain property, unless it is
                // the first primary-key column. With no primary key, Equals(null) is false, so
                // every linked column is skipped.
                if (lp != null && !lp.ColumnName.Equals(_dataTableInfo.PrimaryKey?.Columns[0].ColumnName)) continue;

                var property = new PersistentPropertyInfo();

                property.Name = GetDestPropertyName(dataColumn.Name);
                property.IsUserDefine = dataColumn.IsUserDefine;
                property.Alias = dataColumn.Alias;
                property.Description = dataColumn.Description;
                property.IsMultilingual = dataColumn.IsMultilingual;
                // Unicode follows the multilingual flag rather than a separate column setting.
                property.IsUnicode = dataColumn.IsMultilingual;
                // Decimal columns with scale 0 and precision 19 or 10 become Int64 or Int32;
                // Length and Scale are still copied from the column below.
                if (dataColumn.BasicDataType == BasicDataType.Decimal && dataColumn.Length == 19 && dataColumn.Scale == 0)
                {
                    property.DataType = new VALRELIO.Runtime.Metadata.Model.DataType(BasicDataType.Int64);
                }
                else if (dataColumn.BasicDataType == BasicDataType.Decimal && dataColumn.Length == 10 && dataColumn.Scale == 0)
                {
                    property.DataType = new VALRELIO.Runtime.Metadata.Model.DataType(BasicDataType.Int32);
                }
                else
                {
                    property.DataType = new VALRELIO.Runtime.Metadata.Model.DataType(dataColumn.BasicDataType);
                }

                property.Length = dataColumn.Length;
                property.Scale = dataColumn.Scale;
                property.ColumnName = dataColumn.Name;
                property.IsNullable = dataColumn.IsNullable;
                if (IsCreateIndexByColumnName(dataColumn.Name))
                {
                    property.CreateIndex = true;
                }
                _persistentEntityInfo.Properties.Add(property);
            }

        }

        /// <summary>
        /// 通过列名判断是否需要创建Index
        /// </summary>
        /// <param name="colName"></param>
        /// <returns></returns>
        private bool IsCreateIndexByColumnName(string colName)
        {
            var dataTableIndexes = _dataTableInfo.Indexes.ToArray();
            foreach (var index in dataTableIndexes)
            {
                // Skips indexes with no columns or no extension data, or with an empty "Creator"
                // value, before reading the first column.
                if (index.Columns.Count == 0) continue;
                if (index.ExtData.Count == 0) continue;
                if (String.IsNullOrEmpty(index.ExtData.GetValue("Creator"))) continue;
                // Only the index's first column is compared, so a column that appears later in a
                // composite index returns false.
                if (index.Columns.First().ColumnName == colName
                    && index.ExtData.GetValue("Creator") == "AutoGenerate")
                {
                    return true;
                }
            }

            return false;
        }
        private void TranslateEntityKey()
        {
            // The message includes the table's Name, not its FullName.
            if (_dataTableInfo.PrimaryKey == null) throw new Exception(string.Format("元数据:{0} 的主键不存在!", _dataTableInfo.Name));
            _persistentEntityInfo.EntityKey = new EntityKeyInfo();
            // Only the first primary-key column is used; Name and PropertyName are both derived
            // from it the same way, e.g. "ID" becomes "Id".
            _persistentEntityInfo.EntityKey.Name = GetDestPropertyName(_dataTableInfo.PrimaryKey.Columns[0].ColumnName);
            _persistentEntityInfo.EntityKey.PropertyName = GetDestPropertyName(_dataTableInfo.PrimaryKey.Columns[0].ColumnName);
            _persistentEntityInfo.EntityKey.IsUserDefine = _dataTableInfo.PrimaryKey.IsUserDefine;
            _persistentEntityInfo.EntityKey.Alias = _dataTableInfo.PrimaryKey.Alias;
            _persistentEntityInfo.EntityKey.Description = _dataTableInfo.PrimaryKey.Description;
        }
        private void TranslateLinkProperties()
        {
            if (_dataTableInfo.ForeignKeys.Count > 0)
            {
                foreach (var dataForeignKeyInfo in _dataTableInfo.ForeignKeys)
                {
                    MetadataList<IColumnMapInfo> columns = dataForeignKeyInfo.Columns;
                    // A mapped column equal to the first primary-key column is treated as
                    // one-to-one, and any other column as many-to-one. Without a primary key,
                    // every column goes the many-to-one way.
                    for (int i = 0; i < columns.Count; i++)
                    {
                        //判断是否是1对1，否则是1对多
                        if (!columns[i].ColumnName.Equals(_dataTableInfo.PrimaryKey?.Columns[0].ColumnName))
                        {
                            CreateLinkPropertyMany2One(columns[i] as ColumnMapInfo, dataForeignKeyInfo as ForeignKeyInfo);
                        }
                        else
                        {
                            CreateLinkPropertyOne2One(columns[i] as ColumnMapInfo, dataForeignKeyInfo as ForeignKeyInfo);
                        }
                    }

                }
            }
        }

        private void CreateLinkPropertyMany2One(ColumnMapInfo columnMapInfo, ForeignKeyInfo foreignKeyInfo)
        {
            // Resolves the referenced master table to an entity full name, using an existing
            // entity when one maps to that table.
            var relationDestEntityName = GetRelationDestEntityFullName(foreignKeyInfo.MasterTableName);
            var dc =
            _dataTableInfo.Columns.Where(column => column.Name == columnMapInfo.ColumnName).FirstOrDefault();

            var rp = new LinkPropertyInfo();
            rp.IsUserDefine = foreignKeyInfo.IsUserDefine;
            rp.Alias = foreignKeyInfo.Alias;
            rp.Description = foreignKeyInfo.Description;
            rp.DataType = new VALRELIO.Runtime.Metadata.Model.DataType(BasicDataType.Object, relationDestEntityName);
            // Counts earlier link properties on the same column so that duplicates get a numeric
            // suffix, e.g. a second link on "DEPT_ID" is named "DeptId1" while the first is
            // "DeptId".
            int num = 0;
            foreach (var linkProperty in _persistentEntityInfo.GetAllLinkProperties())
            {
                if (columnMapInfo.ColumnName.Equals(linkProperty.ColumnName)) num++;
            }
            // Relation names are "{Namespace}.R_{id}" with a generated short ID;
            // CreateRelationShip later strips the namespace and the dot.
            rp.RelationName = string.Format("{0}.{1}_{2}", _persistentEntityInfo.Namespace, "R", VALRELIO.Studio.Metadata.Utils.IDUtils.GetShortUniqueID());
            rp.Name = num > 0 ? string.Format("{0}{1}", GetDestPropertyName(dc.Name), num) : GetDestPropertyName(dc.Name);
            rp.ColumnName = dc.Name;
            rp.IsNullable = dc.IsNullable;

            _persistentEntityInfo.Properties.Add(rp);
            _persistentEntityInfo.GetAllLinkProperties();
            // The current entity is passed as the relation source, so CreateRelationShip records
            // an Association pointing to the master entity.
            CreateRelationShip(relationDestEntityName, rp, _persistentEntityInfo as PersistentEntityInfo);


        }
        private void CreateLinkPropertyOne2One(ColumnMapInfo columnMapInfo, ForeignKeyInfo foreignKeyInfo)
        {
            var relationDestEntityName = GetRelationDestEntityFullName(foreignKeyInfo.MasterTableName);

            // A one-to-one link is created only when the master entity already exists in Engine;
            // otherwise no link property or relation is added, and the key column stays a plain
            // property.
            var importRelation = Engine.TryGetObject(relationDestEntityName) as PersistentEntityInfo;
            if (importRelation == null) return;
            var dc =
                _dataTableInfo.Columns.Where(column => column.Name == columnMapInfo.ColumnName).FirstOrDefault();

            var rp = new LinkPropertyInfo();
            rp.IsUserDefine = foreignKeyInfo.IsUserDefine;
            rp.Alias = foreignKeyInfo.Alias;
            rp.Description = foreignKeyInfo.Description;
            rp.DataType = new VALRELIO.Runtime.Metadata.Model.DataType(BasicDataType.Object, relationDestEntityName);
            int num = 0;
            foreach (var linkProperty in _persistentEntityInfo.GetAllLinkProperties())
            {
                if (columnMapInfo.ColumnName.Equals(linkProperty.ColumnName)) num++;
            }
            // Built from the master entity name and the foreign-key name, with the count appended
            // only when it is above zero, e.g. "NS.DeptEntity_FK_A_Relation".
            rp.RelationName = string.Format("{0}_{1}_Relation{2}", relationDestEntityName, foreignKeyInfo.Name, num > 0 ? num.ToString() : string.Empty);
            // Unlike the many-to-one case, the count is always appended, so the first link on "ID"
            // is named "Id0".
            rp.Name = string.Format("{0}{1}", GetDestPropertyName(dc.Name), num);
            rp.ColumnName = dc.Name;
            rp.IsNullable = dc.IsNullable;

            _persistentEntityInfo.Properties.Add(rp);
            // Here the master entity is the relation source and the current entity is the
            // destination, which makes CreateRelationShip produce an Aggregation.
            CreateRelationShip(_persistentEntityInfo.FullName, rp, importRelation);
        }

        private void CreateRelationShip(string destinationEntityName, LinkPropertyInfo linkPropertyInfo, PersistentEntityInfo relationEntityInfo)
        {
            var relationShip = new RelationInfo();

            // Removes every occurrence of the source entity's namespace and then the first
            // remaining character, e.g. "NS.R_ab12" becomes "R_ab12" when the namespace is "NS".
            relationShip.Name = linkPropertyInfo.RelationName.Replace(relationEntityInfo.Namespace, "").Substring(1);
            relationShip.IsUserDefine = false;
            relationShip.Namespace = relationEntityInfo.Namespace;
            relationShip.SysVersion = relationEntityInfo.SysVersion;
            relationShip.SourceEntityName = relationEntityInfo.FullName;
            relationShip.DestinationEntityName = destinationEntityName;
            relationShip.SourcePropertyName = linkPropertyInfo.Name;
            relationShip.IsBidirectional = false;

            // When the source is the entity being built (the many-to-one path), the relation is a
            // plain association. When the source is another entity (the one-to-one path), it is a
            // composing aggregation.
            if (relationShip.SourceEntityName.Equals(_persistentEntityInfo.FullName))
            {
                relationShip.IsCompose = false;
                relationShip.RelationType = RelationType.Association;
            }
            else
            {
                relationShip.IsCompose = true;
                relationShip.RelationType = RelationType.Aggregation;
            }

            _rootMetadataObjectList.Add(relationShip);
        }
        protected override string GetDestObjectName(string srcObjectName)
        {
            // The base class result wins; the lookups below run only when it returns null or
            // empty.
            string result = base.GetDestObjectName(srcObjectName);
            if (string.IsNullOrEmpty(result))
            {
                Engine.VisitObjects((IRootMetadataObject rootObject, ref bool cancel) =>
                {
                    if (rootObject is PersistentEntityInfo)
                    {
                        var persistentEntityInfo = rootObject as PersistentEntityInfo;
                        // Every non-matching entity resets result to empty, but cancel stops the
                        // visit on the first match, so result ends as the matching FullName or
                        // empty.
                        result = persistentEntityInfo.TableName == srcObjectName ? persistentEntityInfo.FullName : string.Empty;
                        if (!string.IsNullOrEmpty(result))
                        {
                            cancel = true;
                        }
                    }
                }, RootObjectType.Entity);
                if (string.IsNullOrEmpty(result))
                {
                    // Name fallback one: a trailing "Table" is swapped for "Entity", e.g.
                    // "Sales.OrderTable" becomes "Sales.OrderEntity".
                    if (srcObjectName.EndsWith(RootObjectType.Table.ToString()))
                    {
                        result = srcObjectName.Substring(0, srcObjectName.Length - RootObjectType.Table.ToString().Length) + RootObjectType.Entity.ToString();
                    }
                    else
                    {
                        var values = srcObjectName.Split('.');
                        foreach (var name in values)
                        {
                            // Name fallback two: segments are copied with their dots until the
                            // accumulated length plus the segment length equals the whole name,
                            // which marks the last segment for conversion. E.g.
                            // "Sales.T_CRM_ORDER_ITEM" (22 chars): "Sales." is copied, then
                            // 6+16=22 converts the last segment, giving "Sales.OrderItem".
                            result += result.Length + name.Length == srcObjectName.Length ? GetDestEntityName(name) : name + ".";
                        }
                    }
                }
            }
            return result;
        }
        protected string GetRelationDestEntityFullName(string srcObjectName)
        {
            // Starts empty and never consults the base class, so the Engine lookup always runs.
            // The visit passes no type filter, so non-entity objects are filtered by the type
            // check.
            string result = "";
            if (string.IsNullOrEmpty(result))
            {
                Engine.VisitObjects((IRootMetadataObject rootObject, ref bool cancel) =>
                {
                    if (rootObject is PersistentEntityInfo)
                    {
                        var persistentEntityInfo = rootObject as PersistentEntityInfo;
                        result = persistentEntityInfo.TableName == srcObjectName ? persistentEntityInfo.FullName : string.Empty;
                        if (!string.IsNullOrEmpty(result))
                        {
                            cancel = true;
                        }
                    }
                });
                if (string.IsNullOrEmpty(result))
                {
                    if (srcObjectName.EndsWith(RootObjectType.Table.ToString()))
                    {
                        result = srcObjectName.Substring(0, srcObjectName.Length - RootObjectType.Table.ToString().Length) + RootObjectType.Entity.ToString();
                    }
                    else
                    {
                        var values = srcObjectName.Split('.');
                        foreach (var name in values)
                        {
                            result += result.Length + name.Length == srcObjectName.Length ? GetDestEntityName(name) : name + ".";
                        }
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// Converts the last segment of a table name. One part becomes capitalised ("ORDER" to
        /// "Order"), two parts keep the second ("T_ORDER" to "Order"), and three or more drop the
        /// first two and join the rest ("T_CRM_ORDER_ITEM" to "OrderItem").
        /// </summary>
        protected string GetDestEntityName(string srcDataTableName)
        {
            string res = "";
            var strs = srcDataTableName.Split('_');

            switch (strs.Length)
            {
                case 1:
                    res += string.Format("{0}{1}", strs.Last()[0].ToString().ToUpper(), strs.Last().Substring(1).ToLower());
                    break;
                case 2:
                    var lastStr = strs.Last();
                    res += lastStr[0].ToString().ToUpper() + lastStr.Substring(1).ToLower();
                    break;
                default:
                    for (int i = 2; i < strs.Length; i++)
                    {
                        res +=
                            strs[i][0].ToString().ToUpper()
                                + strs[i].Substring(1).ToLower();
                    }
                    break;
            }


            return res;
        }
        protected string GetDestPropertyName(string srcFieldName)
        {
            string res = "";
            if (string.IsNullOrEmpty(srcFieldName))
            {
                res = string.Empty;
            }
            else if (!srcFieldName.Contains('_'))
            {
                res = srcFieldName[0].ToString().ToUpper() + srcFieldName.Substring(1).ToLower();
            }
            else
            {
                // Only the "F_" prefix is stripped; other prefixes such as "PK_" remain and are
                // Pascal-cased into the name, e.g. "PK_ID" becomes "PkId".
                if (srcFieldName.StartsWith(DATATABLE_DATAFIELD))
                {
                    res = srcFieldName.Substring(DATATABLE_DATAFIELD.Length);
                }
                else
                {
                    res = srcFieldName;
                }
                ConvertToPascal(ref res);
            }
            return res;
        }
        /// <summary>
        /// Rewrites the string in place, capitalising each underscore-separated part and dropping
        /// empty parts, e.g. "USER__NAME_x" becomes "UserNameX".
        /// </summary>
        protected void ConvertToPascal(ref string str)
        {
            var ss = str.Split('_');
            str = "";
            foreach (var s in ss)
            {
                if (s.Length > 1)
                {
                    str += s[0].ToString().ToUpper() + s.Substring(1).ToLower();
                }
                else
                {
                    if (s.Length == 1) str += s[0].ToString().ToUpper();
                }
            }
        }

    }
}
