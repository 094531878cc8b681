/*
 * Checks how an engine takes in metadata from another engine added under a key, and from an
 * assembly whose resources hold metadata. Items from either source are listed, read and loaded by
 * the referencing engine and flagged by IsFromRefEngineOrRefAssembly. They are gone once
 * RemoveRefEngine or RemoveAssembly drops their source. LibraryFolder builds the referenced
 * engine's folder from Data/Product.metadata.entity in the test output directory.
 */
using System;
using System.IO;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Studio.Metadata.Engine;
using Xunit;

namespace VALRELIO.Studio.Metadata.Tests
{
    public class RefEngineTests
    {
        /// <summary>A folder of its own holding Lib.Goods.Product.</summary>
        internal static string LibraryFolder()
        {
            // A new Guid per call gives each test its own folder. The Lib/Goods path matches the
            // Lib.Goods namespace of the item placed in it.
            var root = Path.Combine(Path.GetTempPath(), "library-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "Lib", "Goods"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Product.metadata.entity"),
                Path.Combine(root, "Lib", "Goods", "Product.metadata.entity"));
            return root;
        }

        [Fact]
        public void ReferencedEngineItemsAreSeenUntilRemoved()
        {
            var root = Sample.Copy();
            var engine = Sample.Open(root);
            var library = LibraryFolder();
            var other = MetadataDesigntimeEngineFactory.GetEngine(library, new MetadataFileStorage(library, ""));

            engine.AddRefEngine("lib", other);
            Assert.Contains("Lib.Goods.Product", engine.GetFullNames(RootObjectType.Entity));
            // GetFullNames with the key "lib" lists only that engine's items.
            Assert.Equal(new[] { "Lib.Goods.Product" }, engine.GetFullNames("lib"));
            Assert.Equal("Product", engine.GetMetadataAlias("Lib.Goods.Product").English());
            // The referenced Product names Demo.Sales.Order, from the referencing engine, as its
            // parent.
            Assert.Equal("Demo.Sales.Order", ((Runtime.Metadata.Model.Entity.IPersistentEntityInfo)engine.TryGetObject("Lib.Goods.Product")).ParentEntityName);
            Assert.True(engine.IsFromRefEngineOrRefAssembly("Lib.Goods.Product"));
            Assert.False(engine.IsFromRefEngineOrRefAssembly("Demo.Sales.Order"));
            // For an item from a referenced engine, GetRefEngineFullPath gives null; only assembly
            // items give a path.
            Assert.Null(engine.GetRefEngineFullPath("Lib.Goods.Product"));

            engine.RemoveRefEngine("lib");
            Assert.False(engine.HasObject("Lib.Goods.Product"));
        }

        [Fact]
        public void AnEngineWithoutReferenceIndexCanBeReferenced()
        {
            var root = Sample.Copy();
            var engine = Sample.Open(root);
            // This engine is opened with the folder and an empty namespace string instead of a
            // MetadataFileStorage.
            var other = MetadataDesigntimeEngineFactory.GetEngine(LibraryFolder(), "");

            engine.AddRefEngine("lib", other);
            // Neither call throws, and the referenced engine finds nothing that depends on
            // Demo.Sales.Order.
            engine.RefManager.CheckAllReferences(true);
            Assert.Empty(other.RefManager.SearchInflucences("Demo.Sales.Order"));
            Assert.True(engine.HasObject("Lib.Goods.Product"));
            engine.RemoveRefEngine("lib");
            Assert.False(engine.HasObject("Lib.Goods.Product"));
        }

        [Fact]
        public void ReferencedAssemblyItemsAreReadFromItsResources()
        {
            var engine = MetadataDesigntimeEngineFactory.GetEngine(Sample.Root, Sample.Namespace);
            // The test assembly's own file is referenced, so its resources supply
            // Lib.Goods.Product.
            var assembly = typeof(RefEngineTests).Assembly.Location;

            engine.AddRefAssembly(assembly);
            Assert.Contains("Lib.Goods.Product", engine.GetFullNames(RootObjectType.Entity));
            Assert.Equal("Product", engine.GetMetadataAlias("Lib.Goods.Product").English());
            Assert.Equal("What is sold", engine.GetMetadataDescription("Lib.Goods.Product").English());
            Assert.Equal("Product", engine.TryGetObject("Lib.Goods.Product").Name);
            Assert.True(engine.IsFromRefEngineOrRefAssembly("Lib.Goods.Product"));
            // The path comes back lower-cased, so it is compared with assembly.ToLower().
            Assert.Equal(assembly.ToLower(), engine.GetRefEngineFullPath("Lib.Goods.Product"));
            Assert.Null(engine.GetRefEngineFullPath("Demo.Sales.Order"));

            engine.RemoveAssembly(assembly);
            Assert.False(engine.HasObject("Lib.Goods.Product"));
        }
    }
}
