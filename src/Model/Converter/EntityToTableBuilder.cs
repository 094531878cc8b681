/*
 * Converts persistent entity metadata into table metadata, producing columns, a primary key,
 * foreign keys and indexes, and then writes the resulting column and table names back onto the
 * entity. The public entry points BuildCommonTable and BuildInheritTree both go through the
 * private Build pipeline. Build stores the entity and a fresh table in shared fields and runs the
 * translate, maintain and index steps in a fixed order. Relation handling can also add columns,
 * foreign keys and indexes to existing destination tables taken from the metadata engine; those
 * tables are appended to the shared result list that the entry points return. Names come from
 * entity and property names by splitting camel case with underscores, upper-casing and adding a
 * prefix, with a 30-character limit enforced by truncation and uniqueness checks against names
 * already in use.
 */
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.Entity;
using VALRELIO.Runtime.Metadata.Model.Table;
using VALRELIO.Studio.Extensibility.Service;
using VALRELIO.Studio.Metadata.Engine;
using VALRELIO.Studio.Metadata.Service;
using VALRELIO.Studio.Metadata.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace VALRELIO.Studio.Metadata.Model.Converter
{
    /// <summary>
    /// An instance is created with the engine and an optional target table name, and then one entry
    /// point is called. Every Build call overwrites the per-entity fields below, so the helper
    /// methods only work while a Build call is in progress.
    /// </summary>
    public class EntityToTableBuilder
    {
        #region property define

        /// <summary>
        /// Name prefixes for generated tables, primary keys, data fields, foreign keys, indexes and
        /// unique indexes. GetTbElementName replaces "_T_" and "_F_" inside composed names with
        /// "_", so table and field prefixes are not repeated inside key and index names.
        /// </summary>
        internal const string DATATABLE_TABLENAME = "T_";
        internal const string DATATABLE_PRIMARYKEY = "PK_";
        internal const string DATATABLE_DATAFIELD = "F_";
        internal const string DATATABLE_FOREIGNKEY = "FK_";
        internal const string DATATABLE_INDEX = "I_";
        internal const string DATATABLE_UNIQUEINDEX = "UK_";

        /// <summary>
        /// Extension-data key whose value records how an element came to exist: AutoGenerate,
        /// UserDefine, or one of the link markers below. The merge and maintain steps only carry
        /// over elements that have a non-blank value under this key.
        /// </summary>
        public const string EXT_KEY = "Creator";
        public const string EXT_AUTOGENERATE = "AutoGenerate";
        public const string EXT_USERDEFINE = "UserDefine";
        /// <summary>
        /// Marker set on foreign keys that a one-to-one link creates in the destination table;
        /// MaintainForeignKeys carries over stored foreign keys with this marker, as it does for
        /// UserDefine ones.
        /// </summary>
        public const string FK_EXT_ONETOONE = "OneToOneLinkProperty";
        /// <summary>
        /// Marker set on foreign keys that a one-to-many link creates in the destination table when
        /// the relation has a column mapping property.
        /// </summary>
        public const string FK_EXT_MANYTOONE = "ManyToOneLinkProperty";
        public const string COL_EXT_MULTIENTITYTOSINGLETABLE = "MultiEntityToSingleTale";
        /// <summary>
        /// Appended to derived column names of many-to-one links, and of one-to-many links seen
        /// from the destination side. Example: link "Customer" derives "F_CUSTOMER", which does not
        /// end with the suffix and so becomes "F_CUSTOMER_ID".
        /// </summary>
        public const string MANYTOONE_COLUMNNAME_SUFFIX = "_ID";

        /// <summary>
        /// Used to resolve relations, entities and existing tables by name, and to list all tables
        /// when generated names are checked for uniqueness.
        /// </summary>
        private IMetadataEngine _engine;
        /// <summary>
        /// Table being filled by the current Build call; each translate and maintain step writes
        /// into it.
        /// </summary>
        private IDataTableInfo _dataTableInfo;
        /// <summary>
        /// Relation of the link property currently processed by TranslateForeignKeys. The
        /// TranslateForeignKeysBy* helpers read it, so they only work when called from that loop.
        /// </summary>
        private IRelationInfo _relationInfo;
        /// <summary>
        /// Entity being converted by the current Build call. The TableName and TableNameSpace
        /// properties and most helpers read it.
        /// </summary>
        private IPersistentEntityInfo _persistentEntityInfo;
        /// <summary>
        /// Collects the objects that an entry point returns, including destination tables changed
        /// while relations are translated; the same table can be added more than once.
        /// </summary>
        private List<IRootMetadataObject> _rootMetadataObjectList;
        /// <summary>
        /// Explicit target name. When it is non-blank, it replaces the derived name of every table
        /// built without a stored TableName; BuildCommonTable sets it to null before it builds
        /// sub-entity tables.
        /// </summary>
        private string _destObjectName;

        /// <summary>
        /// 返回多实体共用表中必须的实体类型列
        /// </summary>
        private IDataColumnInfo MultiEntityToSingleTableColumn
        {
            get
            {
                // A new column object is created on each read, so a column added to one table is
                // not shared with another. BuildInheritTree adds it to the merged table after all
                // shared entities have been combined.
                DataColumnInfo result = new DataColumnInfo()
                {
                    Name = "F_ENTITY_TYPE",
                    DbType = DbType.String,
                    Length = 255,
                    IsNullable = true
                };
                result.ExtData.SetValue(EntityToTableBuilder.EXT_KEY, EntityToTableBuilder.EXT_AUTOGENERATE);
                return result;
            }
        }

        private string TableName
        {
            get
            {
                // When the entity already stores a table name, only its last dot segment is used
                // and no length limit is applied. Otherwise the name is derived: with no explicit
                // target name and no project prefix code, entity "Sales.Order" gives
                // "Sales.T_ORDER" and then "T_ORDER".
                string tbName = _persistentEntityInfo.TableName;
                if (string.IsNullOrWhiteSpace(tbName))
                {
                    tbName = GetDestObjectName(_persistentEntityInfo.FullName);
                    tbName = tbName.Split('.').Last();
                    // Derived names longer than 30 characters are cut to 30 characters by
                    // FormatTableName, which also makes the result unique inside the entity's
                    // namespace.
                    if (!string.IsNullOrWhiteSpace(tbName) && tbName.Length > 30)
                    {
                        tbName = FormatTableName(tbName);
                    }
                }
                else
                {
                    tbName = tbName.Split('.').Last();
                }
                return tbName;
            }
        }

        private string TableNameSpace
        {
            get
            {
                // Takes the part of the stored table name before its last dot, so "Sales.T_ORDER"
                // gives "Sales". With no stored name, or a stored name without a dot, the entity's
                // own Namespace is used.
                if (string.IsNullOrWhiteSpace(_persistentEntityInfo.TableName))
                {
                    return _persistentEntityInfo.Namespace;
                }
                else
                {
                    string tableName = _persistentEntityInfo.TableName;
                    if (!tableName.Contains('.'))
                    {
                        return _persistentEntityInfo.Namespace;
                    }

                    return tableName.Remove(tableName.LastIndexOf('.'));
                }
            }
        }
        #endregion

        #region method define

        /// <summary>
        /// Asks the studio convert service for the project prefix code of the named metadata
        /// object. Code "CRM" gives "T_CRM_", and a blank code gives plain "T_".
        /// </summary>
        private static string GetTablePrefixCode(string metadataFullName)
        {
            string prefixCode = StudioServiceManager.GetService<IStudioMetadataConvertService>().GetProjectPrefixCode(metadataFullName);
            if (!string.IsNullOrWhiteSpace(prefixCode))
            {
                return string.Format("{0}{1}_", DATATABLE_TABLENAME, prefixCode);
            }

            return DATATABLE_TABLENAME;
        }
        /// <summary>
        /// 获取实体转表转移引擎
        /// </summary>
        /// <param name="engine">元数据引擎</param>
        /// <param name="destObjectName">目标对象名称</param>
        public EntityToTableBuilder(IMetadataEngine engine, string destObjectName)
        {
            // destObjectName may be null or blank; table names are then derived from entity names.
            _engine = engine;
            _destObjectName = destObjectName;
            _rootMetadataObjectList = new List<IRootMetadataObject>();
        }

        /// <summary>
        /// 转型普通的数据表
        /// </summary>
        /// <param name="srcObject">源对象</param>
        /// <returns>生成的表对象</returns>
        public IRootMetadataObject[] BuildCommonTable(IPersistentEntityInfo srcObject)
        {
            // Clearing the list first keeps results from an earlier call on the same instance out
            // of the returned array.
            _rootMetadataObjectList.Clear();

            //entity to this
            PersistentEntityInfo srcPersistentEntityInfo = srcObject as PersistentEntityInfo;
            // The root entity is built first, while any explicit target name given to the
            // constructor still applies to it.
            IDataTableInfo dataTableInfo = Build(srcPersistentEntityInfo);
            _rootMetadataObjectList.Add(dataTableInfo);

            //find inherit entities include sub-sub...etc. like tree
            if (srcPersistentEntityInfo.InheritedEntities != null && srcPersistentEntityInfo.InheritedEntities.Length > 0)
            {
                //弹出窗口提示
                StringBuilder strbld = new StringBuilder();
                // Builds a confirmation text that lists each sub-entity's full name and skips null
                // or unnamed entries.
                strbld.AppendFormat("{0} 有子实体，\n", srcPersistentEntityInfo.FullName);
                foreach (IPersistentEntityInfo persistentEntityInfo in srcPersistentEntityInfo.InheritedEntities)
                {
                    if (null == persistentEntityInfo || string.IsNullOrWhiteSpace(persistentEntityInfo.FullName)) { continue; }

                    //add the inherit entity information
                    strbld.AppendFormat("{0}\n", persistentEntityInfo.FullName);
                }
                strbld.Append("同步表模型会修改已有结构!\n是否继续生成子实体的表?");
                // Shows a modal Yes/No warning that syncing the table model changes existing
                // structure. Answering No returns only what the root entity's build produced.
                bool isContinueBuildInheritEntity = (MessageBox.Show(strbld.ToString(), "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes);
                if (isContinueBuildInheritEntity)
                {
                    //the given name is the parent's table: each sub-entity's table takes its own name
                    _destObjectName = null;
                    // Each sub-entity goes through Build in turn. Build overwrites
                    // _persistentEntityInfo and _dataTableInfo each time, so afterwards they refer
                    // to the last sub-entity. _destObjectName also stays null for later calls on
                    // this instance.
                    foreach (IPersistentEntityInfo persistentEntityInfo in srcPersistentEntityInfo.InheritedEntities)
                    {
                        // Null entries are skipped here. Unnamed entries are not filtered out here
                        // as they were in the message text.
                        if (null == persistentEntityInfo) { continue; }

                        IDataTableInfo tempDataTableInfo = Build(persistentEntityInfo as PersistentEntityInfo);
                        if (null != tempDataTableInfo)
                        {
                            _rootMetadataObjectList.Add(tempDataTableInfo);
                        }
                    }
                }
            }

            // Order of the array: tables changed while the root's relations were translated, then
            // the root table, then for each sub-entity its changed destination tables followed by
            // its own table.
            return _rootMetadataObjectList.ToArray();
        }

        /// <summary>
        /// 转型把继承树合并在一起的数据表
        /// </summary>
        /// <param name="srcObject">源对象</param>
        /// <returns>生成的表对象</returns>
        public IRootMetadataObject[] BuildInheritTree(IPersistentEntityInfo srcObject)
        {
            //find entity count equels this.entity's table
            if (_rootMetadataObjectList.Count > 0) { _rootMetadataObjectList.Clear(); }

            // Collects every other entity stored on the same table name that either allows
            // sub-entities to use its table or uses its parent's table. If the source has a blank
            // TableName, nothing matches, because blank names are excluded.
            List<IPersistentEntityInfo> persistentEntityList = new List<IPersistentEntityInfo>();
            // Visits only root objects of entity type; the callback never sets cancel, so every
            // entity is examined.
            _engine.VisitObjects((IRootMetadataObject obj, ref bool cancel) =>
            {
                // The source entity is excluded by reference.
                if (obj is IPersistentEntityInfo && obj != srcObject)
                {
                    IPersistentEntityInfo entityInfo = obj as IPersistentEntityInfo;
                    if (!string.IsNullOrWhiteSpace(entityInfo.TableName) && entityInfo.TableName.Equals(srcObject.TableName)
                        && (entityInfo.AllowSubUseMyTable || entityInfo.UseParentTable)) //use my the table
                    {
                        persistentEntityList.Add(entityInfo);
                    }
                }
            }, RootObjectType.Entity);

            //entity to this
            IDataTableInfo result = Build(srcObject as PersistentEntityInfo);

            //merge the entityies in same table
            foreach (IPersistentEntityInfo obj in persistentEntityList)
            {
                // Each sharing entity is built into its own temporary table. Build also writes
                // names back onto that entity, and sets its TableName to the temporary table's
                // full name unless it uses the parent table.
                IDataTableInfo tempDataTableInfo = Build(obj as PersistentEntityInfo);
                // Adds only columns whose names are not already in the merged table, using
                // case-sensitive name comparison. Except also removes duplicate names, so each
                // missing name is added once.
                Array.ForEach(tempDataTableInfo.Columns.Select(srcColumn => srcColumn.Name).Except(result.Columns.Select(destColumn => destColumn.Name)).ToArray(), columnName =>
                {
                    if (string.IsNullOrWhiteSpace(columnName)) { return; }

                    // Takes the first column with that name, and the column object itself is added
                    // to the merged table rather than a copy.
                    IDataColumnInfo col = tempDataTableInfo.Columns.Where(item => item.Name.Equals(columnName)).First();
                    if (null == col) { return; }

                    result.Columns.Add(col);
                });
                // Foreign keys and indexes are merged only when they carry a creator marker and
                // have no equivalent already in the merged table; see MergForeignKeys and
                // MergIndexes.
                MergForeignKeys(tempDataTableInfo, result);
                MergIndexes(tempDataTableInfo, result);
            }

            //write the multientity_to_singletable column
            result.Columns.Add(MultiEntityToSingleTableColumn);

            // The temporary tables are not returned. The array holds destination tables changed
            // during any of the builds, followed by the merged table.
            _rootMetadataObjectList.Add(result);
            return _rootMetadataObjectList.ToArray();
        }

        /// <summary>
        /// 合并外键元数据
        /// </summary>
        /// <param name="srcDataTable">要合并的表</param>
        /// <param name="destDataTable">合并的表</param>
        private void MergForeignKeys(IDataTableInfo srcDataTable, IDataTableInfo destDataTable)
        {
            // Nothing is merged when either table is null or the source has no foreign keys.
            if (null == destDataTable || null == srcDataTable || srcDataTable.ForeignKeys.Count == 0) { return; }


            try
            {
                //合并外键情况
                foreach (IForeignKeyInfo srcForeignKey in srcDataTable.ForeignKeys.ToArray())
                {
                    // Foreign keys without a creator marker, or with incomplete name, master table
                    // or first column pair, are skipped.
                    string extData = srcForeignKey.ExtData.GetValue(EXT_KEY);
                    //只处理用户虚拟出来的外键
                    if (string.IsNullOrWhiteSpace(extData) || !ValidateForeignKeyInTact(srcForeignKey)) { continue; }

                    // A source key counts as already present when any complete key in the
                    // destination has the same master table and the same column pairs; names are
                    // not part of this test.
                    bool isNotInMig = true;
                    foreach (IForeignKeyInfo destForeignKey in destDataTable.ForeignKeys)
                    {
                        if (!ValidateForeignKeyInTact(destForeignKey)) { continue; }

                        if (CompareForeignKey(srcForeignKey, destForeignKey))
                        {
                            isNotInMig = false;
                            break;
                        }
                    }
                    // A key with no equivalent is added. If its name is already taken, it is
                    // renamed first.
                    if (isNotInMig)
                    {
                        if (!destDataTable.ForeignKeys.ContainsKey(srcForeignKey.Name))
                        {
                            destDataTable.ForeignKeys.Add(srcForeignKey);
                        }
                        else
                        {
                            // The names of both tables form the set to avoid: FormatTbElementName
                            // cuts the name to 30 characters and, if that name is in the set, asks
                            // ModelUtils for a unique alternative.
                            string[] collection = srcDataTable.ForeignKeys.Select(srcFk => srcFk.Name).Union(destDataTable.ForeignKeys.Select(destFk => destFk.Name)).ToArray();
                            // The rename changes the source key object itself, which then moves
                            // into the destination table.
                            srcForeignKey.Name = FormatTbElementName(srcForeignKey.Name, collection);

                            destDataTable.ForeignKeys.Add(srcForeignKey);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain Exception whose message includes the
                // destination table's full name and the original message.
                throw new Exception(string.Format("表【{0}】合并外键出错:{1}！", destDataTable.FullName, ex.Message));
            }
        }

        /// <summary>
        /// 合并索引元数据
        /// </summary>
        /// <param name="srcDataTable">要合并的表</param>
        /// <param name="destDataTable">合并的表</param>
        private void MergIndexes(IDataTableInfo srcDataTable, IDataTableInfo destDataTable)
        {
            //srcdatatable indexes merge to this
            if (null == destDataTable || null == srcDataTable || srcDataTable.Indexes.Count == 0) { return; }

            try
            {
                //合并索引情况
                foreach (IIndexInfo srcIndex in srcDataTable.Indexes.ToArray())
                {
                    // Indexes without a creator marker, or with no name or unnamed first column,
                    // are skipped.
                    string extData = srcIndex.ExtData.GetValue(EXT_KEY);
                    //只处理用户虚拟出来的索引
                    if (string.IsNullOrWhiteSpace(extData) || !ValidateIndexInTact(srcIndex)) { continue; }

                    // An index counts as already present when a complete destination index has the
                    // same clustered and unique flags and the same column names; names and sort
                    // directions are not compared.
                    bool isNotInMig = true;
                    foreach (IIndexInfo destIndex in destDataTable.Indexes)
                    {
                        if (!ValidateIndexInTact(destIndex)) { continue; }

                        if (CompareIndex(srcIndex, destIndex))
                        {
                            isNotInMig = false;
                            break;
                        }
                    }
                    // An index with no equivalent is added, and is renamed first when its name is
                    // already taken in the destination table.
                    if (isNotInMig)
                    {
                        if (!destDataTable.Indexes.ContainsKey(srcIndex.Name))
                        {
                            destDataTable.Indexes.Add(srcIndex);
                        }
                        else
                        {
                            // The set to avoid is the union of both tables' index names; the
                            // renamed source index object is the one added.
                            string[] collection = srcDataTable.Indexes.Select(srcInd => srcInd.Name).Union(destDataTable.Indexes.Select(destIndex => destIndex.Name)).ToArray();
                            srcIndex.Name = FormatTbElementName(srcIndex.Name, collection);

                            destDataTable.Indexes.Add(srcIndex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are rethrown as a plain Exception that carries the destination table's
                // full name and the original message.
                throw new Exception(string.Format("表【{0}】合并外键出错:{1}！", destDataTable.FullName, ex.Message));
            }
        }

        /// <summary>
        /// 比较两个对象是否相等
        /// </summary>
        /// <param name="srcIndex">要比较的源索引</param>
        /// <param name="destIndex">要比较的目标索引</param>
        /// <returns>布尔值</returns>
        public static bool CompareIndex(IIndexInfo srcIndex, IIndexInfo destIndex)
        {
            // Two indexes match when their clustered and unique flags are equal and they have the
            // same column names. Sort directions are ignored.
            bool infoConsistent = false;
            bool columnCountConsistent = false;
            bool columnConsistent = true;

            //index info
            infoConsistent = srcIndex.IsClustered == destIndex.IsClustered && srcIndex.IsUniqued == destIndex.IsUniqued;

            //column consistent?
            columnCountConsistent = srcIndex.Columns.Count == destIndex.Columns.Count;
            // Both column lists are sorted by name before comparison, so [B, A] matches [A, B].
            // Two indexes with no columns and equal flags also match.
            if (columnCountConsistent && srcIndex.Columns.Count > 0)
            {
                string[] strColumnCollection1 = srcIndex.Columns.OrderBy(col => col.ColumnName).Select(item => item.ColumnName).ToArray();

                string[] strColumnCollection2 = destIndex.Columns.OrderBy(col => col.ColumnName).Select(item => item.ColumnName).ToArray();

                for (int i = 0; i < strColumnCollection1.Length; i++)
                {
                    if (strColumnCollection1[i] != strColumnCollection2[i])
                    {
                        columnConsistent = false;
                        break;
                    }
                }
            }

            // All three checks must hold; columnConsistent starts true so that an empty column
            // list cannot fail it.
            return (infoConsistent && columnCountConsistent && columnConsistent);
        }

        /// <summary>
        /// 比较两个外键对象是否相等
        /// </summary>
        /// <param name="srcForeignKey">要比较的外键</param>
        /// <param name="destForeignKey">要比较的目标外键</param>
        /// <returns>布尔值</returns>
        public static bool CompareForeignKey(IForeignKeyInfo srcForeignKey, IForeignKeyInfo destForeignKey)
        {
            // Two foreign keys match when the master table names are equal and they have the same
            // set of column pairs. Key names are not compared.
            bool infoConsistent = false;
            bool columnCountConsistent = false;
            bool columnConsistent = true;

            //master table
            infoConsistent = srcForeignKey.MasterTableName == destForeignKey.MasterTableName;

            //column consistent?
            columnCountConsistent = srcForeignKey.Columns.Count == destForeignKey.Columns.Count;
            // Pairs are sorted by ColumnName and compared position by position on both ColumnName
            // and RefColumnName, so (A→X, B→Y) matches (B→Y, A→X) but not (A→Y, B→X).
            if (columnCountConsistent && srcForeignKey.Columns.Count > 0)
            {
                IColumnMapInfo[] colMapArr = srcForeignKey.Columns.OrderBy(item => item.ColumnName).ToArray();

                IColumnMapInfo[] colMapArr2 = destForeignKey.Columns.OrderBy(item => item.ColumnName).ToArray();

                for (int i = 0; i < colMapArr.Length; i++)
                {
                    if (colMapArr[i].ColumnName != colMapArr2[i].ColumnName)
                    {
                        columnConsistent = false;
                        break;
                    }

                    if (colMapArr[i].RefColumnName != colMapArr2[i].RefColumnName)
                    {
                        columnConsistent = false;
                        break;
                    }
                }
            }

            // Keys with the same master table and no column pairs also count as equal.
            return (infoConsistent && columnCountConsistent && columnConsistent);
        }

        /// <summary>
        /// 通过实体名称生成对应的表名称[通用算法，性能相对较低，直接各转换器提供实现]
        /// </summary>
        /// <param name="entityName">实体名称</param>
        /// <returns>表名称</returns>
        public static string EntityNameToTableName(string entityName)
        {
            // The project prefix code is looked up for the given name. With no code, "OrderItem"
            // becomes "T_ORDER_ITEM".
            return GetDestObjectName(entityName, GetTablePrefixCode(entityName));
        }

        /// <summary>
        /// 通过属性名称生成对应的字段名称[通用算法，性能相对较低，直接各转换器提供实现]
        /// </summary>
        /// <param name="propertyName">属性名称</param>
        /// <returns>字段名称</returns>
        public static string PropertyNameToColumnName(string propertyName)
        {
            // Example: "UnitPrice" becomes "F_UNIT_PRICE". An all-upper name such as "ID" only
            // gets the prefix: "F_ID".
            return GetDestObjectName(propertyName, DATATABLE_DATAFIELD);
        }

        /// <summary>
        /// 获取目标对象的名称
        /// </summary>
        /// <param name="srcName">源名称</param>
        /// <param name="prefix">前缀</param>
        /// <returns>目标对象名称</returns>
        private static string GetDestObjectName(string srcName, string prefix)
        {
            // A name with no lower-case letters, including one with no letters at all, is kept as
            // it is and only prefixed.
            string destName = "";
            if (!StringIsUpper(srcName))
            {
                for (int i = 0; i < srcName.Length; i++)
                {
                    if (char.IsUpper(srcName[i]))
                    {
                        // An upper-case letter gets no underscore when it is the last character or
                        // is followed by another upper-case letter. So "HTMLPage" gives
                        // "HTML_Page" and "CustomerID" stays "CustomerID", which become
                        // "F_HTML_PAGE" and "F_CUSTOMERID".
                        if (i == srcName.Length - 1 || (!string.IsNullOrWhiteSpace(srcName[i + 1].ToString()) && char.IsUpper(srcName[i + 1])))
                        {
                            destName += srcName[i].ToString();
                        }
                        else
                            destName += (i > 0) ? string.Format("_{0}", srcName[i].ToString()) : srcName[i].ToString();
                    }
                    else
                    {
                        destName += srcName[i];
                    }
                }

                // Only the converted name is upper-cased; the prefix is put in front unchanged.
                destName = prefix + destName.ToUpper();
            }
            else
            {
                destName = prefix + srcName;
            }
            return destName;
        }

        /// <summary>
        /// 检验是不是大小写
        /// </summary>
        /// <param name="s">源字符</param>
        /// <returns>布尔值</returns>
        private static bool StringIsUpper(string s)
        {
            // Uses the current culture's ToUpper, so a string counts as upper when upper-casing
            // does not change it.
            return s.ToUpper() == s;
        }

        /// <summary>
        /// 把实体类型的元数据转换成表
        /// </summary>
        /// <param name="persistentEntityInfo">实体源元数据</param>
        /// <returns>表结构的元数据</returns>
        private IDataTableInfo Build(PersistentEntityInfo persistentEntityInfo)
        {
            // A fresh table and the entity are stored in the shared fields used by every step
            // below.
            _dataTableInfo = new DataTableInfo();
            _persistentEntityInfo = persistentEntityInfo;

            // Order matters here. Base information sets the table name that key and index names
            // are built from. Columns come before the primary key and foreign keys so that
            // GetColNameCollection sees them. The primary key must exist before
            // TranslateForeignKeys, because destination foreign keys reference its first column.
            TranslateBaseInformation();
            TranslateColumns();
            TranslatePrimaryKey();
            TranslateForeignKeys();
            // The maintain steps run after the generated elements are in place, so user-defined
            // columns, keys and indexes that clash by name or by equivalence with generated ones
            // are left out.
            MaintainDataFields();
            MaintainTableIndexes();

            // Property indexes come after the maintained indexes so that a column already indexed
            // by a carried-over index does not get a second one.
            CreateIndexByProperty();

            // Write-back runs last so that it reads the final column names and table full name.
            WriteBackPersistentEntityInfo();

            return _dataTableInfo;
        }

        /// <summary>
        /// 转转表的几个基本信息命名空间、名称、和别名
        /// </summary>
        private void TranslateBaseInformation()
        {
            // Namespace and Name come from TableNameSpace and TableName, so they depend on the
            // entity's stored TableName or on the derived or explicit name.
            _dataTableInfo.Namespace = TableNameSpace;
            _dataTableInfo.Name = TableName;
            _dataTableInfo.Alias = _persistentEntityInfo.Alias;
            _dataTableInfo.IsUserDefine = _persistentEntityInfo.IsUserDefine;
            _dataTableInfo.Description = _persistentEntityInfo.Description;
            // The entity's extension data, including any creator marker, is copied onto the table.
            _dataTableInfo.ExtData.Assign(_persistentEntityInfo.ExtData);
            _dataTableInfo.SysVersion = _persistentEntityInfo.SysVersion;

            // The new table and the entity's previously stored Table are passed to
            // MetadataObjectUtils.MergTableElement.
            MetadataObjectUtils.MergTableElement(_dataTableInfo, _persistentEntityInfo.Table);
            // DbTableName is copied after the merge, so it holds whatever Name is once the merge
            // has run.
            _dataTableInfo.DbTableName = _dataTableInfo.Name;
        }

        /// <summary>
        /// 转转表字段信息
        /// </summary>
        private void TranslateColumns()
        {
            // Inherited properties are included through GetAllPersistentProperties. A property is
            // skipped when a column with its stored ColumnName already exists in the table.
            foreach (IPersistentPropertyInfo persistentProperty in _persistentEntityInfo.GetAllPersistentProperties())
            {
                if (!MetadataObjectUtils.IsExistDataColumn(_dataTableInfo, persistentProperty.ColumnName))
                {
                    // A Geography property produces two columns with the same type settings.
                    // Property "Location" gives "F_LOCATION" and "F_LOCATION_K".
                    if (persistentProperty.DataType.BasicType == BasicDataType.Geography)
                    {
                        string columnName = GetColumnName(persistentProperty);
                        IDataColumnInfo column = GetDataColumnInfoWithExtData(columnName, persistentProperty);
                        _dataTableInfo.Columns.Add(column);

                        //make a seconde column for gtm only
                        columnName = columnName + "_K";
                        column = GetDataColumnInfoWithExtData(columnName, persistentProperty);
                        _dataTableInfo.Columns.Add(column);
                    }
                    else
                    {
                        string columnName = GetColumnName(persistentProperty);
                        IDataColumnInfo column = GetDataColumnInfoWithExtData(columnName, persistentProperty);
                        _dataTableInfo.Columns.Add(column);
                    }
                }
            }
        }

        /// <summary>
        /// 转化数据字段，并附加扩展数据
        /// </summary>
        /// <param name="columnName">字段名称</param>
        /// <param name="persistentProperty">源属性</param>
        /// <param name="linkProperty">对应的连接属性</param>
        /// <returns>转换结果数据字段</returns>
        private IDataColumnInfo GetDataColumnInfoWithExtData(string columnName, IPersistentPropertyInfo persistentProperty, ILinkPropertyInfo linkProperty = null)
        {
            // Type, length, scale, nullability and multilingual settings come from the property.
            // When the column holds another entity's key, the caller passes that key property
            // here, so the column gets the referenced key's type.
            IDataColumnInfo column = new DataColumnInfo();
            column.Name = columnName;
            column.IsUserDefine = persistentProperty.IsUserDefine;
            column.Alias = persistentProperty.Alias;
            column.Description = persistentProperty.Description;
            column.DbType = persistentProperty.DbType;
            column.Length = persistentProperty.Length;
            column.Scale = persistentProperty.Scale;
            column.IsNullable = persistentProperty.IsNullable;
            // When a link property is given, its nullability replaces the key property's, so a
            // many-to-one column can be optional even though the referenced key is not.
            if (null != linkProperty)
            {
                column.IsNullable = linkProperty.IsNullable;
            }
            column.IsMultilingual = persistentProperty.IsMultilingual;

            // The column is merged with the current entity's stored Table, then passed to
            // SetCurrentTableElementAutoGenerate.
            MetadataObjectUtils.MergTableElement(column, _persistentEntityInfo.Table);
            MetadataObjectUtils.SetCurrentTableElementAutoGenerate(column);

            return column;
        }

        /// <summary>
        /// 转化表的主键
        /// </summary>
        private void TranslatePrimaryKey()
        {
            // No primary key is created when the entity has no key or the key names no property.
            // Later steps that read PrimaryKey.Columns[0] depend on one being created here.
            if (null != _persistentEntityInfo.EntityKey && !string.IsNullOrWhiteSpace(_persistentEntityInfo.EntityKey.PropertyName))
            {
                _dataTableInfo.PrimaryKey = new PrimaryKeyInfo();

                // The primary key always has exactly one ascending column: the key property's
                // stored column name, or its derived "F_" name.
                string columnName = GetPrimaryKeyFieldName();
                _dataTableInfo.PrimaryKey.Name = GetPrimaryKeyName();
                _dataTableInfo.PrimaryKey.IsUserDefine = _persistentEntityInfo.EntityKey.IsUserDefine;
                _dataTableInfo.PrimaryKey.Alias = _persistentEntityInfo.EntityKey.Alias;
                _dataTableInfo.PrimaryKey.Description = _persistentEntityInfo.EntityKey.Description;
                // The key's extension data is copied onto the primary key, and then the stored
                // table's primary key settings are merged in.
                _dataTableInfo.PrimaryKey.ExtData.Assign(_persistentEntityInfo.EntityKey.ExtData);

                SortedColumnInfo primaryColumn = new SortedColumnInfo();
                primaryColumn.IsAsc = true;
                primaryColumn.ColumnName = columnName;
                _dataTableInfo.PrimaryKey.Columns.Add(primaryColumn);

                MetadataObjectUtils.MergTableElement(_dataTableInfo.PrimaryKey, _persistentEntityInfo.Table);

            }
        }

        /// <summary>
        /// 从属性中建立对应的索引
        /// </summary>
        private void CreateIndexByProperty()
        {
            // Only properties flagged CreateIndex get an index. Each index is single-column,
            // ascending, non-unique and non-clustered.
            foreach (IPersistentPropertyInfo persistentProperty in _persistentEntityInfo.GetAllPersistentProperties())
            {
                if (persistentProperty.CreateIndex)
                {
                    string columnName = GetColumnName(persistentProperty);
                    if (string.IsNullOrWhiteSpace(columnName))
                        continue;

                    // Index names follow I_<column>_<table> with "_T_" and "_F_" collapsed. Column
                    // "F_CODE" on "T_ORDER" gives "I_F_CODE_T_ORDER", then "I_F_CODE_ORDER", then
                    // "I_CODE_ORDER".
                    string indexName = GetTbElementName(columnName, _dataTableInfo, TbElementType.Index);
                    if (string.IsNullOrWhiteSpace(columnName)) { continue; }

                    IndexInfo tempIndex = new IndexInfo()
                    {
                        Name = indexName,
                        IsClustered = false,
                        IsUniqued = false
                    };

                    SortedColumnInfo sclm = new SortedColumnInfo();
                    sclm.ColumnName = columnName;
                    sclm.IsAsc = true;
                    tempIndex.Columns.Add(sclm);

                    // The index is created before the checks below, and is simply dropped if
                    // either check rejects it.
                    MetadataObjectUtils.SetCurrentTableElementAutoGenerate(tempIndex);

                    //add to indexcollection in case of repaeted
                    if (!_dataTableInfo.Indexes.Contains(indexName))
                    {
                        // Any existing index whose first column is this column blocks the new one,
                        // including multi-column, unique or user-defined indexes.
                        bool hasColumnIndex = false;
                        foreach (IIndexInfo tableIndex in _dataTableInfo.Indexes.ToArray())
                        {
                            if (tableIndex.Columns.Count == 0) { continue; }

                            if (tableIndex.Columns.First().ColumnName == columnName)
                            {
                                //the table already has an index on the column: keep it
                                hasColumnIndex = true;
                                break;
                            }
                        }

                        if (!hasColumnIndex)
                        {
                            _dataTableInfo.Indexes.Add(tempIndex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 生成数据字段,本方法实现源元数据与表中不同元数据的用户自定义字段作为数据字段
        /// </summary>
        private void MaintainDataFields()
        {
            // Nothing is carried over when the entity has no stored table name or its stored table
            // has no columns.
            if (string.IsNullOrWhiteSpace(_persistentEntityInfo.TableName) || null == _persistentEntityInfo.Table || null == _persistentEntityInfo.Table.Columns || _persistentEntityInfo.Table.Columns.Count == 0) { return; }
            try
            {
                // Iterates over a copy because the stored column objects are changed and added to
                // the new table while the loop runs.
                foreach (IDataColumnInfo column in _persistentEntityInfo.Table.Columns.ToArray())
                {
                    // A stored column with no extension data at all is taken to be user-defined.
                    // It is stamped UserDefine and added unless a column with that name already
                    // exists. The stamp is written onto the stored column object itself.
                    if (column.ExtData.Count == 0)
                    {
                        if (!_dataTableInfo.Columns.ContainsKey(column.Name))
                        {
                            column.ExtData.SetValue(EXT_KEY, EXT_USERDEFINE);
                            _dataTableInfo.Columns.Add(column);
                        }
                    }

                    string extData = column.ExtData.GetValue(EXT_KEY);
                    if (string.IsNullOrWhiteSpace(extData)) { continue; }

                    if (extData.Equals(EXT_USERDEFINE))
                    {
                        //当存在一个相同的名称时不进行处理,后来者自动忽略
                        if (!_dataTableInfo.Columns.ContainsKey(column.Name))
                        {
                            _dataTableInfo.Columns.Add(column);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are rethrown as a plain Exception that names the entity's full name and
                // carries the original message.
                throw new Exception(string.Format("实体【{0}】生成自定义数据字段出错:{1}！", _persistentEntityInfo.FullName, ex.Message));
            }
        }

        /// <summary>
        /// 生成外键,本方法实现源元数据与表中不同元数据的用户自定义字段作为外键,和默认创建的1对1的外键
        /// </summary>
        private void MaintainForeignKeys()
        {
            // Nothing is carried over when the entity has no stored table name or its stored table
            // has no foreign keys.
            if (string.IsNullOrWhiteSpace(_persistentEntityInfo.TableName) || null == _persistentEntityInfo.Table || null == _persistentEntityInfo.Table.ForeignKeys || _persistentEntityInfo.Table.ForeignKeys.Count == 0) { return; }

            try
            {
                foreach (IForeignKeyInfo foreignKey in _persistentEntityInfo.Table.ForeignKeys.ToArray())
                {
                    // Incomplete stored keys, meaning no name, no master table, or a first column
                    // pair without both names, are ignored.
                    if (!ValidateForeignKeyInTact(foreignKey)) { continue; }

                    // An unmarked stored key is stamped UserDefine and added when its name is
                    // free. The check below then finds it by name, so it is not added twice.
                    if (foreignKey.ExtData.Count == 0)
                    {
                        if (!_dataTableInfo.ForeignKeys.ContainsKey(foreignKey.Name))
                        {
                            foreignKey.ExtData.SetValue(EXT_KEY, EXT_USERDEFINE);
                            _dataTableInfo.ForeignKeys.Add(foreignKey);
                        }
                    }

                    string extData = foreignKey.ExtData.GetValue(EXT_KEY);
                    if (string.IsNullOrWhiteSpace(extData)) { continue; }

                    // A stored key is left out when the new table already has a complete key with
                    // the same name or an equivalent key as defined by CompareForeignKey.
                    bool isNotInMig = true;
                    foreach (IForeignKeyInfo tempFk in _dataTableInfo.ForeignKeys)
                    {
                        if (!ValidateForeignKeyInTact(tempFk)) { continue; }

                        if (foreignKey.Name == tempFk.Name || CompareForeignKey(foreignKey, tempFk))
                        {
                            isNotInMig = false;
                            break;
                        }
                    }
                    // Only keys marked OneToOneLinkProperty or UserDefine are carried over.
                    // AutoGenerate and ManyToOneLinkProperty keys are left to be rebuilt from the
                    // relations.
                    if (isNotInMig && (extData.Equals(FK_EXT_ONETOONE) || extData.Equals(EXT_USERDEFINE)))
                    {
                        //当存在一个相同的名称时不进行处理,后来者自动忽略
                        if (!_dataTableInfo.ForeignKeys.ContainsKey(foreignKey.Name))
                        {
                            _dataTableInfo.ForeignKeys.Add(foreignKey);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("实体【{0}】生成自定义外键出错:{1}！", _persistentEntityInfo.FullName, ex.Message));
            }
        }

        /// <summary>
        /// 生成索引,本方法实现源元数据与表中不同元数据的用户自定义字段作为索引
        /// </summary>
        private void MaintainTableIndexes()
        {
            // Nothing is carried over when the entity has no stored table name or its stored table
            // has no indexes.
            if (string.IsNullOrWhiteSpace(_persistentEntityInfo.TableName) || null == _persistentEntityInfo.Table || null == _persistentEntityInfo.Table.Indexes || _persistentEntityInfo.Table.Indexes.Count == 0) { return; }

            try
            {
                foreach (IIndexInfo index in _persistentEntityInfo.Table.Indexes.ToArray())
                {
                    // Indexes without a name or with an unnamed first column are ignored.
                    if (!ValidateIndexInTact(index)) { continue; }

                    // An unmarked index counts as user-defined only if IsUserDefineIndex finds no
                    // stored foreign key starting on the same column. Otherwise it is treated as a
                    // key index and left for CreateForeignKeyIndex to rebuild.
                    if (index.ExtData.Count == 0 && IsUserDefineIndex(index, _persistentEntityInfo.Table))
                    {
                        if (!_dataTableInfo.Indexes.ContainsKey(index.Name))
                        {
                            index.ExtData.SetValue(EXT_KEY, EXT_USERDEFINE);
                            _dataTableInfo.Indexes.Add(index);
                        }
                    }

                    string extData = index.ExtData.GetValue(EXT_KEY);
                    if (string.IsNullOrWhiteSpace(extData)) { continue; }

                    // An index is left out when one with the same name or with the same flags and
                    // columns (CompareIndex) already exists.
                    bool isNotInMig = true;
                    foreach (IIndexInfo tempIndex in _dataTableInfo.Indexes)
                    {
                        if (!ValidateIndexInTact(tempIndex)) { continue; }

                        if (index.Name == tempIndex.Name || CompareIndex(index, tempIndex))
                        {
                            isNotInMig = false;
                            break;
                        }
                    }
                    if (isNotInMig && extData.Equals(EXT_USERDEFINE))
                    {
                        //当存在一个相同的名称时不进行处理,后来者自动忽略
                        if (!_dataTableInfo.Indexes.ContainsKey(index.Name))
                        {
                            _dataTableInfo.Indexes.Add(index);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are rethrown as a plain Exception with the entity's full name and the
                // original message.
                throw new Exception(string.Format("实体【{0}】生成自定义索引出错：{1}！", _persistentEntityInfo.FullName, ex.Message));
            }
        }

        /// <summary>
        /// 判断索引是否是用户自定的
        /// </summary>
        /// <param name="index">要判断的索引元数据</param>
        /// <param name="dataTable">判断的数据库表</param>
        /// <returns>布尔值</returns>
        private bool IsUserDefineIndex(IIndexInfo index, IDataTableInfo dataTable)
        {
            // With no foreign keys in the table, every index counts as user-defined. The caller
            // has already checked that the index has at least one column, which the comparison
            // below needs.
            if (dataTable.ForeignKeys.Count == 0) { return true; }

            foreach (IForeignKeyInfo fk in dataTable.ForeignKeys)
            {
                if (fk.Columns.Count == 0) { continue; }

                // Only first columns are compared: an index starting on a foreign key's first
                // column is not user-defined, whatever its other columns.
                if (fk.Columns.First().ColumnName == index.Columns.First().ColumnName)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 验证外键是否完整
        /// </summary>
        /// <param name="foreignKey">外键</param>
        /// <returns>布尔值</returns>
        private bool ValidateForeignKeyInTact(IForeignKeyInfo foreignKey)
        {
            // Only the first column pair is checked; later pairs may have blank names and the key
            // still counts as complete.
            if (string.IsNullOrWhiteSpace(foreignKey.Name)
                || string.IsNullOrWhiteSpace(foreignKey.MasterTableName)
                || foreignKey.Columns.Count == 0
                || string.IsNullOrWhiteSpace(foreignKey.Columns.First().ColumnName)
                || string.IsNullOrWhiteSpace(foreignKey.Columns.First().RefColumnName))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 判断索引信息是否完整
        /// </summary>
        /// <param name="indexObject">要判断的索引</param>
        /// <returns>布尔值</returns>
        private bool ValidateIndexInTact(IIndexInfo indexObject)
        {
            // An index is complete when it has a name and at least one column, and its first
            // column has a name.
            if (string.IsNullOrWhiteSpace(indexObject.Name)
                || indexObject.Columns.Count == 0
                || string.IsNullOrWhiteSpace(indexObject.Columns.FirstOrDefault().ColumnName))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 转化实体间的关联,包括1:1,1:M,M:1
        /// </summary>
        private void TranslateForeignKeys()
        {
            // Each link property, inherited ones included, is resolved to its relation by
            // RelationName; a relation missing from the engine stops the whole build with an
            // exception.
            foreach (ILinkPropertyInfo linkPropertyInfo in _persistentEntityInfo.GetAllLinkProperties())
            {
                // The relation is kept in the shared field because the helper methods read it
                // instead of receiving it as a parameter.
                _relationInfo = _engine.TryGetObject(linkPropertyInfo.RelationName) as RelationInfo;
                if (_relationInfo == null) throw new Exception("metadata object not exists: " + linkPropertyInfo.RelationName);

                // Relation types other than these three produce no columns or keys.
                switch (_relationInfo.RelationType)
                {
                    case RelationType.ManytoOne:
                        TranslateForeignKeysByManyToOne(linkPropertyInfo as LinkPropertyInfo);
                        break;
                    case RelationType.OnetoMany:
                        TranslateForeignKeysByOneToMany(linkPropertyInfo as LinkPropertyInfo);
                        break;
                    case RelationType.OnetoOne:
                        TranslateForeignKeysByOneToOne(linkPropertyInfo as LinkPropertyInfo);
                        break;
                }
            }
            // Stored user-defined keys are handled only after all generated keys exist, so
            // generated keys take priority on name or equivalence clashes.
            MaintainForeignKeys();
        }

        /// <summary>
        /// 转化多对一的关系
        /// </summary>
        /// <param name="linkPropertyInfo">连接属性对象</param>
        private void TranslateForeignKeysByManyToOne(LinkPropertyInfo linkPropertyInfo)
        {
            //CreateColumnAndForeginKeys
            if (string.IsNullOrWhiteSpace(_relationInfo.DestinationEntityName))
            {
                // A many-to-one link must name a destination entity, and that entity must exist in
                // the engine, or the build fails.
                throw new Exception(string.Format("属性：{0}的目标实体为空 ", linkPropertyInfo.Name));
            }
            IPersistentEntityInfo destinationEntityInfo = _engine.TryGetObject(_relationInfo.DestinationEntityName) as PersistentEntityInfo;
            if (null == destinationEntityInfo)
            {
                throw new Exception("metadata object not exists: " + _relationInfo.DestinationEntityName);
            }

            // The foreign key column goes into the current table and references the destination
            // entity's key.
            CurrentTableTranslateColumnsAndForeignKeys(linkPropertyInfo, destinationEntityInfo as PersistentEntityInfo);
        }

        /// <summary>
        /// 转化一对多的关系
        /// </summary>
        /// <param name="linkPropertyInfo">连接属性对象</param>
        private void TranslateForeignKeysByOneToMany(LinkPropertyInfo linkPropertyInfo)
        {
            // First case: the current entity, or an entity it is listed under as inherited, is the
            // "one" side. The key column then goes into the destination entity's existing table.
            if (!string.IsNullOrWhiteSpace(_relationInfo.SourceEntityName) && IsCurrentOrInheritInput(_relationInfo.SourceEntityName))
            {
                IPersistentEntityInfo destinationEntityInfo = _engine.TryGetObject(_relationInfo.DestinationEntityName) as PersistentEntityInfo;
                if (null == destinationEntityInfo)
                {
                    throw new Exception("metadata object not exists: " + _relationInfo.DestinationEntityName);
                }

                //No TableName property
                if (string.IsNullOrWhiteSpace(destinationEntityInfo.TableName)) { return; }

                //获取目标表对象数据表,如果找不到就返回不处理
                IDataTableInfo destDataTableInfo = _engine.TryGetObject(destinationEntityInfo.TableName) as IDataTableInfo;
                // The destination table must exist in the engine and must not come from a
                // referenced engine or assembly; otherwise nothing is written to it.
                if (null == destDataTableInfo || (_engine as IMetadataDesigntimeEngine).IsFromRefEngineOrRefAssembly(destinationEntityInfo.TableName)) { return; }

                // The relation must name a column; without one the destination side is skipped.
                if (null == linkPropertyInfo.Relation || string.IsNullOrWhiteSpace(linkPropertyInfo.Relation.ColumnName)) { return; }

                DestinationTableTranslateColumnsAndForeignKeys(linkPropertyInfo, destDataTableInfo as DataTableInfo);
            }

            // Second case: the current entity is the "many" side. The column and key go into the
            // current table. For a relation from an entity to itself, both cases can apply.
            if (!string.IsNullOrWhiteSpace(_relationInfo.DestinationEntityName) && IsCurrentOrInheritInput(_relationInfo.DestinationEntityName))
            {
                // Here the entity looked up is the relation's source, and it is the target of the
                // new key in the current table.
                IPersistentEntityInfo destinationEntityInfo = _engine.TryGetObject(_relationInfo.SourceEntityName) as PersistentEntityInfo;
                if (null == destinationEntityInfo)
                {
                    throw new Exception("metadata object not exists: " + _relationInfo.SourceEntityName);
                }

                CurrentTableTranslateColumnsAndForeignKeys(linkPropertyInfo, destinationEntityInfo as PersistentEntityInfo);
            }
        }

        /// <summary>
        /// 确定指定实体是否是当前实体或子实体
        /// </summary>
        /// <param name="entityName">实体名称</param>
        /// <returns>布尔值</returns>
        private bool IsCurrentOrInheritInput(string entityName)
        {
            // Returns true when the named entity is the current entity, or when the current entity
            // appears among the named entity's InheritedEntities.
            try
            {
                if (string.IsNullOrWhiteSpace(entityName)) return false;
                IPersistentEntityInfo ent = _engine.TryGetObject(entityName) as IPersistentEntityInfo;
                if (null == ent) return false;
                if (string.Compare(ent.FullName, _persistentEntityInfo.FullName) == 0) return true;
                if (ent.InheritedEntities.Any(item => _persistentEntityInfo.FullName.Equals(item.FullName))) return true;
                return false;
            }
            catch
            {
                // Any exception while checking, for example from a null InheritedEntities, gives
                // false instead of stopping the build.
                return false;
            }
        }

        /// <summary>
        /// 转化一对一的关系
        /// </summary>
        /// <param name="linkPropertyInfo">连接属性对象</param>
        private void TranslateForeignKeysByOneToOne(LinkPropertyInfo linkPropertyInfo)
        {
            //CreateColumnAndForeginKeys
            IPersistentEntityInfo destinationEntityInfo = _engine.TryGetObject(_relationInfo.DestinationEntityName) as PersistentEntityInfo;
            // A one-to-one link puts its column and key into the destination entity's stored
            // table. It needs that table to exist locally in the engine and the relation to name a
            // column; otherwise it is skipped.
            if (null == destinationEntityInfo)
            {
                throw new Exception("metadata object not exists: " + _relationInfo.DestinationEntityName);
            }

            //No TableName property
            if (string.IsNullOrWhiteSpace(destinationEntityInfo.TableName)) { return; }

            //获取目标表对象数据表,如果找不到就返回不处理
            IDataTableInfo destDataTableInfo = _engine.TryGetObject(destinationEntityInfo.TableName) as IDataTableInfo;
            if (null == destDataTableInfo || (_engine as IMetadataDesigntimeEngine).IsFromRefEngineOrRefAssembly(destinationEntityInfo.TableName)) { return; }

            if (string.IsNullOrWhiteSpace(linkPropertyInfo.Relation.ColumnName)) { return; }

            DestinationTableTranslateColumnsAndForeignKeys(linkPropertyInfo, destDataTableInfo as DataTableInfo);
        }

        /// <summary>
        /// 转化当前表的值，包括关系1:0..1和1:M+1:1
        /// </summary>
        /// <param name="linkPropertyInfo">连接属性元数据</param>
        /// <param name="destinationEntityInfo">关系指向的目标实体元数据</param>
        private void CurrentTableTranslateColumnsAndForeignKeys(LinkPropertyInfo linkPropertyInfo, PersistentEntityInfo destinationEntityInfo)
        {
            // The referenced entity must have a key naming a property, or the conversion fails
            // with an exception.
            if (null == destinationEntityInfo.EntityKey || string.IsNullOrWhiteSpace(destinationEntityInfo.EntityKey.PropertyName))
            {
                throw new Exception(string.Format("引用的元数据：{0}的主键不存在，无法进行转换！", destinationEntityInfo.FullName));
            }
            // If the key property cannot be found, no column is added, but the foreign key below
            // is still created.
            IPersistentPropertyInfo destinationKeyPropertyInfo = MetadataObjectUtils.FindPersistentProperty(destinationEntityInfo, destinationEntityInfo.EntityKey.PropertyName);

            //Columns
            if (!MetadataObjectUtils.IsExistDataColumn(_dataTableInfo, linkPropertyInfo.Relation.ColumnName))
            {
                if (null != destinationKeyPropertyInfo)
                {
                    // Column naming comes from GetColumnName. With no configured column, a
                    // many-to-one link "Customer" gives "F_CUSTOMER_ID". Type comes from the
                    // referenced key and nullability from the link.
                    string columnName = GetColumnName(linkPropertyInfo);
                    IDataColumnInfo column = GetDataColumnInfoWithExtData(columnName, destinationKeyPropertyInfo, linkPropertyInfo);

                    _dataTableInfo.Columns.Add(column);
                }
            }

            // The foreign key and its index handling run even when the column already existed.
            CurrentTableTranslateForeignKeys(linkPropertyInfo, destinationEntityInfo);
        }

        /// <summary>
        /// 转化目标表的值，包括关系1:0..1、1:M+1:1、1:M
        /// </summary>
        /// <param name="linkPropertyInfo">连接属性元数据</param>
        /// <param name="destinationDataTableInfo">关系指向的目标表元数据</param>
        private void DestinationTableTranslateColumnsAndForeignKeys(LinkPropertyInfo linkPropertyInfo, DataTableInfo destinationDataTableInfo)
        {
            // The current entity's key property supplies the column type in the destination table.
            // Without it the conversion fails with an exception.
            IPersistentPropertyInfo keyPropertyInfo = MetadataObjectUtils.FindPersistentProperty(_persistentEntityInfo, _persistentEntityInfo.EntityKey.PropertyName);
            if (null == keyPropertyInfo)
            {
                throw new Exception(string.Format("元数据：{0}的主键不存在，请先维护主键再进行操作！", _persistentEntityInfo.FullName));
            }

            //createcolumn
            string columnName = GetColumnName(linkPropertyInfo);
            // For one-to-many relations with a column mapping property, the column is named after
            // that property instead of the link.
            if (linkPropertyInfo.Relation.RelationType == RelationType.OnetoMany)
            {
                //one2many
                if (null != linkPropertyInfo.Relation.ColumnMappingProperty)
                {
                    columnName = GetColumnName(linkPropertyInfo.Relation.ColumnMappingProperty);
                }
            }

            if (!MetadataObjectUtils.IsExistDataColumn(destinationDataTableInfo, columnName))
            {
                // The mapping property, when present, supplies the column's nullability; otherwise
                // the current key property's nullability is used.
                IDataColumnInfo column = GetDataColumnInfoWithExtData(columnName, keyPropertyInfo, linkPropertyInfo.Relation.ColumnMappingProperty);

                destinationDataTableInfo.Columns.Add(column);
            }

            DestinationTableTranslateForeignKeys(linkPropertyInfo, destinationDataTableInfo);
            // The engine's destination table object is changed in place and added to the result
            // list, so callers receive it along with the current table.
            _rootMetadataObjectList.Add(destinationDataTableInfo);
        }

        /// <summary>
        /// 转化当前表外键元数据
        /// </summary>
        /// <param name="linkPropertyInfo">连接属性元数据</param>
        /// <param name="destinationEntityInfo">关系指向的目标实体元数据</param>
        private void CurrentTableTranslateForeignKeys(LinkPropertyInfo linkPropertyInfo, PersistentEntityInfo destinationEntityInfo)
        {
            //ForeignKeys
            ForeignKeyInfo fkinfo = new ForeignKeyInfo();
            // The key name is the link name converted to upper-snake form without a prefix, then
            // formatted as FK_<table>_<name>. Link "Customer" on "T_ORDER" gives
            // "FK_T_ORDER_CUSTOMER", which collapses to "FK_ORDER_CUSTOMER".
            string fkName = GetDestObjectName(linkPropertyInfo.Name, "");
            fkinfo.Name = GetTbElementName(fkName, _dataTableInfo, TbElementType.ForeighKey);
            fkinfo.IsUserDefine = linkPropertyInfo.IsUserDefine;
            fkinfo.Alias = linkPropertyInfo.Alias;
            fkinfo.Description = linkPropertyInfo.Description;
            // The link's extension data, including any creator marker, is copied onto the key
            // before the stored table's settings are merged.
            fkinfo.ExtData.Assign(linkPropertyInfo.ExtData);

            //关联关系的目标实体如果存在使用自己的表情况，取的表名为目标实体表，否则目标表
            fkinfo.MasterTableName = string.IsNullOrWhiteSpace(destinationEntityInfo.TableName) ? GetDestObjectFullName(destinationEntityInfo.FullName) : destinationEntityInfo.TableName;

            ColumnMapInfo colInfo = new ColumnMapInfo();
            // The local column name is worked out the same way as the column added in
            // CurrentTableTranslateColumnsAndForeignKeys, so both refer to the same column.
            colInfo.ColumnName = GetColumnName(linkPropertyInfo);

            // The referenced column is the destination key's stored column name, or its derived
            // "F_" name when none is stored.
            string refColumnName = "";
            if (null != destinationEntityInfo.EntityKey)
            {
                refColumnName = MetadataObjectUtils.FindPropertyColumnName(destinationEntityInfo, destinationEntityInfo.EntityKey.PropertyName);
                if (string.IsNullOrWhiteSpace(refColumnName))
                {
                    refColumnName = GetDestObjectName(destinationEntityInfo.EntityKey.PropertyName, EntityToTableBuilder.DATATABLE_DATAFIELD);
                }
            }
            colInfo.RefColumnName = refColumnName;

            fkinfo.Columns.Add(colInfo);

            //合并关联内容
            MetadataObjectUtils.MergTableElement(fkinfo, _persistentEntityInfo.Table);
            MetadataObjectUtils.SetCurrentTableElementAutoGenerate(fkinfo);

            // The key is added without a duplicate check. MaintainForeignKeys, which runs after
            // all links, is what avoids duplicates from stored keys.
            _dataTableInfo.ForeignKeys.Add(fkinfo);

            //create indexes
            if (null != linkPropertyInfo.Relation)
            {
                // For a composition relation an index is created on the key column; otherwise any
                // index on that column is removed.
                if (linkPropertyInfo.Relation.IsCompose)
                {
                    CreateForeignKeyIndex(fkinfo, _dataTableInfo);
                    return;
                }

                RemoveForeignKeyIndex(fkinfo, _dataTableInfo);
            }
        }

        /// <summary>
        /// 转化目标表外键元数据
        /// </summary>
        /// <param name="linkPropertyInfo">连接属性元数据</param>
        /// <param name="destinationDataTableInfo">根据连接属性指向的目标表元数据</param>
        private void DestinationTableTranslateForeignKeys(LinkPropertyInfo linkPropertyInfo, DataTableInfo destinationDataTableInfo)
        {
            // Only one-to-one links, and one-to-many links with a column mapping property, get a
            // key in the destination table. A one-to-many link without that property leaves the
            // key unnamed.
            if (null == linkPropertyInfo.Relation) { return; }

            ForeignKeyInfo fkinfo = new ForeignKeyInfo();
            string fkName = string.Empty;
            if (linkPropertyInfo.Relation.RelationType == RelationType.OnetoOne)
            {
                fkName = GetDestObjectName(linkPropertyInfo.Name, "");
                fkinfo.Name = GetTbElementName(fkName, destinationDataTableInfo, TbElementType.ForeighKey);
                // One-to-one keys are marked so that MaintainForeignKeys carries them over on
                // later conversions of the destination entity.
                fkinfo.ExtData.SetValue(EXT_KEY, EntityToTableBuilder.FK_EXT_ONETOONE);
            }
            else
                if (linkPropertyInfo.Relation.RelationType == RelationType.OnetoMany)
                {
                    if (null != linkPropertyInfo.Relation.ColumnMappingProperty)
                    {
                        fkName = GetDestObjectName(linkPropertyInfo.Relation.ColumnMappingProperty.Name, "");
                        fkinfo.Name = GetTbElementName(fkName, destinationDataTableInfo, TbElementType.ForeighKey);
                        fkinfo.ExtData.SetValue(EXT_KEY, EntityToTableBuilder.FK_EXT_MANYTOONE);
                    }
                }
                else
                {
                    return;
                }

            fkinfo.IsUserDefine = linkPropertyInfo.IsUserDefine;
            fkinfo.Alias = linkPropertyInfo.Alias;
            fkinfo.Description = linkPropertyInfo.Description;
            fkinfo.ExtData.Assign(linkPropertyInfo.ExtData);

            // The key points back at the current table by its full name.
            fkinfo.MasterTableName = _dataTableInfo.FullName;

            ColumnMapInfo colInfo = new ColumnMapInfo();
            if (null != linkPropertyInfo.Relation.ColumnMappingProperty)
            {
                // The local column is named after the mapping property; without one, ColumnName is
                // left unset.
                colInfo.ColumnName = GetColumnName(linkPropertyInfo.Relation.ColumnMappingProperty);
            }
            // References the current table's first primary key column, which Build created earlier
            // in TranslatePrimaryKey.
            colInfo.RefColumnName = _dataTableInfo.PrimaryKey.Columns[0].ColumnName;

            fkinfo.Columns.Add(colInfo);
            // The key is added only if no key in the destination table already has a column pair
            // with the same ColumnName and RefColumnName.
            if (!ConfirmExistForeignKey(colInfo, destinationDataTableInfo))
            {
                destinationDataTableInfo.ForeignKeys.Add(fkinfo);
            }

            //create indexes
            if (null != linkPropertyInfo.Relation)
            {
                // Index handling runs even when the key was not added. A one-to-many composition
                // gets an index, a one-to-one composition loses it, and non-composition relations
                // also lose it.
                if (linkPropertyInfo.Relation.IsCompose)
                {
                    if (linkPropertyInfo.Relation.RelationType == RelationType.OnetoOne)
                    {
                        RemoveForeignKeyIndex(fkinfo, destinationDataTableInfo);
                        return;
                    }
                    else
                    {
                        CreateForeignKeyIndex(fkinfo, destinationDataTableInfo);
                        return;
                    }
                }

                RemoveForeignKeyIndex(fkinfo, destinationDataTableInfo);
            }
        }

        /// <summary>
        /// 根据外键元数据创建对应的索引
        /// </summary>
        /// <param name="foreignKeyInfo">外键元数据</param>
        /// <param name="dataTableInfo">创建索引的表</param>
        private void CreateForeignKeyIndex(ForeignKeyInfo foreignKeyInfo, IDataTableInfo dataTableInfo)
        {
            IIndexInfo indexinfo = new IndexInfo();
            SortedColumnInfo sortCol = new SortedColumnInfo();

            // A key with no column pairs cannot be indexed and raises an exception.
            IColumnMapInfo column = foreignKeyInfo.Columns.FirstOrDefault();
            if (null == column)
            {
                throw new Exception(string.Format("外键:{0}的字段名称不存在，请检查！", foreignKeyInfo.Name));
            }

            // The conventional index name I_<column>_<table> is used so that RemoveForeignKeyIndex
            // can find the same index again by name.
            indexinfo.Name = GetTbElementName(column.ColumnName, dataTableInfo, TbElementType.Index);

            // No index is added when one with the conventional name already exists.
            if (dataTableInfo.Indexes.ContainsKey(indexinfo.Name)) { return; }

            foreach (IIndexInfo index in dataTableInfo.Indexes)
            {
                if (index.Columns.Count == 0) { continue; }

                if (!index.IsClustered && !index.IsUniqued && index.ExtData.HasExtendData(EntityToTableBuilder.EXT_KEY, EntityToTableBuilder.EXT_AUTOGENERATE)
                    && index.Columns.First().ColumnName.Equals(column.ColumnName)
                    && index.Columns.First().IsAsc)
                {
                    return;
                }
            }

            if (MetadataObjectUtils.IsExistIndex(dataTableInfo, indexinfo.Name)) { return; }

            sortCol.ColumnName = column.ColumnName;
            sortCol.IsAsc = true;
            indexinfo.IsClustered = false;
            indexinfo.IsUniqued = false;
            indexinfo.Columns.Add(sortCol);

            // The new index is merged with the current entity's stored table settings and then
            // added to the given table.
            MetadataObjectUtils.MergTableElement(indexinfo, _persistentEntityInfo.Table);
            MetadataObjectUtils.SetCurrentTableElementAutoGenerate(indexinfo);
            dataTableInfo.Indexes.Add(indexinfo);
        }

        /// <summary>
        /// 根据外键删除对应的自动生成的索引
        /// </summary>
        /// <param name="foreignKeyInfo">外键元数据</param>
        /// <param name="dataTableInfo">删除索引的表</param>
        private void RemoveForeignKeyIndex(ForeignKeyInfo foreignKeyInfo, IDataTableInfo dataTableInfo)
        {
            // A key with no column pairs raises an exception.
            IColumnMapInfo column = foreignKeyInfo.Columns.FirstOrDefault();
            if (null == column)
            {
                throw new Exception(string.Format("外键:{0}的字段名称不存在，请检查！", foreignKeyInfo.Name));
            }

            // First removes the index with the conventional name, if present.
            string indexName = GetTbElementName(column.ColumnName, dataTableInfo, TbElementType.Index);
            //按名称移除
            if (MetadataObjectUtils.IsExistIndex(dataTableInfo, indexName))
            {
                dataTableInfo.Indexes.Remove(indexName);
            }

            //按字段匹配索引
            foreach (IIndexInfo index in dataTableInfo.Indexes.ToArray())
            {
                // Then removes every complete index whose first column is the key column,
                // including user-defined, unique or multi-column ones.
                if (!ValidateIndexInTact(index)) { continue; }

                if (index.Columns.First().ColumnName == column.ColumnName)
                {
                    dataTableInfo.Indexes.Remove(index);
                }
            }
        }

        /// <summary>
        /// 清回实体的表名，避免以后在相关实体无法继续使用自己的表
        /// </summary>
        private void WriteBackPersistentEntityInfo()
        {
            //属性
            foreach (IPersistentPropertyInfo persistentProperty in _persistentEntityInfo.GetAllPersistentProperties())
            {
                // Only properties without a stored column name are filled in; existing names are
                // kept.
                if (string.IsNullOrWhiteSpace(persistentProperty.ColumnName))
                {
                    // The key property gets the primary key column name, which needs
                    // TranslatePrimaryKey to have created a primary key.
                    if (null != _persistentEntityInfo.EntityKey && persistentProperty.Name.Equals(_persistentEntityInfo.EntityKey.PropertyName))
                    {
                        persistentProperty.ColumnName = _dataTableInfo.PrimaryKey.Columns[0].ColumnName;
                    }
                    else
                    {
                        string columnName = GetColumnName(persistentProperty);
                        // The derived name is looked up in the finished table through
                        // MetadataObjectUtils.FindColumnName, and that result is what is stored.
                        string destColumnName = MetadataObjectUtils.FindColumnName(_dataTableInfo, columnName);
                        if (!string.IsNullOrWhiteSpace(columnName))
                        {
                            persistentProperty.ColumnName = destColumnName;
                        }
                    }
                }
            }

            //链接
            foreach (ILinkPropertyInfo linkProperty in _persistentEntityInfo.GetAllLinkProperties())
            {
                // Link properties without a stored column name get one from whichever table holds
                // their column.
                RelationType relationType = linkProperty.Relation.RelationType;
                if (string.IsNullOrWhiteSpace(linkProperty.ColumnName))
                {
                    IDataTableInfo dataTableInfo = null;
                    // For one-to-many links where the current entity is the destination, and for
                    // many-to-one links, the column lives in the current table.
                    if ((relationType == RelationType.OnetoMany && _persistentEntityInfo.FullName == linkProperty.Relation.DestinationEntityName) || relationType == RelationType.ManytoOne) //as OneToMany:[1._{DestinationEntity}(_persistentEntityInfo)] as ManyToOne:[*._{SourceEntity}(_persistentEntityInfo)] 
                    {
                        dataTableInfo = _dataTableInfo;
                    }
                    // as OneToOne:[*._{DestinationEntity}(_persistentEntityInfo is required)]
                    else
                        if (relationType == RelationType.OnetoOne && !linkProperty.Relation.IsBidirectional)
                        {
                            // For a non-bidirectional one-to-one link, the column lives in the
                            // destination entity's stored table, which is fetched from the engine.
                            // If the entity or table is missing, the link is left unset.
                            string destEntityName = linkProperty.Relation.DestinationEntityName;
                            if (!string.IsNullOrWhiteSpace(destEntityName))
                            {
                                IPersistentEntityInfo destEntity = _engine.TryGetObject<IPersistentEntityInfo>(destEntityName);
                                if (null != destEntity)
                                {
                                    string destTableName = destEntity.TableName;
                                    if (!string.IsNullOrWhiteSpace(destTableName))
                                    {
                                        dataTableInfo = _engine.TryGetObject<IDataTableInfo>(destTableName);
                                    }
                                }
                            }
                        }
                    if (null != dataTableInfo)
                    {
                        // The column name comes from the relation's column mapping property. A
                        // null property matches neither type check in GetColumnName, gives a blank
                        // name, and so is skipped.
                        string columnName = GetColumnName(linkProperty.Relation.ColumnMappingProperty);

                        if (!string.IsNullOrWhiteSpace(columnName))
                        {
                            linkProperty.ColumnName = MetadataObjectUtils.FindColumnName(dataTableInfo, columnName);
                        }
                    }
                }
            }

            // Entities that use their parent's table keep their TableName. Others store the built
            // table's full name, which TableName and TableNameSpace read as an explicit name on
            // the next conversion.
            if (!_persistentEntityInfo.UseParentTable)
            {
                _persistentEntityInfo.TableName = _dataTableInfo.FullName;
            }
        }

        /// <summary>
        /// 判断外键是否已经存在
        /// </summary>
        /// <param name="columnMapInfo">列信息</param>
        /// <param name="destinationDataTableInfo">目标表信息</param>
        /// <returns>布尔值</returns>
        private bool ConfirmExistForeignKey(ColumnMapInfo columnMapInfo, DataTableInfo destinationDataTableInfo)
        {
            // Checks every column pair of every key in the destination table. One pair with the
            // same local and referenced column is enough, whatever the key's name or master table.
            bool existForeignKey = false;
            Array.ForEach(destinationDataTableInfo.ForeignKeys.ToArray(), f => Array.ForEach(f.Columns.ToArray(), col =>
            {
                if (col.ColumnName.Equals(columnMapInfo.ColumnName) && col.RefColumnName.Equals(columnMapInfo.RefColumnName)) existForeignKey = true;
            }));

            return existForeignKey;
        }

        /// <summary>
        /// 获取目标对象的名称
        /// </summary>
        /// <param name="srcObjectName">源对象对象</param>
        /// <returns>目标对象名称</returns>
        private string GetDestObjectName(string srcObjectName)
        {
            // A non-blank explicit target name wins for any entity; otherwise the name is derived
            // from the entity's full name.
            string result = _destObjectName;

            if (string.IsNullOrWhiteSpace(result))
            {
                result = GetDestObjectFullName(srcObjectName);
            }
            return result;
        }

        /// <summary>
        /// 获取完全命名空间结构下的目标对象名称
        /// </summary>
        /// <param name="srcName">源名称</param>
        /// <returns>结果</returns>
        protected string GetDestObjectFullName(string srcName)
        {
            // Only the last dot segment is converted and prefixed; earlier segments are kept as
            // they are. With no project prefix code, "Sales.Order" gives "Sales.T_ORDER".
            string result = "";

            string[] names = srcName.Split(new char[] { '.' });

            foreach (string name in names)
            {
                // result holds the preceding segments plus their dots, so the lengths add up to
                // srcName's length only for the last segment. A name without dots is converted
                // whole.
                if (result.Length + name.Length == srcName.Length)
                {
                    result += GetDestObjectName(name, GetTablePrefixCode(srcName));
                }
                else
                {
                    result = result + name + ".";
                }
            }

            return result;
        }

        /// <summary>
        /// 获取表主键名称
        /// </summary>
        /// <returns>字段名称</returns>
        private string GetPrimaryKeyName()
        {
            // The default is "PK_" plus the table name. An entity that already has a stored table
            // with a named primary key keeps that name.
            string result = DATATABLE_PRIMARYKEY + TableName;
            if (!string.IsNullOrWhiteSpace(_persistentEntityInfo.TableName) && null != _persistentEntityInfo.Table && null != _persistentEntityInfo.Table.PrimaryKey && !string.IsNullOrWhiteSpace(_persistentEntityInfo.Table.PrimaryKey.Name))
            {
                result = _persistentEntityInfo.Table.PrimaryKey.Name;
            }

            // Names over 30 characters keep the "PK_" prefix and drop characters from the start of
            // the rest. A 34-character name drops 4 characters after "PK_", giving 30 characters.
            if (!string.IsNullOrWhiteSpace(result) && result.Length > 30)
            {
                string temstr = result.Substring(DATATABLE_PRIMARYKEY.Length);
                int removeLen = result.Length - 30;
                result = string.Format("{0}{1}", DATATABLE_PRIMARYKEY, temstr.Substring(removeLen));
            }

            return result;
        }

        /// <summary>
        /// 获取主键的字段名称
        /// </summary>
        /// <returns>字段名称</returns>
        private string GetPrimaryKeyFieldName()
        {
            // Uses the key property's stored column name, or its derived "F_" name when none is
            // stored.
            string columnName = MetadataObjectUtils.FindPropertyColumnName(_persistentEntityInfo, _persistentEntityInfo.EntityKey.PropertyName);
            if (string.IsNullOrWhiteSpace(columnName))
            {
                columnName = GetDestObjectName(_persistentEntityInfo.EntityKey.PropertyName, EntityToTableBuilder.DATATABLE_DATAFIELD);
            }

            if (!string.IsNullOrWhiteSpace(columnName) && columnName.Length > 30)
            {
                // Long names are cut to their first 30 characters and made unique against the
                // entity's and table's current column names.
                columnName = FormatTbElementName(columnName, GetColNameCollection());
            }

            return columnName;
        }

        /// <summary>
        /// 获取属性对应的目标字段名称
        /// </summary>
        /// <param name="propertyInfo">属性元数据</param>
        /// <returns>字段名称</returns>
        private string GetColumnName(IPropertyInfo propertyInfo)
        {
            // Returns a blank name for any property that is neither persistent nor a link.
            string columnName = "";
            if (propertyInfo is IPersistentPropertyInfo)
            {
                IPersistentPropertyInfo persistentProperty = propertyInfo as IPersistentPropertyInfo;
                // A stored column name is used as it is, with no prefix or length check.
                if (!string.IsNullOrWhiteSpace(persistentProperty.ColumnName))
                {
                    columnName = persistentProperty.ColumnName;
                }
                else
                {
                    // A derived name over 30 characters is cut to its first 30 characters, and
                    // replaced with a unique alternative if that collides with a known column
                    // name.
                    columnName = GetDestObjectName(persistentProperty.Name, DATATABLE_DATAFIELD);

                    if (!string.IsNullOrWhiteSpace(columnName) && columnName.Length > 30)
                    {
                        columnName = FormatTbElementName(columnName, GetColNameCollection());
                    }
                }
            }
            else
                if (propertyInfo is ILinkPropertyInfo)
                {
                    ILinkPropertyInfo linkProperty = propertyInfo as ILinkPropertyInfo;
                    // A column name set on the relation takes priority over any derived name.
                    if (null != linkProperty.Relation && !string.IsNullOrWhiteSpace(linkProperty.Relation.ColumnName))
                    {
                        columnName = linkProperty.Relation.ColumnName;
                    }
                    else
                    {
                        RelationType relationType = linkProperty.Relation.RelationType;
                        // Columns that hold a key of the other entity get the "_ID" suffix unless
                        // the derived name already ends with it.
                        if ((relationType == RelationType.OnetoMany && _persistentEntityInfo.FullName == linkProperty.Relation.DestinationEntityName) || relationType == RelationType.ManytoOne)  //as OneToMany:[1._{DestinationEntity}(_persistentEntityInfo)] as ManyToOne:[*._{SourceEntity}(_persistentEntityInfo)]
                        {
                            columnName = GetDestObjectName(linkProperty.Name, DATATABLE_DATAFIELD);
                            if (!columnName.EndsWith(MANYTOONE_COLUMNNAME_SUFFIX))
                            {
                                columnName += MANYTOONE_COLUMNNAME_SUFFIX;
                            }
                        }
                        //as OneToMany:[1._{LinkProperty}(!_persistentEntityInfo)] as ManyToOne:[*._{LinkProperty}(!_persistentEntityInfo)] as OneToOne:[1.{LinkProperty}]
                        else
                        {
                            // All other cases use the plain derived name, for example "F_ADDRESS"
                            // for a one-to-one link "Address".
                            columnName = GetDestObjectName(linkProperty.Name, DATATABLE_DATAFIELD);
                        }

                        if (!string.IsNullOrWhiteSpace(columnName) && columnName.Length > 30)
                        {
                            // The length limit is applied after the suffix, so the suffix can be
                            // cut off when the name is longer than 30 characters.
                            columnName = FormatTbElementName(columnName, GetColNameCollection());
                        }
                    }
                }

            return columnName;
        }

        /// <summary>
        /// 返回目标表的一个对应字段
        /// </summary>
        /// <param name="elementName">元素名称</param>
        /// <param name="dataTableInfo">所在的表</param>
        /// <param name="elementType">元素类型</param>
        /// <returns>表元素名称</returns>
        private string GetTbElementName(string elementName, IDataTableInfo dataTableInfo, TbElementType elementType)
        {
            // Returns null for a blank element name or a null table; callers then get a null key
            // or index name.
            if (string.IsNullOrWhiteSpace(elementName) || null == dataTableInfo) { return null; }

            string result = "";
            List<string> collection = new List<string>();
            switch (elementType)
            {
                case TbElementType.ForeighKey:
                    // The names to avoid for keys are every key name in the engine's tables plus
                    // the keys of this table.
                    string[] engineFks = GetEngineFkNames();
                    if (engineFks != null && engineFks.Length > 0)
                    {
                        collection.AddRange(engineFks);
                    }
                    foreach (IForeignKeyInfo foreignKey in dataTableInfo.ForeignKeys)
                    {
                        if (null == foreignKey || string.IsNullOrWhiteSpace(foreignKey.Name)) { continue; }

                        if (!collection.Contains(foreignKey.Name))
                        {
                            collection.Add(foreignKey.Name);
                        }
                    }

                    // Key names follow FK_<table>_<element>.
                    result = string.Format("{0}{1}{2}{3}", DATATABLE_FOREIGNKEY, dataTableInfo.Name, "_", elementName);
                    break;
                case TbElementType.Index:
                    // The names to avoid for indexes are every index name in the engine's tables
                    // plus the indexes of this table.
                    string[] engineIndexes = GetEngineIndexNames();
                    if (engineIndexes != null && engineIndexes.Length > 0)
                    {
                        collection.AddRange(engineIndexes);
                    }
                    foreach (IIndexInfo index in dataTableInfo.Indexes)
                    {
                        if (null == index || string.IsNullOrWhiteSpace(index.Name)) { continue; }

                        if (!collection.Contains(index.Name))
                        {
                            collection.Add(index.Name);
                        }
                    }
                    // Index names follow I_<element>_<table>, with the element first, the reverse
                    // of key names.
                    result = string.Format("{0}{1}{2}{3}", DATATABLE_INDEX, elementName, "_", dataTableInfo.Name);
                    break;
            }

            // Every "_T_" and "_F_" in the composed name becomes "_", including any in the middle
            // of the element or table name.
            result = result.Replace("_" + DATATABLE_TABLENAME, "_");
            result = result.Replace("_" + DATATABLE_DATAFIELD, "_");

            // The set of names to avoid is only used when the name exceeds 30 characters; shorter
            // names are returned even if they already exist.
            if (!string.IsNullOrWhiteSpace(result) && result.Length > 30)
            {
                result = FormatTbElementName(result, collection.ToArray());
            }
            return result;
        }

        /// <summary>
        /// 格式化与当前模块所有名称均不同的表名称
        /// </summary>
        /// <param name="tableName">原表名称</param>
        /// <returns>格式化后的结果</returns>
        private string FormatTableName(string tableName)
        {
            // The caller passes only names longer than 30 characters, so the first 30 characters
            // can always be taken here.
            string result = tableName.Substring(0, 30);

            string fullName = string.Format("{0}.{1}", _persistentEntityInfo.Namespace, result);
            // Uniqueness is checked only against a table of that name in the entity's own
            // namespace.
            if (_engine.HasObject(fullName))
            {
                var tbFullNames = (_engine as IMetadataDesigntimeEngine).GetFullNames(RootObjectType.Table);
                // Table names are kept by prefix match on the namespace, then stripped of the
                // namespace and the dot so that they compare with the short name.
                var namespaceTbFullNames = tbFullNames.Where(tbName => tbName.StartsWith(_persistentEntityInfo.Namespace)).ToArray();

                string[] tbNames = namespaceTbFullNames.Select(tbFullName => tbFullName.Remove(0, _persistentEntityInfo.Namespace.Length + 1)).ToArray();

                return ModelUtils.GetTbElementUniqueStr(tbNames, result);
            }
            else
                return result;
        }

        /// <summary>
        /// 格式化数据库对象名称
        /// </summary>
        /// <param name="elementName">数据库对象名称，不能超过30个字符</param>
        /// <param name="elementNameCollection">名称空间数组(不含命名空间的名称)</param>
        /// <returns>经过名称空间判断的结果</returns>
        private string FormatTbElementName(string elementName, string[] elementNameCollection)
        {
            // Returns null for a blank name or a missing set of names to avoid.
            if (string.IsNullOrWhiteSpace(elementName) || null == elementNameCollection) { return null; }

            // Keeps the first 30 characters, unlike GetPrimaryKeyName, which keeps the end.
            string result = elementName.Length > 30 ? elementName.Substring(0, 30) : elementName;
            // Only an exact match in the set triggers ModelUtils.GetTbElementUniqueStr; otherwise
            // the cut name is returned.
            if (elementNameCollection.Any(item => item.Equals(result)))
            {
                return ModelUtils.GetTbElementUniqueStr(elementNameCollection, result);
            }

            return result;
        }

        /// <summary>
        /// 返回实体的字段名称集合
        /// </summary>
        /// <returns>字段名称数组</returns>
        private string[] GetColNameCollection()
        {
            //in1.entity
            IEnumerable<string> columnCollection = _persistentEntityInfo.GetAllPersistentProperties().Where(item => !string.IsNullOrWhiteSpace(item.ColumnName)).Select(item => item.ColumnName);

            //in2.entity
            columnCollection = columnCollection.Union(_persistentEntityInfo.GetAllLinkProperties().Where(item => !string.IsNullOrWhiteSpace(item.ColumnName)).Select(item => item.ColumnName));

            //in datatable
            columnCollection = columnCollection.Union(_dataTableInfo.Columns.Where(item => !string.IsNullOrWhiteSpace(item.Name)).Select(item => item.Name));

            // Combines stored column names of persistent and link properties with the current
            // table's column names; Union removes duplicates.
            return columnCollection.ToArray();
        }

        /// <summary>
        /// 获取表的外键名称集合
        /// </summary>
        /// <param name="dataTableInfo">表</param>
        /// <returns>结果</returns>
        private string[] GetFKeyNameCollection(IDataTableInfo dataTableInfo)
        {
            // Returns the key names of the given table in collection order.
            return dataTableInfo.ForeignKeys.Select(item => item.Name).ToArray();
        }

        /// <summary>
        /// 获取当前引擎中所有的外键名称
        /// </summary>
        /// <returns>外键名称字符串数组</returns>
        private string[] GetEngineFkNames()
        {
            // Visits every table in the engine and collects each distinct foreign key name once.
            try
            {
                IList<string> resultCollection = new List<string>();
                _engine.VisitObjects((IRootMetadataObject obj, ref bool cancel) =>
                {
                    // Only tables of the concrete DataTableInfo type are examined.
                    DataTableInfo table = obj as DataTableInfo;
                    if (null != table && table.ForeignKeys.Count > 0)
                    {
                        foreach (IForeignKeyInfo fk in table.ForeignKeys)
                        {
                            if (!resultCollection.Contains(fk.Name))
                            {
                                resultCollection.Add(fk.Name);
                            }
                        }
                    }
                }, RootObjectType.Table);


                return resultCollection.ToArray();
            }
            catch (Exception)
            {

            }
            // Any exception during the visit gives null, which GetTbElementName treats as having
            // no engine-wide names.
            return null;
        }

        /// <summary>
        /// 获取当前引擎中所有的索引名称
        /// </summary>
        /// <returns>索引名称字符串数组</returns>
        private string[] GetEngineIndexNames()
        {
            // Visits every table in the engine and collects each distinct index name once.
            try
            {
                IList<string> resultCollection = new List<string>();
                _engine.VisitObjects((IRootMetadataObject obj, ref bool cancel) =>
                {
                    DataTableInfo table = obj as DataTableInfo;
                    if (null != table && table.Indexes.Count > 0)
                    {
                        foreach (IndexInfo ind in table.Indexes)
                        {
                            if (!resultCollection.Contains(ind.Name))
                            {
                                resultCollection.Add(ind.Name);
                            }
                        }
                    }
                }, RootObjectType.Table);


                return resultCollection.ToArray();
            }
            catch (Exception)
            {

            }
            // Any exception during the visit gives null, and only the current table's index names
            // are then checked.
            return null;
        }
        #endregion
    }
}
