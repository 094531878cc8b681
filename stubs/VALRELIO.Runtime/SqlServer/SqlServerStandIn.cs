/*
 * A plain stand-in for a SQL Server connection, since SQL Server can't be had here. Its catalog
 * (columns with their key usage, foreign keys, indexes) is filled in code, and its commands answer
 * only the three calls SQLServerTableBuilder makes: its INFORMATION_SCHEMA.COLUMNS query, sp_fkeys
 * and sp_helpindex, each from the catalog, filtered by the parameters given, in the row shapes SQL
 * Server returns. Names compare case-insensitively, as under SQL Server's default collation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace VALRELIO.Stubs.SqlServer
{
    /// <summary>
    /// The tables of one database as the stand-in connection reports them.
    /// </summary>
    public class SqlServerCatalog
    {
        private readonly List<ColumnEntry> _columns = new List<ColumnEntry>();
        private readonly List<KeyUsageEntry> _keyUsages = new List<KeyUsageEntry>();
        private readonly List<ForeignKeyEntry> _foreignKeys = new List<ForeignKeyEntry>();
        private readonly List<IndexEntry> _indexes = new List<IndexEntry>();

        /// <summary>
        /// The database name is the catalog (qualifier) column of every answer.
        /// </summary>
        public SqlServerCatalog(string databaseName)
        {
            this.DatabaseName = databaseName;
        }

        public string DatabaseName
        {
            get;
            private set;
        }

        /// <summary>
        /// Adds a column in table order, with its INFORMATION_SCHEMA.COLUMNS values; -1 as
        /// characterMaximumLength stands for (max), and a null columnDefault for no default.
        /// </summary>
        public void AddColumn(string schema, string table, string column, string dataType, bool isNullable
                            , int? characterMaximumLength, int? numericPrecision, int? numericScale
                            , string columnDefault)
        {
            _columns.Add(new ColumnEntry
            {
                Schema = schema, Table = table, Name = column, DataType = dataType, IsNullable = isNullable,
                CharacterMaximumLength = characterMaximumLength, NumericPrecision = numericPrecision,
                NumericScale = numericScale, Default = columnDefault
            });
        }

        /// <summary>
        /// Records that a column belongs to a PRIMARY KEY or UNIQUE constraint, one call per
        /// column in key order. Foreign key usage comes from AddForeignKey.
        /// </summary>
        public void AddKeyUsage(string schema, string table, string column, string constraintName, string constraintType)
        {
            if (constraintType != "PRIMARY KEY" && constraintType != "UNIQUE")
            {
                throw new ArgumentException("Expected PRIMARY KEY or UNIQUE; foreign keys are added by AddForeignKey.", "constraintType");
            }
            _keyUsages.Add(new KeyUsageEntry
            {
                Schema = schema, Table = table, Column = column, ConstraintName = constraintName, ConstraintType = constraintType
            });
        }

        /// <summary>
        /// Adds one column pair of a foreign key, one call per column in key order; the foreign key
        /// column's FOREIGN KEY usage is recorded with it.
        /// </summary>
        public void AddForeignKey(string fkName, string fkSchema, string fkTable, string fkColumn
                                , string pkSchema, string pkTable, string pkColumn)
        {
            int keySeq = _foreignKeys.Count(fk => Same(fk.Schema, fkSchema) && Same(fk.Name, fkName)) + 1;
            _foreignKeys.Add(new ForeignKeyEntry
            {
                Name = fkName, Schema = fkSchema, Table = fkTable, Column = fkColumn,
                PkSchema = pkSchema, PkTable = pkTable, PkColumn = pkColumn, KeySeq = (short)keySeq
            });
            _keyUsages.Add(new KeyUsageEntry
            {
                Schema = fkSchema, Table = fkTable, Column = fkColumn, ConstraintName = fkName, ConstraintType = "FOREIGN KEY"
            });
        }

        /// <summary>
        /// Adds an index with sp_helpindex's texts, e.g. description "nonclustered located on
        /// PRIMARY" and keys "OrderDate(-), CustomerId".
        /// </summary>
        public void AddIndex(string schema, string table, string indexName, string description, string keys)
        {
            _indexes.Add(new IndexEntry
            {
                Schema = schema, Table = table, Name = indexName, Description = description, Keys = keys
            });
        }

        /// <summary>
        /// The builder's INFORMATION_SCHEMA.COLUMNS query: a row per column and key usage, or one
        /// row with null constraint values for a column in no key. A null schema or table matches
        /// nothing, as "= NULL" does.
        /// </summary>
        internal DataTable SelectColumns(string schema, string table)
        {
            DataTable result = NewTable(new[] { "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "COLUMN_NAME", "DATA_TYPE", "IS_NULLABLE", "CONSTRAINT_TYPE", "CONSTRAINT_NAME", "COLUMN_DEFAULT" }, typeof(string));
            result.Columns.Add("COLUMN_LENGTH", typeof(int));
            result.Columns.Add("COLUMN_SCALE", typeof(int));

            foreach (ColumnEntry column in _columns.Where(c => Same(c.Schema, schema) && Same(c.Table, table)))
            {
                List<KeyUsageEntry> usages = _keyUsages
                    .Where(k => Same(k.Schema, column.Schema) && Same(k.Table, column.Table) && Same(k.Column, column.Name))
                    .ToList();
                if (usages.Count == 0)
                {
                    usages.Add(new KeyUsageEntry());
                }
                foreach (KeyUsageEntry usage in usages)
                {
                    result.Rows.Add(DatabaseName, column.Schema, column.Table, column.Name, column.DataType
                                    , column.IsNullable ? "YES" : "NO", OrNull(usage.ConstraintType), OrNull(usage.ConstraintName)
                                    , OrNull(column.Default), OrNull(column.CharacterMaximumLength ?? column.NumericPrecision)
                                    , OrNull(column.NumericScale));
                }
            }
            return result;
        }

        /// <summary>
        /// sp_fkeys: a row per foreign key column, limited by each name given (a null one limits
        /// nothing), ordered by foreign key owner, table and KEY_SEQ. The catalog holds no
        /// referential actions, so every key reports SQL Server's default, 1 (NO ACTION).
        /// </summary>
        internal DataTable FKeys(string pkTableName, string pkTableOwner, string fkTableName, string fkTableOwner)
        {
            DataTable result = NewTable(new[] { "PKTABLE_QUALIFIER", "PKTABLE_OWNER", "PKTABLE_NAME", "PKCOLUMN_NAME", "FKTABLE_QUALIFIER", "FKTABLE_OWNER", "FKTABLE_NAME", "FKCOLUMN_NAME" }, typeof(string));
            foreach (string name in new[] { "KEY_SEQ", "UPDATE_RULE", "DELETE_RULE" })
            {
                result.Columns.Add(name, typeof(short));
            }
            result.Columns.Add("FK_NAME", typeof(string));
            result.Columns.Add("PK_NAME", typeof(string));
            result.Columns.Add("DEFERRABILITY", typeof(short));

            IEnumerable<ForeignKeyEntry> keys = _foreignKeys
                .Where(fk => Matches(fk.PkTable, pkTableName) && Matches(fk.PkSchema, pkTableOwner)
                          && Matches(fk.Table, fkTableName) && Matches(fk.Schema, fkTableOwner))
                .OrderBy(fk => fk.Schema, StringComparer.OrdinalIgnoreCase)
                .ThenBy(fk => fk.Table, StringComparer.OrdinalIgnoreCase)
                .ThenBy(fk => fk.KeySeq);
            foreach (ForeignKeyEntry fk in keys)
            {
                // PK_NAME is the key of the referenced column, a primary key before a unique one.
                KeyUsageEntry pk = _keyUsages
                    .Where(k => Same(k.Schema, fk.PkSchema) && Same(k.Table, fk.PkTable) && Same(k.Column, fk.PkColumn)
                             && k.ConstraintType != "FOREIGN KEY")
                    .OrderBy(k => k.ConstraintType == "PRIMARY KEY" ? 0 : 1)
                    .FirstOrDefault();
                result.Rows.Add(DatabaseName, fk.PkSchema, fk.PkTable, fk.PkColumn, DatabaseName, fk.Schema, fk.Table, fk.Column
                                , fk.KeySeq, (short)1, (short)1, fk.Name, pk == null ? (object)DBNull.Value : pk.ConstraintName
                                , (short)7);
            }
            return result;
        }

        /// <summary>
        /// sp_helpindex for an "owner.table" name: a row per index of that table. A table the
        /// catalog has no columns for does not exist, and SQL Server raises an error for it.
        /// </summary>
        internal DataTable HelpIndex(string objectName)
        {
            objectName = objectName ?? string.Empty;
            int dot = objectName.IndexOf('.');
            string schema = dot < 0 ? string.Empty : objectName.Substring(0, dot);
            string table = objectName.Substring(dot + 1);
            if (!_columns.Any(c => Same(c.Schema, schema) && Same(c.Table, table)))
            {
                throw new InvalidOperationException(string.Format(
                    "The object '{0}' does not exist in database '{1}' or is invalid for this operation.", objectName, DatabaseName));
            }

            DataTable result = NewTable(new[] { "index_name", "index_description", "index_keys" }, typeof(string));
            foreach (IndexEntry index in _indexes.Where(i => Same(i.Schema, schema) && Same(i.Table, table)))
            {
                result.Rows.Add(index.Name, index.Description, index.Keys);
            }
            return result;
        }

        private static DataTable NewTable(string[] columnNames, Type type)
        {
            DataTable table = new DataTable();
            foreach (string name in columnNames)
            {
                table.Columns.Add(name, type);
            }
            return table;
        }

        private static object OrNull(object value)
        {
            return value ?? DBNull.Value;
        }

        private static bool Same(string value, string wanted)
        {
            return wanted != null && string.Equals(value, wanted, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Matches(string value, string filter)
        {
            return filter == null || Same(value, filter);
        }

        private class ColumnEntry
        {
            public string Schema, Table, Name, DataType, Default;
            public bool IsNullable;
            public int? CharacterMaximumLength, NumericPrecision, NumericScale;
        }

        private class KeyUsageEntry
        {
            public string Schema, Table, Column, ConstraintName, ConstraintType;
        }

        private class ForeignKeyEntry
        {
            public string Name, Schema, Table, Column, PkSchema, PkTable, PkColumn;
            public short KeySeq;
        }

        private class IndexEntry
        {
            public string Schema, Table, Name, Description, Keys;
        }
    }

    /// <summary>
    /// A connection over a catalog; commands run only while it is open.
    /// </summary>
    public class SqlServerStandInConnection : IDbConnection
    {
        public SqlServerStandInConnection(SqlServerCatalog catalog)
        {
            this.Catalog = catalog;
            this.State = ConnectionState.Closed;
        }

        public SqlServerCatalog Catalog
        {
            get;
            private set;
        }

        public string ConnectionString
        {
            get;
            set;
        }

        public int ConnectionTimeout
        {
            get { throw new NotSupportedException(); }
        }

        public string Database
        {
            get { return Catalog.DatabaseName; }
        }

        public ConnectionState State
        {
            get;
            private set;
        }

        public void Open()
        {
            State = ConnectionState.Open;
        }

        public void Close()
        {
            State = ConnectionState.Closed;
        }

        public IDbCommand CreateCommand()
        {
            return new SqlServerStandInCommand(this);
        }

        public IDbTransaction BeginTransaction()
        {
            throw new NotSupportedException();
        }

        public IDbTransaction BeginTransaction(IsolationLevel il)
        {
            throw new NotSupportedException();
        }

        public void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        public void Dispose()
        {
            Close();
        }
    }

    /// <summary>
    /// A command that answers from its connection's catalog: the stored procedures sp_fkeys and
    /// sp_helpindex, or a text command selecting from INFORMATION_SCHEMA.COLUMNS.
    /// </summary>
    public class SqlServerStandInCommand : IDbCommand
    {
        private readonly SqlServerStandInParameterCollection _parameters = new SqlServerStandInParameterCollection();

        public SqlServerStandInCommand(SqlServerStandInConnection connection)
        {
            this.Connection = connection;
            this.CommandType = CommandType.Text;
        }

        public IDbConnection Connection
        {
            get;
            set;
        }

        public IDbTransaction Transaction
        {
            get;
            set;
        }

        public string CommandText
        {
            get;
            set;
        }

        public int CommandTimeout
        {
            get;
            set;
        }

        public CommandType CommandType
        {
            get;
            set;
        }

        public IDataParameterCollection Parameters
        {
            get { return _parameters; }
        }

        public UpdateRowSource UpdatedRowSource
        {
            get;
            set;
        }

        public IDbDataParameter CreateParameter()
        {
            return new SqlServerStandInParameter();
        }

        public IDataReader ExecuteReader()
        {
            SqlServerStandInConnection connection = Connection as SqlServerStandInConnection;
            if (connection == null || connection.State != ConnectionState.Open)
            {
                throw new InvalidOperationException("ExecuteReader requires an open and available Connection.");
            }

            string text = (CommandText ?? string.Empty).Trim();
            DataTable result;
            if (CommandType == CommandType.StoredProcedure && string.Equals(text, "sp_fkeys", StringComparison.OrdinalIgnoreCase))
            {
                result = connection.Catalog.FKeys(ParameterText("@pktable_name"), ParameterText("@pktable_owner")
                                                , ParameterText("@fktable_name"), ParameterText("@fktable_owner"));
            }
            else if (CommandType == CommandType.StoredProcedure && string.Equals(text, "sp_helpindex", StringComparison.OrdinalIgnoreCase))
            {
                result = connection.Catalog.HelpIndex(ParameterText("@objname"));
            }
            else if (CommandType == CommandType.Text && text.IndexOf("INFORMATION_SCHEMA.COLUMNS", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                result = connection.Catalog.SelectColumns(ParameterText("@schema"), ParameterText("@table"));
            }
            else
            {
                throw new NotSupportedException("The SQL Server stand-in answers only sp_fkeys, sp_helpindex and the INFORMATION_SCHEMA.COLUMNS query.");
            }
            return result.CreateDataReader();
        }

        public IDataReader ExecuteReader(CommandBehavior behavior)
        {
            throw new NotSupportedException();
        }

        public int ExecuteNonQuery()
        {
            throw new NotSupportedException();
        }

        public object ExecuteScalar()
        {
            throw new NotSupportedException();
        }

        public void Cancel()
        {
            throw new NotSupportedException();
        }

        public void Prepare()
        {
            throw new NotSupportedException();
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The value of the named parameter as text, or null when it is missing, null or DBNull.
        /// </summary>
        private string ParameterText(string parameterName)
        {
            int index = _parameters.IndexOf(parameterName);
            if (index < 0)
            {
                return null;
            }
            object value = ((IDataParameter)_parameters[index]).Value;
            return value == null || value == DBNull.Value ? null : value.ToString();
        }
    }

    /// <summary>
    /// The parameters of a command; names match with or without the leading @, ignoring case.
    /// </summary>
    public class SqlServerStandInParameterCollection : ArrayList, IDataParameterCollection
    {
        object IDataParameterCollection.this[string parameterName]
        {
            get { return this[IndexOfExisting(parameterName)]; }
            set { this[IndexOfExisting(parameterName)] = value; }
        }

        public bool Contains(string parameterName)
        {
            return IndexOf(parameterName) >= 0;
        }

        public int IndexOf(string parameterName)
        {
            for (int i = 0; i < Count; i++)
            {
                if (string.Equals((((IDataParameter)this[i]).ParameterName ?? string.Empty).TrimStart('@'), parameterName.TrimStart('@')
                                  , StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        public void RemoveAt(string parameterName)
        {
            RemoveAt(IndexOfExisting(parameterName));
        }

        private int IndexOfExisting(string parameterName)
        {
            int index = IndexOf(parameterName);
            if (index < 0)
            {
                throw new IndexOutOfRangeException(string.Format("No parameter named {0}.", parameterName));
            }
            return index;
        }
    }

    /// <summary>
    /// A command parameter that holds what it is given.
    /// </summary>
    public class SqlServerStandInParameter : IDbDataParameter
    {
        public SqlServerStandInParameter()
        {
            this.Direction = ParameterDirection.Input;
            this.SourceVersion = DataRowVersion.Current;
        }

        public System.Data.DbType DbType
        {
            get;
            set;
        }

        public ParameterDirection Direction
        {
            get;
            set;
        }

        public bool IsNullable
        {
            get;
            set;
        }

        public string ParameterName
        {
            get;
            set;
        }

        public string SourceColumn
        {
            get;
            set;
        }

        public DataRowVersion SourceVersion
        {
            get;
            set;
        }

        public object Value
        {
            get;
            set;
        }

        public byte Precision
        {
            get;
            set;
        }

        public byte Scale
        {
            get;
            set;
        }

        public int Size
        {
            get;
            set;
        }
    }
}
