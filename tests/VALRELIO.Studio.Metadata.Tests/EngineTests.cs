using System.Linq;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.Entity;
using VALRELIO.Studio.Metadata.Engine;
using Xunit;

namespace VALRELIO.Studio.Metadata.Tests
{
    public class EngineTests
    {
        [Fact]
        public void OpensTheSampleFolder()
        {
            var engine = MetadataDesigntimeEngineFactory.GetEngine(Sample.Root, Sample.Namespace);

            Assert.Equal(9, engine.GetFullNames().Length);
            Assert.Equal(new[] { "Demo.Sales.Customer", "Demo.Sales.Order", "Demo.Sales.VipCustomer" },
                engine.GetFullNames(RootObjectType.Entity).OrderBy(n => n).ToArray());
            var order = engine.TryGetObject<IPersistentEntityInfo>("Demo.Sales.Order");
            Assert.Equal("Order", order.Alias.English());
            Assert.Equal("Demo.Tables.T_ORDER", order.TableName);
        }
    }
}
