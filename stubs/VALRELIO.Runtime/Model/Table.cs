/*
 * Stand-in for the runtime metadata framework's table, query and page models
 * (VALRELIO.Runtime.Metadata.Model.Table, .Query, .UI, .BizComponent), which can't be had here:
 * tables with columns, primary key, foreign keys and indexes; queries with their joins; pages with
 * their data context. Only the members the studio library uses.
 */
using System.Collections.Generic;

namespace VALRELIO.Runtime.Metadata.Model.Table
{
    public interface ISortedColumnInfo : IMetadataObject
    {
        string ColumnName { get; }
        bool IsAsc { get; }
    }

    public interface IColumnMapInfo : IMetadataObject
    {
        string ColumnName { get; set; }
        string RefColumnName { get; set; }
    }

    public interface IDataColumnInfo : IMetadataObject
    {
        DbType DbType { get; set; }
        int Length { get; set; }
        int Scale { get; set; }
        bool IsNullable { get; set; }
        bool IsMultilingual { get; set; }
        string DefaultValue { get; set; }
        BasicDataType BasicDataType { get; }
    }

    public interface IPrimaryKeyInfo : IMetadataObject
    {
        MetadataList<ISortedColumnInfo> Columns { get; }
    }

    public interface IIndexInfo : IMetadataObject
    {
        MetadataList<ISortedColumnInfo> Columns { get; }
        bool IsClustered { get; set; }
        bool IsUniqued { get; set; }
    }

    public interface IForeignKeyInfo : IMetadataObject
    {
        MetadataList<IColumnMapInfo> Columns { get; }
        string MasterTableName { get; set; }
    }

    public interface IDataTableInfo : IRootMetadataObject
    {
        string DbTableName { get; set; }
        MetadataList<IDataColumnInfo> Columns { get; }
        MetadataList<IForeignKeyInfo> ForeignKeys { get; }
        MetadataList<IIndexInfo> Indexes { get; }
        IPrimaryKeyInfo PrimaryKey { get; set; }
    }

    public class SortedColumnInfo : AbstractMetadataObject, ISortedColumnInfo
    {
        private string columnName;
        private bool isAsc;
        private int orderNo;

        public string ColumnName { get { return columnName; } set { columnName = value; } }
        public bool IsAsc { get { return isAsc; } set { isAsc = value; } }
        public int OrderNo { get { return orderNo; } set { orderNo = value; } }
    }

    public class ColumnMapInfo : AbstractMetadataObject, IColumnMapInfo
    {
        private string columnName;
        private string refColumnName;

        public string ColumnName { get { return columnName; } set { columnName = value; } }
        public string RefColumnName { get { return refColumnName; } set { refColumnName = value; } }
    }

    public class DataColumnInfo : AbstractMetadataObject, IDataColumnInfo
    {
        private DbType dbType;
        private int length;
        private int scale;
        private bool isNullable;
        private bool isMultilingual;
        private string defaultValue;

        public DbType DbType { get { return dbType; } set { dbType = value; } }
        public int Length { get { return length; } set { length = value; } }
        public int Scale { get { return scale; } set { scale = value; } }
        public bool IsNullable { get { return isNullable; } set { isNullable = value; } }
        public bool IsMultilingual { get { return isMultilingual; } set { isMultilingual = value; } }
        public string DefaultValue { get { return defaultValue; } set { defaultValue = value; } }

        public BasicDataType BasicDataType
        {
            get
            {
                switch (dbType)
                {
                    case DbType.DECIMAL: return BasicDataType.Decimal;
                    case DbType.BOOLEAN: return BasicDataType.Boolean;
                    case DbType.DATETIME: return BasicDataType.DateTime;
                    case DbType.VARBINARY: return BasicDataType.Binary;
                    default: return BasicDataType.String;
                }
            }
        }
    }

    public class PrimaryKeyInfo : AbstractMetadataObject, IPrimaryKeyInfo
    {
        private MetadataList<ISortedColumnInfo> columns;

        public PrimaryKeyInfo()
        {
            columns = new MetadataList<ISortedColumnInfo>(this, "Columns");
        }

        public MetadataList<ISortedColumnInfo> Columns { get { return columns; } }
    }

    public class IndexInfo : AbstractMetadataObject, IIndexInfo
    {
        private bool isClustered;
        private bool isUniqued;
        private MetadataList<ISortedColumnInfo> columns;

        public IndexInfo()
        {
            columns = new MetadataList<ISortedColumnInfo>(this, "Columns");
        }

        public bool IsClustered { get { return isClustered; } set { isClustered = value; } }
        public bool IsUniqued { get { return isUniqued; } set { isUniqued = value; } }
        public MetadataList<ISortedColumnInfo> Columns { get { return columns; } }
    }

    public class ForeignKeyInfo : AbstractMetadataObject, IForeignKeyInfo
    {
        private string masterTableName;
        private MetadataList<IColumnMapInfo> columns;

        public ForeignKeyInfo()
        {
            columns = new MetadataList<IColumnMapInfo>(this, "Columns");
        }

        public string MasterTableName { get { return masterTableName; } set { SetValue(ref masterTableName, value, "MasterTableName"); } }
        public MetadataList<IColumnMapInfo> Columns { get { return columns; } }
    }

    public class DataTableInfo : AbstractRootMetadataObject, IDataTableInfo
    {
        private string dbTableName;
        private MetadataList<IDataColumnInfo> columns;
        private PrimaryKeyInfo primaryKey;
        private MetadataList<IForeignKeyInfo> foreignKeys;
        private MetadataList<IIndexInfo> indexes;

        public DataTableInfo()
        {
            columns = new MetadataList<IDataColumnInfo>(this, "Columns");
            foreignKeys = new MetadataList<IForeignKeyInfo>(this, "ForeignKeys");
            indexes = new MetadataList<IIndexInfo>(this, "Indexes");
        }

        public override RootObjectType ObjectType { get { return RootObjectType.Table; } }

        public string DbTableName { get { return dbTableName; } set { SetValue(ref dbTableName, value, "DbTableName"); } }
        public MetadataList<IDataColumnInfo> Columns { get { return columns; } }
        public IPrimaryKeyInfo PrimaryKey { get { return primaryKey; } set { primaryKey = Adopt((PrimaryKeyInfo)value, "PrimaryKey"); } }
        public MetadataList<IForeignKeyInfo> ForeignKeys { get { return foreignKeys; } }
        public MetadataList<IIndexInfo> Indexes { get { return indexes; } }
    }
}

namespace VALRELIO.Runtime.Metadata.Model.Query
{
    public interface IJoinInfo
    {
        string EntityName { get; }
        string ObjectPath { get; }
        IEnumerable<IJoinInfo> SubJoins { get; }
    }

    public interface IQueryEntityInfo : IRootMetadataObject
    {
        string EntityName { get; }
        IEnumerable<IJoinInfo> Joins { get; }
    }

    public class JoinInfo : AbstractMetadataObject, IJoinInfo
    {
        private string entityName;
        private NoKeyNotifierList<JoinInfo> subJoins;

        public JoinInfo()
        {
            subJoins = new NoKeyNotifierList<JoinInfo>(this, "SubJoins");
        }

        public string EntityName { get { return entityName; } set { SetValue(ref entityName, value, "EntityName"); } }
        public IEnumerable<IJoinInfo> SubJoins { get { return subJoins; } }
    }

    public class QueryEntityInfo : AbstractRootMetadataObject, IQueryEntityInfo
    {
        private string entityName;
        private NoKeyNotifierList<JoinInfo> joins;

        public QueryEntityInfo()
        {
            joins = new NoKeyNotifierList<JoinInfo>(this, "Joins");
        }

        public override RootObjectType ObjectType { get { return RootObjectType.Query; } }

        public string EntityName { get { return entityName; } set { SetValue(ref entityName, value, "EntityName"); } }
        public IEnumerable<IJoinInfo> Joins { get { return joins; } }
    }
}

namespace VALRELIO.Runtime.Metadata.Model.UI
{
    public interface IDataItem
    {
        DataType DataType { get; }
        IEnumerable<IDataItem> Items { get; }
        IEnumerable<IDataFieldInfo> Fields { get; }
    }

    public interface IDataFieldInfo
    {
        DataType DataType { get; }
        IDataItem DataItem { get; }
    }

    public interface IPageInfo : IRootMetadataObject
    {
        IEnumerable<IDataItem> DataContext { get; }
    }

    public class DataItem : AbstractMetadataObject, IDataItem
    {
        private DataType dataType;
        private NoKeyNotifierList<DataItem> items;
        private NoKeyNotifierList<DataFieldInfo> fields;

        public DataItem()
        {
            items = new NoKeyNotifierList<DataItem>(this, "Items");
            fields = new NoKeyNotifierList<DataFieldInfo>(this, "Fields");
        }

        public DataType DataType { get { return dataType; } set { dataType = Adopt(value, "DataType"); } }
        public IEnumerable<IDataItem> Items { get { return items; } }
        public IEnumerable<IDataFieldInfo> Fields { get { return fields; } }
    }

    public class DataFieldInfo : AbstractMetadataObject, IDataFieldInfo
    {
        private DataType dataType;
        private DataItem dataItem;

        public DataType DataType { get { return dataType; } set { dataType = Adopt(value, "DataType"); } }
        public IDataItem DataItem { get { return dataItem; } set { dataItem = Adopt((DataItem)value, "DataItem"); } }
    }

    public class PageInfo : AbstractRootMetadataObject, IPageInfo
    {
        private NoKeyNotifierList<DataItem> dataContext;

        public PageInfo()
        {
            dataContext = new NoKeyNotifierList<DataItem>(this, "DataContext");
        }

        public override RootObjectType ObjectType { get { return RootObjectType.Page; } }

        public IEnumerable<IDataItem> DataContext { get { return dataContext; } }
    }
}

namespace VALRELIO.Runtime.Metadata.Model.BizComponent
{
    public interface IBizComponentInfo
    {
    }
}
