/*
 * Checks LinkPropertyUtils on an engine over a copy of the sample with two added entities. Party
 * has an abstract, nullable link Owner to Customer through R_Party_Owner, and Shop derives from
 * Party. The tests cover when an abstract link up the parent chain still needs an override, what
 * an override builds, when an existing relation is reused, and how link properties and opposite
 * entities are found through parents.
 */
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.Entity;
using VALRELIO.Studio.Metadata.Engine;
using VALRELIO.Studio.Metadata.Utils;
using Xunit;
using DataType = VALRELIO.Runtime.Metadata.Model.DataType;

namespace VALRELIO.Studio.Metadata.Tests
{
    public class LinkPropertyUtilsTests
    {
        const string Customer = "Demo.Sales.Customer";
        readonly IMetadataDesigntimeEngine engine;
        /// <summary>
        /// Field initializers run before the constructor body, so Shop is built here but is added
        /// to the engine only after Party and its relation.
        /// </summary>
        readonly PersistentEntityInfo shop = Make("Shop", "Demo.Sales.Party");

        // The sample plus Party (abstract Owner: Customer) and Shop, derived from Party.
        public LinkPropertyUtilsTests()
        {
            var root = Sample.Copy();
            engine = Sample.Open(root);
            var party = Make("Party", null);
            var owner = new LinkPropertyInfo { Name = "Owner", IsAbstracted = true, IsNullable = true, ColumnName = "F_OWNER_ID",
                RelationName = "Demo.Sales.R_Party_Owner", DataType = new DataType(BasicDataType.Object, Customer) };
            // The Creator value lets the tests check that an override copies the parent property's
            // extension data.
            owner.ExtData.SetValue("Creator", "User");
            party.Properties.Add(owner);
            engine.AddObject(party);
            AddRelation("R_Party_Owner", "Party", "Owner", "Customer", "Id");
            engine.AddObject(shop);
        }

        static PersistentEntityInfo Make(string name, string parent) =>
            new PersistentEntityInfo { Name = name, Namespace = "Demo.Sales", ParentEntityName = parent };

        /// <summary>
        /// The relation gets no RelationType; only its ends and property names are set.
        /// </summary>
        void AddRelation(string name, string source, string sourceProperty, string target, string targetProperty) =>
            engine.AddObject(new RelationInfo { Name = name, Namespace = "Demo.Sales", SourceEntityName = "Demo.Sales." + source,
                SourcePropertyName = sourceProperty, DestinationEntityName = "Demo.Sales." + target, DestinationPropertyName = targetProperty });

        [Fact]
        public void OverridesTheParentsAbstractLinkProperty()
        {
            Assert.True(LinkPropertyUtils.HasLinkPropertyToOverride(shop));

            // One override is made, for Owner. It copies the parent's type, nullability, column
            // and Creator value.
            var owner = Assert.Single(LinkPropertyUtils.OverrideLinkProperties(shop, engine));

            Assert.Equal(new object[] { Customer, true, "F_OWNER_ID", "User" },
                new object[] { owner.DataType.FullTypeName, owner.IsNullable, owner.ColumnName, owner.ExtData.GetValue("Creator") });
            var relation = engine.TryGetObject<IRelationInfo>(owner.RelationName);
            // A new relation is created in Demo.Sales; only the R_ prefix of its name is fixed.
            Assert.StartsWith("Demo.Sales.R_", relation.FullName);
            // The new relation starts at Shop, while the property names Owner and Id come from the
            // parent's relation.
            Assert.Equal(new[] { "Demo.Sales.Shop", "Owner", "Id" },
                new[] { relation.SourceEntityName, relation.SourcePropertyName, relation.DestinationPropertyName });
            // Once Owner is overridden, Shop has nothing left to override.
            Assert.False(LinkPropertyUtils.HasLinkPropertyToOverride(shop));
        }

        [Fact]
        public void OverriddenPropertyLeadsToTheParentsTarget()
        {
            LinkPropertyUtils.OverrideLinkProperties(shop, engine);

            // The opposite entity is read through the override's relation and is the parent's
            // target, Customer.
            Assert.Equal(Customer, LinkPropertyUtils.GetOppositeEntity(shop, "Owner")?.FullName);
        }

        [Fact]
        public void DestinationSidePropertyMakesTheEntityTheDestination()
        {
            var doc = Make("Doc", null);
            // Buyer is abstract on Doc, and Doc is the destination of R_Docs, not its source.
            doc.Properties.Add(new LinkPropertyInfo { Name = "Buyer", IsAbstracted = true, RelationName = "Demo.Sales.R_Docs",
                DataType = new DataType(BasicDataType.Object, Customer) });
            engine.AddObject(doc);
            AddRelation("R_Docs", "Customer", "Docs", "Doc", "Buyer");
            var invoice = Make("Invoice", "Demo.Sales.Doc");
            engine.AddObject(invoice);

            // The parent's relation is kept the other way round: Customer and Docs stay as the
            // source, and Invoice takes Doc's place as the destination.
            var relation = LinkPropertyUtils.OverrideLinkProperties(invoice, engine)[0].Relation;

            Assert.Equal(new[] { "Docs", "Demo.Sales.Invoice", "Buyer" },
                new[] { relation.SourcePropertyName, relation.DestinationEntityName, relation.DestinationPropertyName });
            Assert.Equal(Customer, LinkPropertyUtils.GetOppositeEntity(invoice, "Buyer")?.FullName);
        }

        [Fact]
        public void ReusesARelationThatNamesTheEntityAndProperty()
        {
            // This relation already names Shop and Owner, so the override uses it instead of
            // making a new one.
            AddRelation("R_Shop_Owner", "Shop", "Owner", "VipCustomer", "Id");

            var owner = LinkPropertyUtils.OverrideLinkProperties(shop, engine)[0];

            Assert.Equal("Demo.Sales.R_Shop_Owner", owner.RelationName);
            // The property's type follows the reused relation's destination, VipCustomer, not the
            // parent's Customer.
            Assert.Equal("Demo.Sales.VipCustomer", owner.DataType.FullTypeName);
        }

        [Fact]
        public void OnlyAbstractPropertiesNotYetOverriddenUpTheChainNeedOverride()
        {
            var outlet = Make("Outlet", "Demo.Sales.Shop");
            engine.AddObject(outlet);
            // Outlet inherits Owner through Shop, and nothing on the chain overrides it yet.
            Assert.True(LinkPropertyUtils.HasLinkPropertyToOverride(outlet));

            // A plain Owner on Shop counts as the override for everything below Shop.
            shop.Properties.Add(new LinkPropertyInfo { Name = "Owner" });
            Assert.False(LinkPropertyUtils.HasLinkPropertyToOverride(outlet));
            var customer = engine.TryGetObject<IPersistentEntityInfo>(Customer);
            Assert.False(LinkPropertyUtils.HasLinkPropertyToOverride(customer));
            // Customer has no abstract link to override, so the list is empty rather than null.
            Assert.Empty(LinkPropertyUtils.OverrideLinkProperties(customer, engine));
        }

        [Fact]
        public void FindsLinkPropertiesUpTheParents()
        {
            var vip = engine.TryGetObject<IPersistentEntityInfo>("Demo.Sales.VipCustomer");

            // Orders is found on VipCustomer with R_Customer_Orders, the relation set for
            // Customer.
            Assert.Equal("Demo.Sales.R_Customer_Orders", LinkPropertyUtils.GetLinkProperty(vip, "Orders").RelationName);
            Assert.Equal("Demo.Sales.Order", LinkPropertyUtils.GetOppositeEntity(vip, "Orders").FullName);
            // Code gives null from GetLinkProperty, and an unknown name gives null from
            // GetOppositeEntity.
            Assert.Null(LinkPropertyUtils.GetLinkProperty(vip, "Code"));
            Assert.Null(LinkPropertyUtils.GetOppositeEntity(vip, "Missing"));
        }
    }
}
