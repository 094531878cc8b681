/*
 * Checks rename refactoring on a fresh copy of the sample metadata. Each test builds a
 * DefaultRefactorCommand for one item and path, may preview or veto it, runs it, and then reads
 * back the cached objects that held the old value. Objects are fetched before the rename, so the
 * asserts see changes made in place on those same instances. The engine's MetadataSaved event is
 * recorded in _saved, so a test can count how many items a rename wrote.
 */
using System.Collections.Generic;
using System.Linq;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.Entity;
using VALRELIO.Runtime.Metadata.Model.Query;
using VALRELIO.Runtime.Metadata.Model.Table;
using VALRELIO.Runtime.Metadata.Model.UI;
using VALRELIO.Studio.Metadata.Engine;
using VALRELIO.Studio.Metadata.References;
using VALRELIO.Studio.Metadata.References.Manager;
using VALRELIO.Studio.Metadata.References.PathPattern.PathModel;
using Xunit;
using DataType = VALRELIO.Runtime.Metadata.Model.DataType;

namespace VALRELIO.Studio.Metadata.Tests
{
    public class RefactorTests
    {
        readonly IMetadataDesigntimeEngine _engine;
        /// <summary>
        /// Full names of the saved items, in save order; it stays empty until a command writes
        /// something.
        /// </summary>
        readonly List<string> _saved = new List<string>();

        public RefactorTests()
        {
            // xUnit creates a new instance for each test, so every test edits its own temporary
            // copy and the sample folder is left as it was.
            var root = Sample.Copy();
            _engine = Sample.Open(root);
            _engine.MetadataSaved += info => _saved.Add(info.MetadataFullName);
        }

        DefaultRefactorCommand Rename(string fullName, RootObjectType type, string path, string oldValue, string newValue)
        {
            // The description gives the item being changed, its type, the path inside it, and the
            // old and new values at that path.
            return new DefaultRefactorCommand(_engine.RefManager, new MetadataDescription(fullName, type, path, oldValue, newValue));
        }

        T Get<T>(string fullName) where T : class
        {
            return _engine.TryGetObject<T>(fullName);
        }

        [Fact]
        public void RenamingAnEntityChangesEveryItemThatNamesIt()
        {
            var vip = Get<IPersistentEntityInfo>("Demo.Sales.VipCustomer");
            var order = Get<IPersistentEntityInfo>("Demo.Sales.Order");
            var manyToOne = Get<IRelationInfo>("Demo.Sales.R_Order_Customer");
            var oneToMany = Get<IRelationInfo>("Demo.Sales.R_Customer_Orders");
            var query = Get<IQueryEntityInfo>("Demo.Queries.OrderQuery");
            var page = Get<IPageInfo>("Demo.Pages.OrderPage");
            // A Metadata data type that names a member after '#'. The rename has to rewrite only
            // the part before it, giving Demo.Sales.Client#Code.
            var code = new PersistentPropertyInfo { Name = "CustomerCode", DataType = new DataType(BasicDataType.Metadata, "Demo.Sales.Customer#Code") };
            order.Properties.Add(code);
            var command = Rename("Demo.Sales.Customer", RootObjectType.Entity, "/FullName", "Demo.Sales.Customer", "Demo.Sales.Client");
            var preview = new List<string>();
            // Each previewed change is recorded as item name, path and new value, for example
            // "OrderQuery/Joins[0]/EntityName Demo.Sales.Client".
            command.ChangePreview.PreviewChange((metadata, path, oldValue, newValue) => preview.Add(metadata.Name + path + " " + newValue));

            Assert.True(command.IsInflucenceChange());
            Assert.True(command.CanExcute);
            Assert.True(command.Excute());

            Assert.Contains("OrderQuery/Joins[0]/EntityName Demo.Sales.Client", preview);
            // There are seven changes across six saved items. VipCustomer, both relations,
            // OrderQuery and OrderPage hold one each, and Order holds two: its Customer link and
            // the CustomerCode property added above.
            Assert.Equal(7, preview.Count);
            Assert.Equal("Demo.Sales.Client", vip.ParentEntityName);
            Assert.Equal("Demo.Sales.Client", ((ILinkPropertyInfo)order.Properties["Customer"]).DataType.FullTypeName);
            Assert.Equal("Demo.Sales.Client", manyToOne.DestinationEntityName);
            Assert.Equal("Demo.Sales.Client", oneToMany.SourceEntityName);
            Assert.Equal("Demo.Sales.Client", query.Joins.Single().EntityName);
            Assert.Equal("Demo.Sales.Client", page.DataContext.Single().Fields.Single().DataType.FullTypeName);
            Assert.Equal("Demo.Sales.Client#Code", code.DataType.FullTypeName);
            Assert.Equal(6, _saved.Count);
            // The edited VipCustomer is expected to be dropped from the engine's cache after the
            // rename.
            Assert.False(_engine.HasObjectInCache("Demo.Sales.VipCustomer"));
        }

        [Fact]
        public void DataItemsThatReferenceEachOtherAreWalkedOnce()
        {
            var first = new DataItem { DataType = new DataType(BasicDataType.Metadata, "Demo.Sales.Customer") };
            var second = new DataItem { DataType = new DataType(BasicDataType.Metadata, "Demo.Sales.Order") };
            ((ICollection<DataFieldInfo>)first.Fields).Add(new DataFieldInfo { DataItem = second });
            ((ICollection<DataFieldInfo>)second.Fields).Add(new DataFieldInfo { DataItem = first });
            var page = new PageInfo { Name = "CyclePage", Namespace = "Demo.Pages" };
            ((ICollection<DataItem>)page.DataContext).Add(first);
            var process = ReferenceFactory.GetReferenceProcess(RootObjectType.Page);

            // first and second point at each other through their fields, yet each name appears
            // once, so the walk neither loops nor repeats an item it has visited.
            Assert.Equal(new[] { "Demo.Sales.Customer", "Demo.Sales.Order" }, process.BuildReferences(page).Select(r => r.RefMetadataName));
            // The change runs straight from the page's reference process, with no command, and has
            // to reach second through first's field.
            process.CreateChange(page, new RootMetadataWrapper(_engine, "Demo.Sales.Order", RootObjectType.Entity), "/FullName", "Demo.Sales.Order", "Demo.Sales.Purchase").Excute();
            Assert.Equal("Demo.Sales.Purchase", second.DataType.FullTypeName);
        }

        [Fact]
        public void UndoRestoresAndRedoRepeatsARename()
        {
            var query = Get<IQueryEntityInfo>("Demo.Queries.OrderQuery");
            var command = Rename("Demo.Sales.Order", RootObjectType.Entity, "/FullName", "Demo.Sales.Order", "Demo.Sales.Purchase");

            command.Excute();
            // Undo has to put the old name back on the same cached query instance, and only after
            // that is CanRedo expected to be true.
            command.Undo();
            Assert.Equal("Demo.Sales.Order", query.EntityName);
            Assert.True(command.CanRedo);
            command.Redo();
            Assert.Equal("Demo.Sales.Purchase", query.EntityName);
        }

        [Fact]
        public void AVetoStopsTheRename()
        {
            var query = Get<IQueryEntityInfo>("Demo.Queries.OrderQuery");
            var command = Rename("Demo.Sales.Order", RootObjectType.Entity, "/FullName", "Demo.Sales.Order", "Demo.Sales.Purchase");
            // Returning false from BeforeExcute vetoes the command: Excute returns false, nothing
            // changes and nothing is saved.
            command.BeforeExcute += preview => false;

            Assert.False(command.Excute());
            Assert.Equal("Demo.Sales.Order", query.EntityName);
            Assert.Empty(_saved);
            // Renaming OrderPage is expected to influence no other item.
            Assert.False(Rename("Demo.Pages.OrderPage", RootObjectType.Page, "/FullName", "Demo.Pages.OrderPage", "Demo.Pages.Other").IsInflucenceChange());
        }

        [Fact]
        public void RenamingATableFollowsItsDbTableNameAndMasterTables()
        {
            var customerTable = Get<IDataTableInfo>("Demo.Tables.T_CUSTOMER");
            var orderTable = Get<IDataTableInfo>("Demo.Tables.T_ORDER");
            var customer = Get<IPersistentEntityInfo>("Demo.Sales.Customer");

            Rename("Demo.Tables.T_CUSTOMER", RootObjectType.Table, "/FullName", "Demo.Tables.T_CUSTOMER", "Demo.Tables.T_CLIENT").Excute();

            // DbTableName follows the last segment of the new full name, T_CLIENT.
            Assert.Equal("T_CLIENT", customerTable.DbTableName);
            Assert.Equal("Demo.Tables.T_CLIENT", orderTable.ForeignKeys.Single().MasterTableName);
            Assert.Equal("Demo.Tables.T_CLIENT", customer.TableName);
        }

        [Fact]
        public void RenamingAPropertyFollowsTheRelationsThatNameIt()
        {
            var manyToOne = Get<IRelationInfo>("Demo.Sales.R_Order_Customer");
            var oneToMany = Get<IRelationInfo>("Demo.Sales.R_Customer_Orders");
            // The path picks the Customer property by key. Only that property's name changes; the
            // entity keeps its name.
            var command = Rename("Demo.Sales.Order", RootObjectType.Entity, "/Properties[\"Customer\"]/Name", "Customer", "Buyer");

            Assert.True(command.IsInflucenceChange());
            command.Excute();

            Assert.Equal("Buyer", manyToOne.SourcePropertyName);
            Assert.Equal("Buyer", oneToMany.DestinationPropertyName);
            Assert.Equal("Demo.Sales.Order", manyToOne.SourceEntityName);
            // Keys in a path match whole, so Customer must not match CustomerNo; otherwise
            // renaming one property would also touch another whose name starts with the same text.
            Assert.False(ObjectModePathParserUtil.IsMatch("/Properties[Customer]/Name", "/Properties[CustomerNo]/Name"));
        }
    }
}
