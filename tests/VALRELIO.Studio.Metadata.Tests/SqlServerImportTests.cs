/*
 * Checks how SQLServerTableBuilder turns SQL Server catalog rows into an IDataTableInfo. Each test
 * fills a fresh SqlServerCatalog for table dbo.T with columns, keys and indexes, opens a
 * connection over it and builds the table. The asserts cover the name and namespace, type and
 * length mapping, defaults, primary and foreign keys, and indexes read from their text
 * descriptions.
 */
using System;
using System.Linq;
using VALRELIO.Runtime.Metadata.Model.Table;
using VALRELIO.Studio.Metadata.Model.Builder;
using VALRELIO.Stubs.SqlServer;
using Xunit;

namespace VALRELIO.Studio.Metadata.Tests
{
    public class SqlServerImportTests
    {
        /// <summary>
        /// The database name, Shop, becomes the namespace of the built table and of foreign-key
        /// master tables, as in Shop.T and Shop.T_CLIENT; the schema dbo does not appear in them.
        /// </summary>
        readonly SqlServerCatalog catalog = new SqlServerCatalog("Shop");

        // length: precision if a scale is given, else character length
        void Column(string column, string type, int? length = null, int? scale = null, string def = null, bool nullable = false)
        {
            // With a scale, length goes into the precision slot and character length is null;
            // without a scale it is the character length. For example, Column("C", "decimal", 18,
            // 4) passes null, 18, 4.
            catalog.AddColumn("dbo", "T", column, type, nullable, scale == null ? length : null, scale == null ? null : length, scale, def);
        }

        IDataTableInfo Build()
        {
            var connection = new SqlServerStandInConnection(catalog);
            connection.Open();
            return new SQLServerTableBuilder("Shop", "T", "dbo", connection).Build();
        }

        [Fact]
        public void ImportsATable()
        {
            Column("F_ID", "bigint", 19, 0);
            Column("F_CLIENT_ID", "bigint", 19, 0, nullable: true);
            catalog.AddKeyUsage("dbo", "T", "F_ID", "PK_T", "PRIMARY KEY");
            catalog.AddForeignKey("FK_T", "dbo", "T", "F_CLIENT_ID", "dbo", "T_CLIENT", "F_ID");
            catalog.AddIndex("dbo", "T", "I_T", "nonclustered located on PRIMARY", "F_CLIENT_ID");

            var table = Build();

            Assert.Equal("Shop.T T F_ID", $"{table.FullName} {table.DbTableName} {table.PrimaryKey.Columns.Single().ColumnName}");
            Assert.Equal("F_ID False, F_CLIENT_ID True", string.Join(", ", table.Columns.Select(c => $"{c.Name} {c.IsNullable}")));
            Assert.Equal("Shop.T_CLIENT I_T", $"{table.ForeignKeys.Single().MasterTableName} {table.Indexes.Single().Name}");
        }

        [Fact]
        public void MapsTypesAndLengths()
        {
            // numeric with no precision is expected to become DECIMAL 12 2, and uniqueidentifier
            // to become VARCHAR 0.
            Column("B", "numeric");
            Column("C", "decimal", 18, 4);
            Column("D", "bit");
            Column("E", "date");
            Column("F", "uniqueidentifier");
            Column("G", "nchar", 5);
            // -1 is the length SQL Server reports for (max) types. nvarchar(max) and varchar(max)
            // map to NVARCHAR 2000 and VARCHAR 4000, while text and ntext map to the long types.
            Column("H", "nvarchar", -1);
            Column("I", "varchar", -1);
            Column("J", "text", 2147483647);
            Column("K", "ntext", 1073741823);
            Column("L", "varbinary", -1);
            Column("M", "money", 19, 4);

            Assert.Equal("DECIMAL 12 2, DECIMAL 18 4, BOOLEAN 0 0, DATETIME 0 0, VARCHAR 0 0, NVARCHAR 5 0, "
                + "NVARCHAR 2000 0, VARCHAR 4000 0, LONGVARCHAR 0 0, LONGNVARCHAR 0 0, VARBINARY 0 0, DECIMAL 19 4",
                string.Join(", ", Build().Columns.Select(c => $"{c.DbType} {c.Length} {c.Scale}")));
        }

        [Fact]
        public void StripsParenthesesNAndQuotesFromDefaults()
        {
            Column("A", "int", def: "((0))");
            Column("B", "nvarchar", def: "(N'abc')");
            Column("C", "datetime", def: "(getdate())");
            Column("D", "int");

            // Only the outer parentheses, an N prefix and the quotes are removed: ((0)) gives 0,
            // (N'abc') gives abc, and (getdate()) gives getdate(). A column without a default gets
            // null.
            Assert.Equal(new[] { "0", "abc", "getdate()", null }, Build().Columns.Select(c => c.DefaultValue));
        }

        [Fact]
        public void AddsAColumnInTwoConstraintsOnceAndToTheKey()
        {
            Column("A", "int");
            Column("B", "int");
            // A's foreign key row comes before its primary key row.
            catalog.AddForeignKey("FK_A", "dbo", "T", "A", "dbo", "T_ORDER", "F_ID");
            // A is in both a foreign key and the primary key, yet it is listed once among the
            // columns. Key columns get OrderNo by position, so A is 0 and B is 1.
            catalog.AddKeyUsage("dbo", "T", "A", "PK_T", "PRIMARY KEY");
            catalog.AddKeyUsage("dbo", "T", "B", "PK_T", "PRIMARY KEY");

            var table = Build();

            Assert.Equal(new[] { "A", "B" }, table.Columns.Select(c => c.Name));
            Assert.Equal(new[] { "A 0", "B 1" }, table.PrimaryKey.Columns.Cast<SortedColumnInfo>().Select(c => $"{c.ColumnName} {c.OrderNo}"));
        }

        [Fact]
        public void GroupsForeignKeyRowsByName()
        {
            Column("A1", "int");
            // sp_fkeys orders by KEY_SEQ: the keys' rows interleave.
            catalog.AddForeignKey("FK_A", "dbo", "T", "A1", "dbo", "T_A", "K1");
            // Rows with the same constraint name join one key, so FK_A holds A1=K1 and A2=K2 in
            // row order.
            catalog.AddForeignKey("FK_A", "dbo", "T", "A2", "dbo", "T_A", "K2");
            catalog.AddForeignKey("FK_B", "dbo", "T", "B1", "dbo", "T_B", "K1");

            Assert.Equal(new[] { "FK_A Shop.T_A A1=K1 A2=K2", "FK_B Shop.T_B B1=K1" }, Build().ForeignKeys
                .Select(k => $"{k.Name} {k.MasterTableName}" + string.Concat(k.Columns.Select(c => $" {c.ColumnName}={c.RefColumnName}"))));
        }

        [Fact]
        public void DescribesIndexesAndLeavesOutThePrimaryKeyIndex()
        {
            Column("A", "int");
            catalog.AddIndex("dbo", "T", "PK_T", "clustered, unique, primary key located on PRIMARY", "A");
            catalog.AddIndex("dbo", "T", "UK_T", "nonclustered, unique, unique key located on PRIMARY", "B");
            // "(-)" after a column marks it descending, and OrderNo is its position in the list.
            // The PK_T index, described as a primary key, is left out.
            catalog.AddIndex("dbo", "T", "I_T", "clustered located on PRIMARY", "B(-), A");

            // "nonclustered" gives clustered=False even though the text contains "clustered".
            Assert.Equal(new[] { "UK_T unique=True clustered=False B+0", "I_T unique=False clustered=True B-0 A+1" },
                Build().Indexes.Select(i => $"{i.Name} unique={i.IsUniqued} clustered={i.IsClustered}"
                + string.Concat(i.Columns.Cast<SortedColumnInfo>().Select(c => $" {c.ColumnName}{(c.IsAsc ? "+" : "-")}{c.OrderNo}"))));
        }

        [Fact]
        public void UnknownTypeThrows()
        {
            Column("A", "xml");

            // Assert.Throws requires exactly Exception, so a derived exception type would fail
            // this test.
            Assert.Throws<Exception>(() => Build());
        }
    }
}
