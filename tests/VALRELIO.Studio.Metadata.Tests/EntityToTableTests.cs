/*
 * Checks the converter that ModelConverterFactory gives for Entity to Table. It covers the names
 * of tables, columns, keys and indexes, the 30-character cut, the host's prefix code, the relation
 * kinds, entities sharing one table, and keeping the user's own parts of an existing table. xUnit
 * makes a new instance for each test, so each test has its own engine over Sample.Root and its own
 * PrefixService. The constructor registers that service, so the converter's prefix comes from
 * whatever Code holds. The helpers add entities and relations straight into the engine before
 * Convert asks the converter for tables.
 */
using System;
using System.Linq;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.Entity;
using VALRELIO.Runtime.Metadata.Model.Table;
using VALRELIO.Studio.Extensibility.Service;
using VALRELIO.Studio.Metadata.Engine;
using VALRELIO.Studio.Metadata.Model.Converter;
using VALRELIO.Studio.Metadata.Service;
using Xunit;
using DataType = VALRELIO.Runtime.Metadata.Model.DataType;

namespace VALRELIO.Studio.Metadata.Tests
{
    /// <summary>The host's table prefix service, as the studio registers it.</summary>
    class PrefixService : IStudioMetadataConvertService
    {
        /// <summary>
        /// Code is the answer to GetProjectPrefixCode and stays null unless a test sets it.
        /// AskedFor keeps the full name of the last request.
        /// </summary>
        public string Code, AskedFor;
        public string GetProjectPrefixCode(string fullName) { AskedFor = fullName; return Code; }
    }

    public class EntityToTableTests
    {
        readonly PrefixService prefix = new PrefixService();
        readonly IMetadataDesigntimeEngine engine = MetadataDesigntimeEngineFactory.GetEngine(Sample.Root, Sample.Namespace);

        public EntityToTableTests()
        {
            // RegisterService keys by the type argument, so each new instance replaces the
            // previous test's PrefixService in the static registry.
            StudioServiceManager.RegisterService<IStudioMetadataConvertService>(prefix);
        }

        IDataTableInfo[] Convert(string name, params string[] names)
        {
            // The entity is passed as a one-item array. With no names, null is passed and the
            // converter chooses table names itself; the results are cast to tables.
            return ModelConverterFactory.GetConverter(RootObjectType.Entity, RootObjectType.Table)
                .Convert(engine, new[] { engine.TryGetObject(name) }, names.Length > 0 ? names : null).Cast<IDataTableInfo>().ToArray();
        }

        static PersistentPropertyInfo Prop(string name, DbType type, int length, bool index = false)
        {
            // Every property built here has a String data type; only the column's DbType, Length
            // and CreateIndex differ.
            return new PersistentPropertyInfo { Name = name, DataType = new DataType(BasicDataType.String), DbType = type, Length = length, CreateIndex = index };
        }

        PersistentEntityInfo Entity(string name, params IPropertyInfo[] properties)
        {
            // Each entity has key "id" over property Id, a DECIMAL column of length 19. Because it
            // is added to the engine, Convert can find it as Demo.Sales.<name>.
            var entity = new PersistentEntityInfo { Name = name, Namespace = "Demo.Sales", EntityKey = new EntityKeyInfo { Name = "id", PropertyName = "Id" } };
            entity.Properties.Add(Prop("Id", DbType.DECIMAL, 19));
            foreach (var property in properties) entity.Properties.Add(property);
            engine.AddObject(entity);
            return entity;
        }

        static LinkPropertyInfo Link(string name, string relation)
        {
            // The relation is named by its full name, so the Relation helper must be given the
            // same short name.
            return new LinkPropertyInfo { Name = name, RelationName = "Demo.Sales." + relation };
        }

        void Relation(string name, RelationType type, string source, string destination, string destinationProperty, string column = null, bool compose = false)
        {
            // No SourcePropertyName is set here; DestinationPropertyName and the optional
            // ColumnName and IsCompose are what the relation tests vary.
            engine.AddObject(new RelationInfo { Name = name, Namespace = "Demo.Sales", RelationType = type, SourceEntityName = "Demo.Sales." + source,
                DestinationEntityName = "Demo.Sales." + destination, DestinationPropertyName = destinationProperty, ColumnName = column, IsCompose = compose });
        }

        static string Fk(IForeignKeyInfo fk)
        {
            // Renders a key as "name -> master column=ref,...". For example, FK_X with master
            // Demo.Tables.T_CUSTOMER and one pair F_CUSTOMER_ID/F_ID gives "FK_X ->
            // Demo.Tables.T_CUSTOMER F_CUSTOMER_ID=F_ID".
            return fk.Name + " -> " + fk.MasterTableName + " " + string.Join(",", fk.Columns.Select(c => c.ColumnName + "=" + c.RefColumnName));
        }

        [Fact]
        public void ConvertsTheSampleOrderIntoItsTable()
        {
            var order = Convert("Demo.Sales.Order").Single();

            Assert.Equal("Demo.Tables.T_ORDER", order.FullName);
            // The key column comes first, then the property columns, with the link column
            // F_CUSTOMER_ID last.
            Assert.Equal(new[] { "F_ID", "F_ORDER_DATE", "F_AMOUNT", "F_CUSTOMER_ID" }, order.Columns.Select(c => c.Name));
            var amount = order.Columns["F_AMOUNT"];
            // F_AMOUNT is DECIMAL with length 12, scale 2 and no nulls.
            Assert.Equal(new object[] { DbType.DECIMAL, 12, 2, false }, new object[] { amount.DbType, amount.Length, amount.Scale, amount.IsNullable });
            Assert.Equal("PK_T_ORDER F_ID", order.PrimaryKey.Name + " " + order.PrimaryKey.Columns.Single().ColumnName);
            // This key keeps the name FK_T_ORDER_CUSTOMER. When T_ORDER's keys are cleared first,
            // as in the one-to-many test, the conversion names it FK_ORDER_CUSTOMER instead, so
            // the existing key over the same columns keeps its own name.
            Assert.Equal("FK_T_ORDER_CUSTOMER -> Demo.Tables.T_CUSTOMER F_CUSTOMER_ID=F_ID", Fk(order.ForeignKeys.Single()));
            Assert.Empty(order.Indexes); // the old key index goes: the relation is not a composition
            Assert.Equal("Order table", order.Alias.English());
            Assert.Equal("Order data", order.Description.English());
        }

        [Fact]
        public void NamesANewEntitysTableColumnsKeyAndIndexAndWritesTheTableNameBack()
        {
            var invoice = Entity("SalesInvoice", Prop("InvoiceNo", DbType.VARCHAR, 20, index: true));

            var table = Convert("Demo.Sales.SalesInvoice").Single();

            // With no TableName set, the name is built in the entity's namespace as T_ plus the
            // upper snake case of the name: SalesInvoice gives T_SALES_INVOICE.
            Assert.Equal("Demo.Sales.T_SALES_INVOICE", table.FullName);
            Assert.Equal(new[] { "F_ID", "F_INVOICE_NO" }, table.Columns.Select(c => c.Name));
            Assert.Equal("PK_T_SALES_INVOICE", table.PrimaryKey.Name);
            // The index name is I_, then the column without F_, then the table without T_:
            // F_INVOICE_NO on T_SALES_INVOICE gives I_INVOICE_NO_SALES_INVOICE.
            Assert.Equal("I_INVOICE_NO_SALES_INVOICE", table.Indexes.Single().Name);
            // The conversion writes the table's full name and the column names back onto the
            // entity and its properties.
            Assert.Equal("Demo.Sales.T_SALES_INVOICE", invoice.TableName);
            Assert.Equal("F_INVOICE_NO", ((IPersistentPropertyInfo)invoice.Properties["InvoiceNo"]).ColumnName);
            Entity("SalesOrder").Namespace = "Demo.Order"; // a namespace segment that ends the entity's name
            // The entity was renamed after AddObject, and the engine re-keys it, so it is found as
            // Demo.Order.SalesOrder. The table keeps the full T_SALES_ORDER.
            Assert.Equal("Demo.Order.T_SALES_ORDER", Convert("Demo.Order.SalesOrder").Single().FullName);
        }

        [Fact]
        public void NamesGivenNameTheTables()
        {
            Entity("Receipt"); // a name given stays with its entity for later conversions

            // The given name is used as it is, without a second T_, in the entity's namespace.
            Assert.Equal("Demo.Sales.T_BILL", Convert("Demo.Sales.Receipt", "T_BILL").Single().FullName);
        }

        [Fact]
        public void StaticNamesAreUpperSnakeCase()
        {
            Assert.Equal("T_SALES_ORDER_LINE", EntityToTableBuilder.EntityNameToTableName("SalesOrderLine"));
            // A run of capitals counts as one word before the next capital-lowercase word, so
            // HTMLText gives HTML_TEXT. An all-capital CODE stays one word.
            Assert.Equal("F_HTML_TEXT", EntityToTableBuilder.PropertyNameToColumnName("HTMLText"));
            Assert.Equal("F_CODE", EntityToTableBuilder.PropertyNameToColumnName("CODE"));
        }

        [Fact]
        public void TheHostsPrefixCodeFollowsT()
        {
            // Code is set before the conversion, so GetProjectPrefixCode answers CRM.
            prefix.Code = "CRM";
            Entity("SalesInvoice");

            // The prefix comes right after T_: T_ plus CRM_ plus SALES_INVOICE.
            Assert.Equal("Demo.Sales.T_CRM_SALES_INVOICE", Convert("Demo.Sales.SalesInvoice").Single().FullName);
            // The service is asked with the entity's full name, not the table's.
            Assert.Equal("Demo.Sales.SalesInvoice", prefix.AskedFor);
        }

        [Fact]
        public void NamesLongerThan30AreCut()
        {
            Entity("CustomerLoyaltyProgrammeMembershipCard", Prop("AVeryLongPropertyNameThatGoesOn", DbType.VARCHAR, 10));

            var table = Convert("Demo.Sales.CustomerLoyaltyProgrammeMembershipCard").Single();

            // The built name is cut to its first 30 characters:
            // T_CUSTOMER_LOYALTY_PROGRAMME_MEMBERSHIP_CARD becomes T_CUSTOMER_LOYALTY_PROGRAMME_M.
            Assert.Equal("T_CUSTOMER_LOYALTY_PROGRAMME_M", table.Name);
            // Columns[1] is the property's column, since F_ID comes first.
            // F_A_VERY_LONG_PROPERTY_NAME_THAT_GOES_ON is cut to 30 characters in the same way.
            Assert.Equal("F_A_VERY_LONG_PROPERTY_NAME_TH", table.Columns[1].Name);
            // PK_ plus the 30-character table name would be 33 characters, so the key name is cut
            // to 30 as well.
            Assert.Equal(30, table.PrimaryKey.Name.Length);
        }

        [Fact]
        public void ACutTableNameIsMadeUniqueInItsNamespace()
        {
            // A table already holds the cut name in Demo.Sales, so the new one clashes with it.
            engine.AddObject(new DataTableInfo { Name = "T_CUSTOMER_LOYALTY_PROGRAMME_M", Namespace = "Demo.Sales" });
            Entity("CustomerLoyaltyProgrammeMembershipCard");

            // On a clash, the last character of the cut name becomes a number and the name stays
            // at 30 characters: ..._M turns into ..._1.
            Assert.Equal("T_CUSTOMER_LOYALTY_PROGRAMME_1", Convert("Demo.Sales.CustomerLoyaltyProgrammeMembershipCard").Single().Name);
        }

        [Fact]
        public void ManyToOneGivesAnIdColumnAKeyAndForACompositionAnIndex()
        {
            // compose: true makes the relation a composition, which is what adds the index checked
            // below.
            Relation("R_Invoice_Customer", RelationType.ManytoOne, "SalesInvoice", "Customer", "Id", compose: true);
            Entity("SalesInvoice", Link("Customer", "R_Invoice_Customer"));

            var table = Convert("Demo.Sales.SalesInvoice").Single();

            // The link column is named after the link with _ID and typed DECIMAL, like the key
            // column F_ID it refers to.
            Assert.Equal(DbType.DECIMAL, table.Columns["F_CUSTOMER_ID"].DbType);
            Assert.Equal("FK_SALES_INVOICE_CUSTOMER -> Demo.Tables.T_CUSTOMER F_CUSTOMER_ID=F_ID", Fk(table.ForeignKeys.Single()));
            // Unlike the sample Order, where the relation is not a composition, the composition
            // gets an index over the link column.
            Assert.Equal("F_CUSTOMER_ID", table.Indexes.Single().Columns.Single().ColumnName);
        }

        [Fact]
        public void OneToManyPutsTheRelationsColumnAndKeyInTheOtherTable()
        {
            // T_ORDER's stored key and link column are removed, so their return proves that
            // converting Customer writes them into the other table.
            var orders = engine.TryGetObject<IDataTableInfo>("Demo.Tables.T_ORDER");
            orders.ForeignKeys.Clear();
            orders.Columns.Remove("F_CUSTOMER_ID");

            // Converting Customer gives more than one table, and T_ORDER is among them.
            var order = Convert("Demo.Sales.Customer").First(t => t.Name == "T_ORDER");

            Assert.Contains("F_CUSTOMER_ID", order.Columns.Select(c => c.Name));
            Assert.Equal("FK_ORDER_CUSTOMER -> Demo.Tables.T_CUSTOMER F_CUSTOMER_ID=F_ID", Fk(order.ForeignKeys.Single()));
        }

        [Fact]
        public void OneToOnePutsTheRelationsColumnAndKeyInTheOtherTable()
        {
            // The relation names the column F_INVOICE_ID itself, and it goes on Order, the
            // destination side.
            Relation("R_Invoice_Order", RelationType.OnetoOne, "Invoice", "Order", "Invoice", "F_INVOICE_ID");
            engine.TryGetObject<IPersistentEntityInfo>("Demo.Sales.Order").Properties.Add(Link("Invoice", "R_Invoice_Order"));
            Entity("Invoice", Link("Order", "R_Invoice_Order"));

            var order = Convert("Demo.Sales.Invoice").First(t => t.Name == "T_ORDER");

            Assert.Contains("F_INVOICE_ID", order.Columns.Select(c => c.Name));
            // Contains rather than Single, because T_ORDER also keeps its key to T_CUSTOMER.
            Assert.Contains("FK_ORDER_ORDER -> Demo.Sales.T_INVOICE F_INVOICE_ID=F_ID", order.ForeignKeys.Select(Fk));
        }

        [Fact]
        public void EntitiesSharingATableGiveOneTableWithAllColumnsAndTheEntityType()
        {
            // Customer and VipCustomer share T_CUSTOMER. Single checks that one table comes out,
            // holding columns from both entities and the F_ENTITY_TYPE column.
            var tables = Convert("Demo.Sales.Customer").Where(t => t.Name == "T_CUSTOMER");

            var names = Assert.Single(tables).Columns.Select(c => c.Name).ToArray();
            Assert.Contains("F_CODE", names);
            Assert.Contains("F_DISCOUNT", names);
            Assert.Contains("F_ENTITY_TYPE", names);
        }

        [Fact]
        public void UserDefinedElementsOfTheExistingTableAreKept()
        {
            var old = engine.TryGetObject<IDataTableInfo>("Demo.Tables.T_ORDER");
            // A column, a foreign key and an index are added to the stored T_ORDER, none of which
            // the Order entity produces.
            old.Columns.Add(new DataColumnInfo { Name = "F_REMARK", DbType = DbType.NVARCHAR, Length = 200 });
            var fk = new ForeignKeyInfo { Name = "FK_ORDER_REMARK", MasterTableName = "Demo.Tables.T_CUSTOMER" };
            fk.Columns.Add(new ColumnMapInfo { ColumnName = "F_REMARK", RefColumnName = "F_CODE" });
            old.ForeignKeys.Add(fk);
            var index = new IndexInfo { Name = "I_ORDER_DATE" };
            index.Columns.Add(new SortedColumnInfo { ColumnName = "F_ORDER_DATE", IsAsc = true });
            old.Indexes.Add(index);
            ((PersistentPropertyInfo)engine.TryGetObject<IPersistentEntityInfo>("Demo.Sales.Order").Properties["OrderDate"]).CreateIndex = true;

            var order = Convert("Demo.Sales.Order").Single();

            // The added column is kept and marked with Creator set to UserDefine in its extension
            // data.
            Assert.Equal("UserDefine", order.Columns["F_REMARK"].ExtData.GetValue("Creator"));
            Assert.True(order.ForeignKeys.Contains("FK_ORDER_REMARK"));
            // CreateIndex on OrderDate asks for an index over F_ORDER_DATE. The user's index over
            // that column keeps its name I_ORDER_DATE instead of getting a built one.
            Assert.Equal("I_ORDER_DATE", order.Indexes.Single(i => i.Columns.First().ColumnName == "F_ORDER_DATE").Name);
        }

        [Fact]
        public void ALinkThroughAMissingRelationFails()
        {
            Entity("SalesInvoice", Link("Customer", "R_Missing"));

            // Assert.Throws matches the exact type, so the failure is a plain Exception, and its
            // message names the missing relation.
            Assert.Contains("R_Missing", Assert.Throws<Exception>(() => Convert("Demo.Sales.SalesInvoice")).Message);
        }

        [Fact]
        public void ComparesIndexesAndForeignKeysByTheirColumns()
        {
            Func<string, bool, IndexInfo> index = (columns, unique) =>
            {
                var i = new IndexInfo { IsUniqued = unique };
                foreach (var c in columns) i.Columns.Add(new SortedColumnInfo { Name = c + "", ColumnName = c + "" });
                return i;
            };
            // Column order does not count (AB equals BA), but uniqueness and the set of columns
            // do.
            Assert.True(EntityToTableBuilder.CompareIndex(index("AB", false), index("BA", false)));
            Assert.False(EntityToTableBuilder.CompareIndex(index("AB", false), index("AB", true)));
            Assert.False(EntityToTableBuilder.CompareIndex(index("AB", false), index("AC", false)));

            Func<string, string, ForeignKeyInfo> key = (master, refColumn) =>
            {
                var k = new ForeignKeyInfo { MasterTableName = master };
                k.Columns.Add(new ColumnMapInfo { Name = "A", ColumnName = "A", RefColumnName = refColumn });
                return k;
            };
            // Two keys match only when the master table and each column pair agree: another master
            // (T2) or another referenced column (F_NO) breaks the match.
            Assert.True(EntityToTableBuilder.CompareForeignKey(key("T1", "F_ID"), key("T1", "F_ID")));
            Assert.False(EntityToTableBuilder.CompareForeignKey(key("T1", "F_ID"), key("T2", "F_ID")));
            Assert.False(EntityToTableBuilder.CompareForeignKey(key("T1", "F_ID"), key("T1", "F_NO")));
        }
    }
}
