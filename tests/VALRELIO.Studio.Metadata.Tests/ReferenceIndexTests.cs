/*
 * Checks the reference index that a design-time engine keeps for a metadata folder. A check writes
 * .ref files into a folder that an all.index under local application data maps to the metadata
 * root, and SearchInflucences then lists the items that name a given item. Later engines on the
 * same copy reload that index. The tests expect a non-forced check to redo only files that changed
 * or vanished, a forced one to rewrite them all, and saves and linked engines to keep results
 * current.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Studio.Metadata.Engine;
using Xunit;

namespace VALRELIO.Studio.Metadata.Tests
{
    public class ReferenceIndexTests
    {
        /// <summary>
        /// Names are sorted so the results compare with fixed arrays whatever order the index
        /// returns them in.
        /// </summary>
        static string[] Influences(IMetadataDesigntimeEngine engine, string name)
        {
            return engine.RefManager.SearchInflucences(name).Select(w => w.MetadataName).OrderBy(n => n).ToArray();
        }

        /// <summary>The folder that all.index under the local application data maps the metadata root to.</summary>
        static string IndexFolder(string root)
        {
            // Every all.index under local application data is read. The first mapping whose
            // metadataPath equals root wins, and its folderName is resolved next to that all.index
            // file.
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            foreach (var index in Directory.GetFiles(appData, "all.index", SearchOption.AllDirectories))
            {
                var doc = new XmlDocument();
                doc.Load(index);
                foreach (XmlElement mapping in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                {
                    if (mapping.GetAttribute("metadataPath") == root) return Path.Combine(Path.GetDirectoryName(index), mapping.GetAttribute("folderName"));
                }
            }
            // Returns null when no index maps root, and the Path and Directory calls in the
            // callers then throw.
            return null;
        }

        static readonly string[] WhatReferencesCustomer = { "Demo.Pages.OrderPage", "Demo.Queries.OrderQuery", "Demo.Sales.Order",
            "Demo.Sales.R_Customer_Orders", "Demo.Sales.R_Order_Customer", "Demo.Sales.VipCustomer" };

        [Fact]
        public void IndexesTheFolderAndFindsWhatReferencesAnItem()
        {
            var root = Sample.Copy();
            var engine = Sample.Open(root);

            engine.RefManager.CheckAllReferences(true);

            // Index files are named after item full names, as Demo.Sales.Order.ref below; the
            // sample copy yields nine of them.
            Assert.Equal(9, Directory.GetFiles(IndexFolder(root), "*.ref").Length);
            Assert.Equal(WhatReferencesCustomer, Influences(engine, "Demo.Sales.Customer"));
            var query = engine.RefManager.SearchInflucences("Demo.Sales.Customer").Single(w => w.MetadataName == "Demo.Queries.OrderQuery");
            Assert.Equal(RootObjectType.Query, query.MetadataType);
            Assert.Same(engine, query.Engine);
            Assert.Equal(new[] { "Demo.Sales.Customer", "Demo.Sales.VipCustomer", "Demo.Tables.T_CUSTOMER", "Demo.Tables.T_ORDER" },
                Influences(engine, "Demo.Tables.T_CUSTOMER"));
        }

        [Fact]
        public void ASecondEngineReloadsTheIndexAndForceRebuildsIt()
        {
            var root = Sample.Copy();
            Sample.Open(root).RefManager.CheckAllReferences(true);
            var refFile = Path.Combine(IndexFolder(root), "Demo.Sales.Order.ref");
            var longAgo = new DateTime(2000, 1, 1);
            // The index file is backdated so that any rewrite shows up as a new write time.
            File.SetLastWriteTime(refFile, longAgo);

            var engine = Sample.Open(root);
            Assert.Equal(WhatReferencesCustomer, Influences(engine, "Demo.Sales.Customer"));
            engine.RefManager.CheckAllReferences(false);
            // A non-forced check leaves this unchanged item's file alone even though it is old;
            // only the forced check rewrites it.
            Assert.Equal(longAgo, File.GetLastWriteTime(refFile));
            engine.RefManager.CheckAllReferences(true);
            Assert.NotEqual(longAgo, File.GetLastWriteTime(refFile));
        }

        [Fact]
        public void ChangedFilesAreReindexedAndRemovedOnesDropped()
        {
            var root = Sample.Copy();
            Sample.Open(root).RefManager.CheckAllReferences(true);
            // Order is deleted and VipCustomer loses its parent before the next engine opens.
            // VipCustomer's write time is moved a minute ahead so that it differs from the one the
            // index saw.
            File.Delete(Path.Combine(root, "Sales", "Order.metadata.entity"));
            var vip = Path.Combine(root, "Sales", "VipCustomer.metadata.entity");
            File.WriteAllText(vip, File.ReadAllText(vip).Replace("<parentEntityName>Demo.Sales.Customer</parentEntityName>", ""));
            File.SetLastWriteTime(vip, DateTime.Now.AddMinutes(1));

            var engine = Sample.Open(root);
            engine.RefManager.CheckAllReferences(false);

            Assert.False(File.Exists(Path.Combine(IndexFolder(root), "Demo.Sales.Order.ref")));
            // Order and VipCustomer no longer name Customer, and Order's index file is gone.
            Assert.Equal(new[] { "Demo.Pages.OrderPage", "Demo.Queries.OrderQuery", "Demo.Sales.R_Customer_Orders", "Demo.Sales.R_Order_Customer" },
                Influences(engine, "Demo.Sales.Customer"));
        }

        [Fact]
        public void ASaveReindexesTheSavedItem()
        {
            var root = Sample.Copy();
            var engine = Sample.Open(root);
            engine.RefManager.CheckAllReferences(true);
            var vip = engine.TryGetObject<Runtime.Metadata.Model.Entity.PersistentEntityInfo>("Demo.Sales.VipCustomer");

            vip.ParentEntityName = "Demo.Sales.Order";
            // The save is expected to reindex VipCustomer at once, with no further check.
            engine.SaveObject(vip);

            Assert.DoesNotContain("Demo.Sales.VipCustomer", Influences(engine, "Demo.Sales.Customer"));
            Assert.Contains("Demo.Sales.VipCustomer", Influences(engine, "Demo.Sales.Order"));
        }

        [Fact]
        public void AnEngineFindsWhatItsReferencingEnginesHold()
        {
            var root = Sample.Copy();
            var sales = Sample.Open(root);
            var library = RefEngineTests.LibraryFolder();
            // A second engine over the library folder, with an empty namespace. It is linked below
            // to the sales engine under the key "sales".
            var engine = MetadataDesigntimeEngineFactory.GetEngine(library, new MetadataFileStorage(library, ""));

            engine.AddRefEngine("sales", sales);
            engine.RefManager.CheckAllReferences(true);
            // After the library's forced check, the sales engine's search also reports library
            // items, such as Lib.Goods.Product naming Order.
            Assert.Contains("Lib.Goods.Product", Influences(sales, "Demo.Sales.Order"));

            engine.RemoveRefEngine("sales");
            // Removing the link under the same key takes those results away again.
            Assert.DoesNotContain("Lib.Goods.Product", Influences(sales, "Demo.Sales.Order"));
        }
    }
}
