/*
 * Extension methods that copy details entered by a designer from an existing table definition onto
 * a newly built one, and that look up or compare table elements. MergTableElement checks the
 * runtime type of the new element (table, primary key, column, foreign key or index), finds the
 * matching element in the old table, and passes both to a private Merg helper. Each helper first
 * calls MergBaseInfo and then copies the fields specific to its element type. The Find and IsExist
 * helpers scan by exact name, and the IsSame methods compare two element definitions without
 * regard to column order. SetCurrentTableElementAutoGenerate stamps a Creator marker on columns,
 * indexes and foreign keys.
 */
namespace VALRELIO.Studio.Metadata.Utils
{
    using System;
    using System.Data;
    using System.Linq;

    using VALRELIO.Runtime.Metadata.Model;
    using VALRELIO.Runtime.Metadata.Model.Entity;
    using VALRELIO.Runtime.Metadata.Model.Table;

    using Common.Logging;

    /// <summary>
    /// 元数据对象工具类
    /// </summary>
    public static class MetadataObjectUtils
    {
        /// <summary>
        /// 合并数据表的元素（比如主键、列、索引和外键）
        /// </summary>
        /// <param name="metadataObject">新的元素定义</param>
        /// <param name="oldTable">原来的数据表定义</param>
        public static void MergTableElement(this IMetadataObject metadataObject, IDataTableInfo oldTable)
        {
            // With no old table there is nothing to copy from, so the new element stays as it was
            // built.
            if (null == oldTable)
                return;

            // Any exception thrown during matching or merging is swallowed here, so a failure
            // leaves the new element partly or fully unmerged and the caller is not interrupted.
            try
            {
                if (metadataObject is IDataTableInfo)
                {
                    var dataTable = metadataObject as IDataTableInfo;

                    // The table branch copies only table-level fields, including SysVersion, which
                    // none of the element helpers copy. The old table's columns, keys and indexes
                    // are not visited in this branch.
                    dataTable.Alias = oldTable.Alias;
                    dataTable.SysVersion = oldTable.SysVersion;
                    dataTable.Description = oldTable.Description;
                    dataTable.ExtData.Assign(oldTable.ExtData);
                }
                else if (metadataObject is PrimaryKeyInfo) // 不能使用接口类型：IPrimaryKeyInfo
                {
                    // A new primary key has nothing to inherit when the old table had no primary
                    // key.
                    if (null == oldTable.PrimaryKey)
                        return;

                    // 对于主键不直接用oldTable.PrimaryKey.MergBaseInfo(metadataObject);是希望让两个主键的列个数相等，在序列化来写入对象时才不会出问题
                    MergPrimaryKey(metadataObject as IPrimaryKeyInfo, oldTable.PrimaryKey);
                }
                else if (metadataObject is IDataColumnInfo)
                {
                    if (0 == oldTable.Columns.Count)
                        return;

                    IDataColumnInfo oldDataColumn = null;
                    var newDataColumn = metadataObject as IDataColumnInfo;
                    // Linear scan for the first old column whose name equals the new column's name
                    // under case-sensitive string.Compare.
                    foreach (var column in oldTable.Columns)
                    {
                        if (null == column)
                            continue;

                        // Entries with null or empty names are skipped, so they can never match a
                        // new column whose name is also null or empty.
                        if (string.IsNullOrEmpty(column.Name))
                            continue;

                        if (string.Compare(column.Name, newDataColumn.Name) == 0)
                        {
                            oldDataColumn = column;
                            break;
                        }
                    }
                    // When no old column matches, the new column keeps its own alias, description,
                    // extended data and default value.
                    if (null == oldDataColumn)
                        return;

                    MergColumn(newDataColumn, oldDataColumn);
                }
                else if (metadataObject is IForeignKeyInfo)
                {
                    if (0 == oldTable.ForeignKeys.Count)
                        return;

                    var newForeignKey = metadataObject as IForeignKeyInfo;
                    foreach (var foreignKey in oldTable.ForeignKeys)
                    {
                        // An old key matches either by exact name or by
                        // EntityToTableBuilder.CompareForeignKey. Only the first match is merged,
                        // and any later old keys are ignored.
                        if (newForeignKey.Name.Equals(foreignKey.Name) || Model.Converter.EntityToTableBuilder.CompareForeignKey(newForeignKey, foreignKey))
                        {
                            MergForeignKey(newForeignKey, foreignKey);
                            break;
                        }
                    }
                }
                else if (metadataObject is IIndexInfo)
                {
                    if (0 == oldTable.Indexes.Count)
                        return;

                    var newIndex = metadataObject as IIndexInfo;
                    foreach (var index in oldTable.Indexes)
                    {
                        // Indexes are matched like foreign keys: by exact name, or else by
                        // EntityToTableBuilder.CompareIndex, with the first match winning.
                        if (newIndex.Name.Equals(index.Name) || Model.Converter.EntityToTableBuilder.CompareIndex(newIndex, index))
                        {
                            MergIndex(newIndex, index);
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 为元素设置数据表自动生成的标识
        /// </summary>
        /// <param name="metadataObject">要设置的元素定义</param>
        public static void SetCurrentTableElementAutoGenerate(this IMetadataObject metadataObject)
        {
            // A null element is ignored rather than treated as an error.
            if (null == metadataObject)
                return;

            // Columns and indexes are tagged AutoGenerate. SetValue runs only when HasExtendData
            // does not report that Creator pair.
            if (metadataObject is IDataColumnInfo || metadataObject is IIndexInfo)
            {
                if (!metadataObject.ExtData.HasExtendData("Creator", "AutoGenerate"))
                {
                    metadataObject.ExtData.SetValue("Creator", "AutoGenerate");
                }
            }
            else if (metadataObject is IForeignKeyInfo)
            {
                // Foreign keys get a different Creator value, ManyToOneLinkProperty.
                if (!metadataObject.ExtData.HasExtendData("Creator", "ManyToOneLinkProperty"))
                {
                    metadataObject.ExtData.SetValue("Creator", "ManyToOneLinkProperty");
                }
            }
            else
            {
                // Any other element type, such as a table or a primary key, throws, and the
                // message includes the element's name.
                throw new Exception(string.Format("元数据【{0}】设置数据表自动生成标识出错！", metadataObject.Name));
            }
        }

        /// <summary>
        /// 获取数据表中列的名称
        /// </summary>
        /// <param name="dataTable">待查找的数据表</param>
        /// <param name="columnName">查找的匹配列名</param>
        public static string FindColumnName(this IDataTableInfo dataTable, string columnName)
        {
            // Returns the table's own name string for the first column that compares equal, or
            // null when no column matches.
            foreach (var column in dataTable.Columns)
            {
                if (string.Compare(column.Name, columnName) == 0)
                {
                    return column.Name;
                }
            }

            return null;
        }

        /// <summary>
        /// 是否存在索引
        /// </summary>
        /// <param name="dataTable">待检测的数据表</param>
        /// <param name="indexName">待检测的索引名</param>
        public static bool IsExistIndex(this IDataTableInfo dataTable, string indexName)
        {
            // True as soon as any index name compares equal to indexName; an empty index list
            // gives false.
            foreach (var index in dataTable.Indexes)
            {
                if (string.Compare(index.Name, indexName) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 是否存在列
        /// </summary>
        /// <param name="dataTable">待查找的数据表</param>
        /// <param name="columnName">查找的匹配列名</param>
        public static bool IsExistDataColumn(this IDataTableInfo dataTable, string columnName)
        {
            // Same scan as FindColumnName, but it reports only whether a match exists.
            foreach (var column in dataTable.Columns)
            {
                if (string.Compare(column.Name, columnName) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 获取属性对应的列名定义
        /// </summary>
        /// <param name="entity">待查找的实体定义</param>
        /// <param name="propertyName">查找的匹配属性名</param>
        public static string FindPropertyColumnName(this IPersistentEntityInfo entity, string propertyName)
        {
            // Searches every persistent property of the entity and returns the ColumnName of the
            // first property whose Name matches. A null result can mean either that no property
            // was found or that the found property has a null ColumnName.
            foreach (var property in entity.GetAllPersistentProperties())
            {
                if (string.Compare(property.Name, propertyName) == 0)
                {
                    return property.ColumnName;
                }
            }

            return null;
        }

        /// <summary>
        /// 获取对应属性定义
        /// </summary>
        /// <param name="entity">待查找的实体定义</param>
        /// <param name="propertyName">查找的匹配属性名</param>
        public static IPersistentPropertyInfo FindPersistentProperty(this IPersistentEntityInfo entity, string propertyName)
        {
            // Returns the property object itself, or null when no property name matches.
            foreach (var property in entity.GetAllPersistentProperties())
            {
                if (string.Compare(property.Name, propertyName) == 0)
                {
                    return property;
                }
            }

            return null;
        }

        /// <summary>
        /// 判断两个主键是否相同
        /// </summary>
        public static bool IsSamePrimaryKey(this IPrimaryKeyInfo primaryKeyInfo, IPrimaryKeyInfo other)
        {
            // The counts are checked first so that both sorted arrays can be indexed safely up to
            // Count.
            if (primaryKeyInfo.Columns.Count != other.Columns.Count)
            {
                return false;
            }

            for (int i = 0; i < primaryKeyInfo.Columns.Count; i++)
            {
                // Both column lists are sorted by ColumnName, so declaration order does not
                // matter. For example, [B asc, A desc] and [A desc, B asc] both become [A desc, B
                // asc] and compare as the same key.
                var pkCols = primaryKeyInfo.Columns.OrderBy(item => item.ColumnName).ToArray();
                var othCols = other.Columns.OrderBy(oItem => oItem.ColumnName).ToArray();

                if (pkCols[i].ColumnName != othCols[i].ColumnName)
                {
                    return false;
                }

                if (pkCols[i].IsAsc != othCols[i].IsAsc)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 判断两个外键是否相同
        /// </summary>
        public static bool IsSameForeignKey(this IForeignKeyInfo foreignKeyInfo, IForeignKeyInfo other)
        {
            // Two foreign keys are the same only if they point at the same master table and pair
            // the same columns with the same referenced columns. Sort direction is not compared.
            if (foreignKeyInfo.MasterTableName != other.MasterTableName)
            {
                return false;
            }
            if (foreignKeyInfo.Columns.Count != other.Columns.Count)
            {
                return false;
            }

            for (int i = 0; i < foreignKeyInfo.Columns.Count; i++)
            {
                // Sorting by ColumnName pairs each local column with its counterpart, so a
                // mismatch in RefColumnName for the same local column makes the keys different.
                var fkCols = foreignKeyInfo.Columns.OrderBy(item => item.ColumnName).ToArray();
                var othCols = other.Columns.OrderBy(oItem => oItem.ColumnName).ToArray();

                if (fkCols[i].ColumnName != othCols[i].ColumnName)
                {
                    return false;
                }

                if (fkCols[i].RefColumnName != othCols[i].RefColumnName)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 判断两个索引是否相同
        /// </summary>
        public static bool IsSameIndex(this IIndexInfo indexInfo, IIndexInfo other)
        {
            // Uniqueness and clustering must agree before the columns are compared. The columns
            // are then compared by name and direction after sorting, as with primary keys.
            if (indexInfo.IsUniqued != other.IsUniqued)
            {
                return false;
            }

            if (indexInfo.IsClustered != other.IsClustered)
            {
                return false;
            }

            if (indexInfo.Columns.Count != other.Columns.Count)
            {
                return false;
            }

            for (int i = 0; i < indexInfo.Columns.Count; i++)
            {
                var iCols = indexInfo.Columns.OrderBy(item => item.ColumnName).ToArray();
                var othCols = other.Columns.OrderBy(oItem => oItem.ColumnName).ToArray();

                if (iCols[i].ColumnName != othCols[i].ColumnName)
                {
                    return false;
                }

                if (iCols[i].IsAsc != othCols[i].IsAsc)
                {
                    return false;
                }
            }

            return true;
        }

        private static void MergBaseInfo(this IMetadataObject objTarget, IMetadataObject objSource)
        {
            if (objTarget == null || null == objSource)
                return;

            // Copying happens only when both objects have exactly the same concrete class. If two
            // different implementations of the same interface are passed in, nothing is copied.
            if (objTarget.GetType() == objSource.GetType())
            {
                objTarget.Alias = objSource.Alias;
                objTarget.Description = objSource.Description;
                objTarget.ExtData.Assign(objSource.ExtData);
            }
        }

        private static void MergPrimaryKey(this IPrimaryKeyInfo objTarget, IPrimaryKeyInfo objSource)
        {
            if (objTarget == null || null == objSource)
                return;

            // After the base fields are copied, each primary key column in the new key takes its
            // Name from the old column that has the same ColumnName.
            MergBaseInfo(objTarget, objSource);

            foreach (var item in objTarget.Columns)
            {
                // New columns with a blank ColumnName cannot be matched, so they keep their
                // current Name.
                if (string.IsNullOrWhiteSpace(item.ColumnName))
                {
                    continue;
                }
                try
                {
                    // First throws when no old column has this ColumnName. The catch then moves
                    // on, so that column keeps its Name.
                    var matchedCol = objSource.Columns.Where(sortCol => item.ColumnName.Equals(sortCol.ColumnName)).First();
                    if (null == matchedCol)
                    {
                        continue;
                    }

                    item.Name = matchedCol.Name;
                }
                catch (Exception)
                {
                }
            }
        }

        private static void MergColumn(this IDataColumnInfo objTarget, IDataColumnInfo objSource)
        {
            if (objTarget == null || null == objSource)
                return;

            MergBaseInfo(objTarget, objSource);

            // The old DefaultValue replaces the new one even when the old value is null.
            objTarget.DefaultValue = objSource.DefaultValue;
        }

        private static void MergForeignKey(this IForeignKeyInfo objTarget, IForeignKeyInfo objSource)
        {
            if (objTarget == null || null == objSource)
                return;

            // Foreign key columns are matched by ColumnName, and only their Name is copied from
            // the old column.
            MergBaseInfo(objTarget, objSource);

            foreach (var item in objTarget.Columns)
            {
                if (string.IsNullOrWhiteSpace(item.ColumnName))
                {
                    continue;
                }
                try
                {
                    var colMap = objSource.Columns.Where(sortCol => item.ColumnName.Equals(sortCol.ColumnName)).First();
                    if (null == colMap)
                    {
                        continue;
                    }

                    item.Name = colMap.Name;
                }
                catch (Exception)
                {
                }
            }

            // The key takes the old key's name. A key that was matched structurally under a
            // different name is therefore renamed back to the old name.
            if (!objTarget.Name.Equals(objSource.Name))
            {
                objTarget.Name = objSource.Name;
            }
        }

        private static void MergIndex(this IIndexInfo objTarget, IIndexInfo objSource)
        {
            if (objTarget == null || null == objSource)
                return;

            // Index columns are matched and renamed in the same way as primary key columns.
            MergBaseInfo(objTarget, objSource);

            foreach (var item in objTarget.Columns)
            {
                if (string.IsNullOrWhiteSpace(item.ColumnName))
                {
                    continue;
                }
                try
                {
                    var matchedCol = objSource.Columns.Where(sortCol => item.ColumnName.Equals(sortCol.ColumnName)).First();
                    if (null == matchedCol)
                    {
                        continue;
                    }

                    item.Name = matchedCol.Name;
                }
                catch (Exception)
                {
                }
            }

            // As with foreign keys, an index matched only by CompareIndex is given the old index's
            // name.
            if (!objTarget.Name.Equals(objSource.Name))
            {
                objTarget.Name = objSource.Name;
            }
        }
    }
}
