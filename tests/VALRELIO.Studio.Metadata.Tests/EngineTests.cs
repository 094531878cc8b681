/*
 * Checks the design-time metadata engine over a sample folder: which full names it lists, how
 * items are found, loaded and cached, which folders and duplicate names opening accepts, the order
 * of events its edits raise, and how renaming an item re-keys it in the cache. Each test opens its
 * own engine, through MetadataDesigntimeEngineFactory.GetEngine or Sample.Open. The tests that
 * write files into the folder use the one Sample.Copy() returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.Entity;
using VALRELIO.Studio.Metadata.Engine;
using VALRELIO.Studio.Metadata.Utils;
using Xunit;

namespace VALRELIO.Studio.Metadata.Tests
{
    public class EngineTests
    {
        [Fact]
        public void OpensTheSampleFolder()
        {
            var engine = MetadataDesigntimeEngineFactory.GetEngine(Sample.Root, Sample.Namespace);

            // With Sample.Root as the path filter, GetFullNames gives the same nine names as with
            // no filter, so every item of the sample lies under that folder.
            Assert.Equal(9, engine.GetFullNames().Length);
            Assert.Equal(9, engine.GetFullNames(Sample.Root).Length);
            // The entity names are sorted before the comparison, so the test does not depend on
            // the order GetFullNames returns them in.
            Assert.Equal(new[] { "Demo.Sales.Customer", "Demo.Sales.Order", "Demo.Sales.VipCustomer" },
                engine.GetFullNames(RootObjectType.Entity).OrderBy(n => n).ToArray());
            var order = engine.TryGetObject<IPersistentEntityInfo>("Demo.Sales.Order");
            Assert.Equal("Order", order.Alias.English());
            // TableName holds the table's full name with its namespace, not just T_ORDER.
            Assert.Equal("Demo.Tables.T_ORDER", order.TableName);
            Assert.True(engine.HasObject("Demo.Sales.Order"));
            // An unknown full name gives null from TryGetObject, not an exception.
            Assert.Null(engine.TryGetObject("Demo.Sales.Nothing"));
        }

        [Fact]
        public void ItemsLoadedThroughTheEngineCarryIt()
        {
            var engine = MetadataDesigntimeEngineFactory.GetEngine(Sample.Root, Sample.Namespace);

            var vip = engine.TryGetObject<IPersistentEntityInfo>("Demo.Sales.VipCustomer");

            // An item loaded by TryGetObject holds the engine that loaded it, and ParentEntity
            // gives the Customer item named by VipCustomer's parent.
            Assert.Same(engine, ((IMetadataEngineAware)vip).Engine);
            Assert.Equal("Demo.Sales.Customer", vip.ParentEntity.FullName);
        }

        [Fact]
        public void AliasDescriptionAndTypeAreReadWithoutLoading()
        {
            var engine = Sample.Open(Sample.Root);

            Assert.Equal("Customer table", engine.GetMetadataAlias("Demo.Tables.T_CUSTOMER").English());
            Assert.Equal("Customer data", engine.GetMetadataDescription("Demo.Tables.T_CUSTOMER").English());
            Assert.Equal(RootObjectType.Table, engine.GetMetadataType("Demo.Tables.T_CUSTOMER"));
            // The alias, description and type lookups above do not put the table into the cache,
            // so HasObjectInCache is still false.
            Assert.False(engine.HasObjectInCache("Demo.Tables.T_CUSTOMER"));
            Assert.Null(engine.GetMetadataAlias("Demo.Tables.T_NOTHING"));
            // An unknown name gives a null alias, but an empty name throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => engine.GetMetadataAlias(""));

            using (var stream = File.OpenRead(Path.Combine(Sample.Root, "Sales", "Order.metadata.entity")))
            {
                // Both reads use one open stream: the alias is read with false and the description
                // afterwards with true, and both values come back.
                Assert.Equal("订单", MetadataFileAliasHelper.ReadAlias(stream, false).GetValue(System.Globalization.CultureInfo.GetCultureInfo("zh-CN")));
                Assert.Equal("An order of a customer", MetadataFileAliasHelper.ReadDescription(stream, true).English());
            }
            // A one-line file with no XML declaration, whose alias has only an en-US entry, still
            // gives its alias; here ReadAlias is called without the flag.
            var compact = "<PersistentEntityInfo><name>Order</name><alias><en-US>Order</en-US></alias></PersistentEntityInfo>";
            Assert.Equal("Order", MetadataFileAliasHelper.ReadAlias(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(compact))).English());
        }

        [Fact]
        public void SkipsSvnAndHiddenFoldersAndFailsOnOneNameTwice()
        {
            var root = Sample.Copy();
            // Copies of Order under _svn and .hidden would list Demo.Sales.Order twice if they
            // were read. The count stays at nine, so both folders are skipped.
            foreach (var folder in new[] { "_svn", ".hidden" })
            {
                Directory.CreateDirectory(Path.Combine(root, folder));
                File.Copy(Path.Combine(root, "Sales", "Order.metadata.entity"), Path.Combine(root, folder, "Order.metadata.entity"));
            }
            Assert.Equal(9, MetadataDesigntimeEngineFactory.GetEngine(root, Sample.Namespace).GetFullNames().Length);

            // A top-level Sales.Order.metadata.entity gives the same full name as
            // Sales/Order.metadata.entity, so opening the folder throws ArgumentException.
            File.Copy(Path.Combine(root, "Sales", "Order.metadata.entity"), Path.Combine(root, "Sales.Order.metadata.entity"));
            Assert.Throws<ArgumentException>(() => MetadataDesigntimeEngineFactory.GetEngine(root, Sample.Namespace));
        }

        [Fact]
        public void ThePlatformEngineIsEmpty()
        {
            // With no arguments, GetEngine gives an engine that lists no names.
            Assert.Empty(MetadataDesigntimeEngineFactory.GetEngine().GetFullNames());
        }

        [Fact]
        public void EditsThroughTheEngineReachItsListeners()
        {
            var root = Sample.Copy();
            var engine = Sample.Open(root);
            // Each handler logs one line, so the list at the end checks both which events were
            // raised and in what order.
            var events = new List<string>();
            engine.MetadataAdded += m => events.Add("added " + m.FullName);
            engine.MetadataLoaded += m => events.Add("loaded " + m.FullName);
            engine.MetadataSaved += info => events.Add("saved " + info.MetadataFullName);
            engine.MetadataRefreshed += name => events.Add("refreshed " + name);
            engine.MetadataRemoved += name => events.Add("removed " + name);
            engine.AllMetadataRefreshed += (sender, args) => events.Add("all refreshed");

            var invoice = new PersistentEntityInfo { Namespace = "Demo.Sales", Name = "Invoice" };
            // AddObject lists the new entity under Entity and hands it the engine. It raises only
            // MetadataAdded.
            engine.AddObject(invoice);
            Assert.Contains("Demo.Sales.Invoice", engine.GetFullNames(RootObjectType.Entity));
            Assert.Same(engine, ((IMetadataEngineAware)invoice).Engine);
            // This first load puts Order into the cache and raises MetadataLoaded.
            var order = engine.TryGetObject("Demo.Sales.Order");
            Assert.True(engine.HasObjectInCache("Demo.Sales.Order"));
            engine.SaveObject(order);
            // RefreshObject drops the cached Order. The next TryGetObject therefore loads a new
            // instance and raises MetadataLoaded a second time.
            engine.RefreshObject("Demo.Sales.Order");
            Assert.False(engine.HasObjectInCache("Demo.Sales.Order"));
            Assert.NotSame(order, engine.TryGetObject("Demo.Sales.Order"));
            engine.RemoveObject("Demo.Sales.Invoice");
            Assert.False(engine.HasObject("Demo.Sales.Invoice"));
            engine.Refresh();

            Assert.Equal(new[] { "added Demo.Sales.Invoice", "loaded Demo.Sales.Order", "saved Demo.Sales.Order", "refreshed Demo.Sales.Order",
                "loaded Demo.Sales.Order", "removed Demo.Sales.Invoice", "all refreshed" }, events);
            // A null item throws VALRELIOMetadataException, not ArgumentNullException.
            Assert.Throws<VALRELIOMetadataException>(() => engine.AddObject(null));
        }

        [Fact]
        public void RenamingAnItemReKeysIt()
        {
            var engine = Sample.Open(Sample.Root);
            var order = engine.TryGetObject("Demo.Sales.Order");

            // Changing only Name moves the cache key from Demo.Sales.Order to
            // Demo.Sales.PurchaseOrder. Changing Namespace moves it again, and the same instance
            // is found under the new key.
            order.Name = "PurchaseOrder";
            Assert.True(engine.HasObjectInCache("Demo.Sales.PurchaseOrder"));
            Assert.False(engine.HasObjectInCache("Demo.Sales.Order"));
            order.Namespace = "Demo.Buying";
            Assert.Same(order, engine.TryGetObject("Demo.Buying.PurchaseOrder"));
            Assert.False(engine.HasObjectInCache("Demo.Sales.PurchaseOrder"));
        }
    }
}
