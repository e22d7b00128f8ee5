using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Mafi;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.NuclearReactors;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Xunit;

namespace Cydalor.Mods.COINuclearReactorModification.Tests
{
    public class COINReactorModTests : IDisposable
    {
        private readonly ProtosDb m_db = new ProtosDb();
        private readonly ProtoRegistrator m_registrator;
        private readonly COINReactorMod m_mod = new COINReactorMod(new ModManifest());

        public COINReactorModTests()
        {
            m_registrator = new ProtoRegistrator(m_db);
            Mafi.Base.NuclearReactorsData.RegisterData(m_registrator);
        }

        public void Dispose() => m_mod.Dispose();

        /// <summary>
        /// Single throws if the id is missing or registered twice, so each lookup also checks that
        /// exactly one proto has that id.
        /// </summary>
        private NuclearReactorProto Proto(string id) => m_db.All<NuclearReactorProto>().Single(p => p.Id.Value == id);

        [Fact]
        public void RegistrationSetsWaterSteamAndRecipesOfTheThreeReactorsOnly()
        {
            NuclearReactorProto t1 = Proto("NuclearReactor");
            // An extra reactor with water 10, steam 12 and power level 2 that has none of the
            // three known ids; its values and its recipe list must come through registration
            // unchanged.
            var other = m_db.Add(new NuclearReactorProto(new StaticEntityProto.ID("OtherReactor"), t1.Costs,
                                                         t1.WaterInPerPowerLevel.Product.WithQuantity(10),
                                                         t1.SteamOutPerPowerLevel.Product.WithQuantity(12), 2, 40,
                                                         t1.FuelPairs, null));
            // Kept so the test can later check that registration leaves this reactor's recipe list
            // as the same instance.
            var otherRecipes = other.Recipes;
            TestConfig.Write("T2_Multiplier=2");

            ((IMod)m_mod).RegisterPrototypes(m_registrator);

            NuclearReactorProto t2 = Proto("NuclearReactorT2");
            // The base 16 per power level × 2 = 32, for water and for steam.
            Assert.Equal((32, 32), (t2.WaterInPerPowerLevel.Quantity.Value, t2.SteamOutPerPowerLevel.Quantity.Value));
            Assert.Equal(t2.FuelPairs.Length, t2.Recipes.Count);
            // Recipes copy the proto's water when they are built, so this only holds if
            // registration rebuilds them. The power is MaxPowerLevel × 100%, which is 800 points
            // for T2, and Apply(32) = 32 × 800 / 100 = 256; the recipes built before registration
            // would still show 16 × 8 = 128.
            Assert.All(t2.Recipes, r => Assert.Equal(32 * t2.MaxPowerLevel, r.Inputs[1].Quantity.Value));
            NuclearReactorProto fbr = Proto("FastBreederReactor");
            // The fast breeder gets one recipe per fuel pair plus one for enrichment, 3 in all,
            // and the enrichment input comes first in the last recipe.
            Assert.Equal(fbr.FuelPairs.Length + 1, fbr.Recipes.Count);
            Assert.Equal(fbr.Enrichment.Value.InputProduct, fbr.Recipes.Last().Inputs[0].Product);
            Assert.Equal((10, 12), (other.WaterInPerPowerLevel.Quantity.Value, other.SteamOutPerPowerLevel.Quantity.Value));
            Assert.Same(otherRecipes, other.Recipes);
        }

        /// <summary>
        /// Flattens costs into the price quantities in order, then maintenance per month, then
        /// workers; the default priority is left out.
        /// </summary>
        private static int[] Amounts(EntityCosts c) =>
            c.Price.Select(q => q.Quantity.Value).Append(c.Maintenance.MaxMaintenancePerMonth.Value).Append(c.Workers).ToArray();

        [Fact]
        public void RegistrationScalesEachReactorsBaseCostsByItsMultiplier()
        {
            TestConfig.Write("T1_CostMultiplier=2", "FBR_CostMultiplier=0.1");

            ((IMod)m_mod).RegisterPrototypes(m_registrator);

            int[] t1Base = Amounts(Mafi.Base.Costs.Buildings.NuclearReactor.MapToEntityCosts(m_registrator));
            // T1's base 120, 80, 20, 6 and 8 double to 240, 160, 40, 12 and 16.
            Assert.Equal(t1Base.Select(a => a * 2), Amounts(Proto("NuclearReactor").Costs));
            // 300, 200, 4 price, 4 maintenance and 4 workers: a tenth of 4 rounds to 0 and is raised to 1.
            Assert.Equal(new[] { 30, 20, 1, 1, 1 }, Amounts(Proto("FastBreederReactor").Costs));
            // No T2 cost key was written, so T2 keeps its base costs.
            Assert.Equal(Amounts(Mafi.Base.Costs.Buildings.NuclearReactorT2.MapToEntityCosts(m_registrator)),
                         Amounts(Proto("NuclearReactorT2").Costs));
        }

        // FastBreederReactor: heat per output 40 and SteamReductionDiv 2, so one unit costs 80 heat.
        private (NuclearReactor, ProductsManager) InitializedReactorWith250HeatAnd5Water()
        {
            // With no config file the defaults of 1.0 apply (see ConfigReaderTests).
            File.Delete(TestConfig.FilePath);
            var resolver = new DependencyResolver();
            ((IMod)m_mod).RegisterPrototypes(m_registrator);
            ((IMod)m_mod).Initialize(resolver, false);
            var pm = new ProductsManager();
            var reactor = new NuclearReactor(Proto("FastBreederReactor"), pm);
            typeof(NuclearReactor).GetField("m_heatInExchanger", BindingFlags.Instance | BindingFlags.NonPublic)
                                  .SetValue(reactor, 250);
            reactor.WaterInBuffer.StoreExactly(Quantity.One * 5);
            return (reactor, pm);
        }

        private static void AssertUnchanged(NuclearReactor reactor)
        {
            ((IEntityWithSimUpdate)reactor).SimUpdate();
            Assert.Equal(5, reactor.WaterInBuffer.Quantity.Value);
            Assert.Equal(250, reactor.HeatInExchanger);
        }

        [Fact]
        public void StepTurnsLeftoverHeatAndWaterIntoSteam()
        {
            var (reactor, pm) = InitializedReactorWith250HeatAnd5Water();

            ((IEntityWithSimUpdate)reactor).SimUpdate();

            // 250 heat / 80 per unit gives 3 units, fewer than the 5 water, so 3 water is used.
            // That leaves 5 − 3 = 2 water, makes 3 steam and leaves 250 − 240 = 10 heat, and 3 is
            // counted both as fuel used and as produced.
            Assert.Equal(2, reactor.WaterInBuffer.Quantity.Value);
            Assert.Equal(3, reactor.SteamOutBuffer.Quantity.Value);
            Assert.Equal(10, reactor.HeatInExchanger);
            Assert.Equal(3, pm.TotalDestroyed(reactor.WaterInBuffer.Product, DestroyReason.UsedAsFuel));
            Assert.Equal(3, pm.TotalCreated(reactor.SteamOutBuffer.Product, CreateReason.Produced));
        }

        [Fact]
        public void NothingTurnsInMeltdown()
        {
            var (reactor, _) = InitializedReactorWith250HeatAnd5Water();
            reactor.IsInMeltdown = true;
            AssertUnchanged(reactor);
        }

        [Fact]
        public void NothingTurnsWhenTheSteamBufferCannotTakeTheWholeBatch()
        {
            var (reactor, _) = InitializedReactorWith250HeatAnd5Water();
            // Capacity 200 minus 198 leaves room for 2 steam, less than the batch of 3, and the
            // test expects no partial batch.
            reactor.SteamOutBuffer.StoreExactly(reactor.SteamOutBuffer.Capacity - Quantity.One * 2);
            AssertUnchanged(reactor);
        }

        [Fact]
        public void NothingTurnsAfterDispose()
        {
            var (reactor, _) = InitializedReactorWith250HeatAnd5Water();
            // Dispose is expected to stop the conversion, also on reactors built before it.
            m_mod.Dispose();
            AssertUnchanged(reactor);
        }
    }
}
