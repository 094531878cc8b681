/*
 * Builds a table model from a live SQL Server table over the IDbConnection it is given, which must
 * already be open because every step runs ExecuteReader. BuildBasicInfo copies the constructor
 * arguments, BuildColumns reads INFORMATION_SCHEMA and also creates the primary key,
 * BuildForeignKeys calls sp_fkeys, and BuildIndexes calls sp_helpindex; the base class's Build
 * runs them in that order. Owner serves as the schema name in every query, and NameSpace becomes
 * the model's namespace and the prefix of referenced master table names.
 */
using System;
using System.Linq;
using System.Data;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.Table;

namespace VALRELIO.Studio.Metadata.Model.Builder
{
    /// <summary>
    /// SQLServer数据表构造器
    /// </summary>
    public class SQLServerTableBuilder : TableBuilderBase
    {
        #region 字段、属性及构造函数

        private string NameSpace
        {
            get;
            set;
        }

        private string TableName
        {
            get;
            set;
        }

        private string Owner
        {
            get;
            set;
        }

        private IDbConnection Connection
        {
            get;
            set;
        }

        /// <summary>
        /// Only stores its arguments; no database work happens until Build.
        /// </summary>
        public SQLServerTableBuilder(string nameSpace
                                    , string tableName
                                    , string owner
                                    , IDbConnection connection)
        {
            this.NameSpace = nameSpace;
            this.TableName = tableName;
            this.Owner = owner;
            this.Connection = connection;
        }

        #endregion

        #region 构造基本信息

        /// <summary>
        /// The model name and the database table name are both the plain table name, and the
        /// version is a fixed string.
        /// </summary>
        protected override void BuildBasicInfo()
        {
            //构造基本信息
            TableInfo.Name = TableName;
            TableInfo.Namespace = NameSpace;
            TableInfo.DbTableName = TableName;
            TableInfo.SysVersion = "1.0.0.0";
        }

        #endregion

        #region 构造列

        /// <summary>
        /// Gets one result row per column and constraint the column takes part in, because the
        /// query left-joins key usage. A column in both the primary key and a foreign key appears
        /// twice, and a column in no constraint appears once with a null CONSTRAINT_TYPE. Every row
        /// builds a full column and records primary key membership, but only the first row per
        /// column name is added.
        /// </summary>
        protected override void BuildColumns()
        {
            // Counts primary key columns only, giving each one its OrderNo in result order,
            // starting from 0.
            int i = 0;
            IDbCommand cmd = GetColumnCommand(TableName, Owner);
            using (IDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    IDataColumnInfo column = new DataColumnInfo();

                    column.Name = reader["COLUMN_NAME"].ToString();
                    column.DbType = TranslateDbType(reader["DATA_TYPE"].ToString());
                    // COLUMN_LENGTH is the character length, or the numeric precision when there
                    // is none; it is ignored for text, ntext and binary types.
                    if (reader["COLUMN_LENGTH"] != DBNull.Value
                        && column.DbType != DbType.LONGVARCHAR
                        && column.DbType != DbType.LONGNVARCHAR
                        && column.DbType != DbType.VARBINARY
                            )
                    {
                        var columnLength = int.Parse(reader["COLUMN_LENGTH"].ToString());
                        // SQL Server reports -1 for (max) types: nvarchar(max) becomes 2000,
                        // varchar(max) becomes 4000, and any other negative length left becomes 0.
                        // Example: an int column has no character length but precision 10, so its
                        // Length is 10.
                        if (column.DbType == DbType.NVARCHAR && columnLength == -1) columnLength = 2000;
                        if (column.DbType == DbType.VARCHAR && columnLength == -1) columnLength = 4000;
                        if (column.DbType == DbType.NCHAR && columnLength == -1) columnLength = 2000;
                        if (columnLength < 0) columnLength = 0;
                        column.Length = columnLength;
                    }
                    if (reader["COLUMN_SCALE"] != DBNull.Value)
                    {
                        column.Scale = int.Parse(reader["COLUMN_SCALE"].ToString());
                    }
                    // A numeric column whose Length is still 0 at this point gets length 12 and
                    // scale 2.
                    if (column.DbType == DbType.DECIMAL && column.Length == 0)
                    {
                        column.Length = 12;
                        column.Scale = 2;
                    }
                    // Only the exact text NO gives a non-nullable column.
                    column.IsNullable = reader["IS_NULLABLE"].ToString() != "NO";
                    if (reader["COLUMN_DEFAULT"] != DBNull.Value)
                    {
                        column.DefaultValue = CalcColumnDefaultValue(reader["COLUMN_DEFAULT"].ToString());
                    }

                    // The key is always named "id" and is created at the first key column met; key
                    // columns are ascending and ordered by arrival.
                    if (reader["CONSTRAINT_TYPE"] != DBNull.Value
                        && reader["CONSTRAINT_TYPE"].ToString() == "PRIMARY KEY")
                    {
                        //检测该数据表是否存在主键
                        if (TableInfo.PrimaryKey == null)
                        {
                            TableInfo.PrimaryKey = new PrimaryKeyInfo();
                            TableInfo.PrimaryKey.Name = "id";
                        }

                        SortedColumnInfo sortedColumnInfo = new SortedColumnInfo();
                        sortedColumnInfo.Name = column.Name;
                        sortedColumnInfo.ColumnName = column.Name;
                        sortedColumnInfo.IsAsc = true;
                        sortedColumnInfo.OrderNo = i++;

                        TableInfo.PrimaryKey.Columns.Add(sortedColumnInfo);
                    }

                    // Skips a repeated row for a column name already in the collection, so the
                    // values from that column's first row win.
                    if (!TableInfo.Columns.Contains(column.Name))
                    {
                        TableInfo.Columns.Add(column);
                    }
                }
            }
        }

        /// <summary>
        /// 计算列的默认值
        /// </summary>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        private static string CalcColumnDefaultValue(string defaultValue)
        {
            // Strips the outer parentheses SQL Server wraps around defaults, then the N prefix of
            // a Unicode literal, then one level of quotes. Example: "(N'abc')" gives "N'abc'",
            // then "'abc'", then "abc"; "(getdate())" gives "getdate()".
            defaultValue = TrimPairChar(defaultValue,'(',')');
            if (defaultValue.StartsWith("N'"))
            {
                defaultValue = defaultValue.Substring(1);
            }
            defaultValue =  TrimPairChar(defaultValue, '\'', '\'');
            return defaultValue;
        }

        /// <summary>
        /// Counts the leading startChar characters that are matched by endChar at the mirrored
        /// position from the end, and removes that many from each side. Example: "((0))" matches at
        /// indices 0 and 1, so pairCount is 1 and Substring(2, 1) returns "0".
        /// </summary>
        private static string TrimPairChar(string defaultValue, char startChar, char endChar)
        {
            char[] chars = defaultValue.ToCharArray();
            int pairCount = -1;
            for (int i = 0; i < chars.Length; i++)
            {
                // The loop stops at the first position that is not a matching pair. In "((a)",
                // index 0 pairs '(' with ')', but index 1 compares '(' with 'a' and stops, so one
                // pair is stripped, giving "(a".
                if (chars[i] == startChar && chars[chars.Length - i - 1] == endChar)
                {
                    pairCount = i;
                }
                else
                {
                    break;
                }
            }
            if (pairCount != -1)
            {
                // Stripping is skipped when it would leave nothing, so "()" comes back unchanged.
                if (pairCount < defaultValue.Length - 1 && (pairCount + 1) * 2 < defaultValue.Length)
                {
                    defaultValue = defaultValue.Substring(pairCount + 1, defaultValue.Length - (pairCount + 1) * 2);
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// 翻译SQLServer中的数据库类型到公共类型
        /// </summary>
        /// <param name="sqlServerDbType"></param>
        /// <returns></returns>
        private DbType TranslateDbType(string sqlServerDbType)
        {
            // Case-insensitive mapping onto the model's coarse types: every integer, exact and
            // approximate numeric becomes DECIMAL, and uniqueidentifier is stored as VARCHAR. Any
            // type not listed, for example xml or datetime2, throws and aborts the whole Build.
            switch (sqlServerDbType.ToUpperInvariant())
            {
                case "BIGINT":
                case "INT":
                case "SMALLINT":
                case "TINYINT":
                case "DECIMAL":
                case "NUMERIC":
                case "MONEY":
                case "SMALLMONEY":
                case "FLOAT":
                case "REAL":
                    return DbType.DECIMAL;
                case "BIT":
                    return DbType.BOOLEAN;
                case "DATE":
                case "DATETIME":
                case "SMALLDATETIME":
                    return DbType.DATETIME;
                case "CHAR":
                case "VARCHAR":
                case "UNIQUEIDENTIFIER":
                    return DbType.VARCHAR;
                case "NCHAR":
                case "NVARCHAR":
                    return DbType.NVARCHAR;
                case "TEXT":
                    return DbType.LONGVARCHAR;
                case "NTEXT":
                    return DbType.LONGNVARCHAR;
                case "BINARY":
                case "VARBINARY":
                case "IMAGE":
                    return DbType.VARBINARY;
                default:
                    throw new Exception(string.Format("不支持的数据库类型: {0}", sqlServerDbType));
            }
        }

        #endregion

        #region 构造键

        /// <summary>
        /// sp_fkeys, given only the foreign-key table and owner, returns one row per column of each
        /// foreign key declared on this table. Rows sharing an FK_NAME are gathered into one key,
        /// whose columns follow the row order.
        /// </summary>
        protected override void BuildForeignKeys()
        {
            //获取外键, uses sp_fkeys
            IDbCommand cmd = GetForeignKeyCommand(null, null, TableName, Owner);

            using (IDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    string fkName = reader["FK_NAME"].ToString();
                    // A linear search by name finds the key created by an earlier row of the same
                    // constraint.
                    IForeignKeyInfo foreignKeyInfo = TableInfo.ForeignKeys.Where(info => info.Name == fkName).FirstOrDefault();
                    if (foreignKeyInfo == null)
                    {
                        foreignKeyInfo = new ForeignKeyInfo();
                        foreignKeyInfo.Name = fkName;
                        // The master table is named within this builder's NameSpace, so NameSpace
                        // "App" with PKTABLE_NAME "Customer" gives "App.Customer".
                        foreignKeyInfo.MasterTableName = NameSpace + "." + reader["PKTABLE_NAME"].ToString();

                        TableInfo.ForeignKeys.Add(foreignKeyInfo);
                    }

                    IColumnMapInfo columnMap = new ColumnMapInfo();
                    // Name and ColumnName both hold the local column; RefColumnName is the
                    // referenced column in the master table.
                    columnMap.Name = reader["FKCOLUMN_NAME"].ToString();
                    columnMap.ColumnName = reader["FKCOLUMN_NAME"].ToString();
                    columnMap.RefColumnName = reader["PKCOLUMN_NAME"].ToString();
                    foreignKeyInfo.Columns.Add(columnMap);
                }
            }
        }

        /// <summary>
        /// sp_helpindex returns each index with its name, a description containing words such as
        /// clustered, nonclustered, unique and primary key, and a comma-separated key list.
        /// </summary>
        protected override void BuildIndexes()
        {
            //获取索引, uses sp_helpindex
            IDbCommand cmd = GetIndexCommand(Owner, TableName);

            using (IDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    string description = reader["index_description"].ToString().ToUpper();

                    bool isUniqued = description.IndexOf("UNIQUE") >= 0;
                    // Tested by the absence of NONCLUSTERED, because CLUSTERED is a substring of
                    // it and would match both kinds.
                    bool isClustered = description.IndexOf("NONCLUSTERED") < 0;

                    //如果是唯一索引且为主键，则不添加索引
                    //主键的索引不需要添加
                    if (isUniqued
                        && description.IndexOf("PRIMARY KEY") >= 0)
                    {
                        // The primary key index is left out because BuildColumns has already
                        // recorded the key.
                        continue;
                    }

                    IIndexInfo indexInfo = new IndexInfo();
                    indexInfo.Name = reader["index_name"].ToString();
                    indexInfo.IsClustered = isClustered;
                    indexInfo.IsUniqued = isUniqued;
                    String indexKeys = reader["index_keys"].ToString();
                    int count = 0;

                    // Example: index_keys "OrderDate(-), CustomerId" gives OrderDate descending
                    // with OrderNo 0 and CustomerId ascending with OrderNo 1; the "(-)" suffix
                    // marks a descending key.
                    foreach (string indexKey in indexKeys.Split(','))
                    {
                        string columnName = indexKey.Trim();

                        SortedColumnInfo sortedColumnInfo = new SortedColumnInfo();

                        if (columnName.EndsWith("(-)"))
                        {
                            sortedColumnInfo.IsAsc = false;
                            columnName = columnName.Replace("(-)", "");
                        }
                        else
                        {
                            sortedColumnInfo.IsAsc = true;
                        }

                        sortedColumnInfo.Name = columnName;
                        sortedColumnInfo.ColumnName = columnName;
                        sortedColumnInfo.OrderNo = count++;
                        indexInfo.Columns.Add(sortedColumnInfo);
                    }

                    TableInfo.Indexes.Add(indexInfo);
                }
            }
        }

        #endregion

        #region 快速生成IDbCommand

        /// <summary>
        /// Parameterised query for one schema and table, where 128 matches the length of SQL Server
        /// object names. COLUMN_LENGTH and COLUMN_SCALE are the aliases that BuildColumns reads.
        /// </summary>
        private IDbCommand GetColumnCommand(string table, string owner)
        {
            IDbCommand cmd = Connection.CreateCommand();
            cmd.CommandText = @"SELECT c.TABLE_CATALOG, c.TABLE_SCHEMA, c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE, c.IS_NULLABLE, tc.CONSTRAINT_TYPE, tc.CONSTRAINT_NAME,
                c.COLUMN_DEFAULT, ISNULL(c.CHARACTER_MAXIMUM_LENGTH, c.NUMERIC_PRECISION) as COLUMN_LENGTH, c.NUMERIC_SCALE as COLUMN_SCALE
                FROM INFORMATION_SCHEMA.COLUMNS c
                LEFT OUTER JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE kcu
                ON c.TABLE_CATALOG = kcu.TABLE_CATALOG AND c.TABLE_SCHEMA = kcu.TABLE_SCHEMA AND c.TABLE_NAME = kcu.TABLE_NAME AND c.COLUMN_NAME = kcu.COLUMN_NAME
                LEFT OUTER JOIN INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc ON kcu.CONSTRAINT_NAME=tc.CONSTRAINT_NAME AND kcu.CONSTRAINT_SCHEMA=tc.CONSTRAINT_SCHEMA
                WHERE c.TABLE_SCHEMA = @schema AND c.TABLE_NAME = @table";

            IDbDataParameter parameter = cmd.CreateParameter();
            parameter.DbType = System.Data.DbType.String;
            parameter.ParameterName = "@schema";
            parameter.Size = 128;
            parameter.Value = owner;
            cmd.Parameters.Add(parameter);

            parameter = cmd.CreateParameter();
            parameter.DbType = System.Data.DbType.String;
            parameter.ParameterName = "@table";
            parameter.Size = 128;
            parameter.Value = table;
            cmd.Parameters.Add(parameter);

            return cmd;
        }

        /// <summary>
        /// Null pkTable and pkOwner put no limit on the referenced table, so the call returns every
        /// key declared on the given foreign-key table.
        /// </summary>
        private IDbCommand GetForeignKeyCommand(string pkTable, string pkOwner, string fkTable, string fkOwner)
        {
            IDbCommand cmd = Connection.CreateCommand();
            cmd.CommandText = "sp_fkeys";
            cmd.CommandType = System.Data.CommandType.StoredProcedure;

            IDbDataParameter parameter = cmd.CreateParameter();
            parameter.DbType = System.Data.DbType.String;
            parameter.ParameterName = "@pktable_name";
            parameter.Size = 128;
            parameter.Value = pkTable;
            cmd.Parameters.Add(parameter);

            parameter = cmd.CreateParameter();
            parameter.DbType = System.Data.DbType.String;
            parameter.ParameterName = "@pktable_owner";
            parameter.Size = 128;
            parameter.Value = pkOwner;
            cmd.Parameters.Add(parameter);

            parameter = cmd.CreateParameter();
            parameter.DbType = System.Data.DbType.String;
            parameter.ParameterName = "@fktable_name";
            parameter.Size = 128;
            parameter.Value = fkTable;
            cmd.Parameters.Add(parameter);

            parameter = cmd.CreateParameter();
            parameter.DbType = System.Data.DbType.String;
            parameter.ParameterName = "@fktable_owner";
            parameter.Size = 128;
            parameter.Value = fkOwner;
            cmd.Parameters.Add(parameter);

            return cmd;
        }

        private IDbCommand GetIndexCommand(string owner, string table)
        {
            IDbCommand cmd = Connection.CreateCommand();
            cmd.CommandText = "sp_helpindex";
            cmd.CommandType = System.Data.CommandType.StoredProcedure;

            IDbDataParameter parameter = cmd.CreateParameter();
            parameter.DbType = System.Data.DbType.String;
            parameter.ParameterName = "@objname";
            parameter.Size = 128;
            // sp_helpindex takes a single object name, so schema and table are joined as
            // "owner.table", for example "dbo.Orders".
            parameter.Value = string.Format("{0}.{1}", owner, table);
            cmd.Parameters.Add(parameter);

            return cmd;
        }
        #endregion
    }
}
