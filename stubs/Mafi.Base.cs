// Stand-in for the game that loads the mod: the game itself can't be had here. This file holds the
// base game's cost templates and reactor prototypes, with the stand-in's own numbers.
using System.Collections.Generic;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.NuclearReactors;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace Mafi.Base
{
    public static class Costs
    {
        public static EntityCostsTpl.Builder Build => new EntityCostsTpl.Builder();

        public static class Buildings
        {
            public static readonly EntityCostsTpl NuclearReactor = Tpl(120, 80, 20, 6, 8);
            public static readonly EntityCostsTpl NuclearReactorT2 = Tpl(200, 150, 40, 10, 12);
            public static readonly EntityCostsTpl NuclearReactorT3 = Tpl(300, 200, 4, 4, 4);

            private static EntityCostsTpl Tpl(int concrete, int parts, int electronics, int maintenance, int workers)
            {
                return new EntityCostsTpl(
                    ImmutableArray.Create(Pair("Concrete", concrete), Pair("ConstructionParts", parts), Pair("Electronics", electronics)),
                    new EntityCostsTpl.MaintenanceCostsTpl(new ProductProto.ID("Maintenance"), Quantity.One * maintenance,
                                                           new Duration(600), new Duration(300)),
                    workers, 7);
            }

            private static KeyValuePair<ProductProto.ID, Quantity> Pair(string id, int quantity)
            {
                return new KeyValuePair<ProductProto.ID, Quantity>(new ProductProto.ID(id), Quantity.One * quantity);
            }
        }
    }

    public static class NuclearReactorsData
    {
        // Registers the three reactors of the base game and the products that they use.
        public static void RegisterData(ProtoRegistrator registrator)
        {
            ProtosDb db = registrator.PrototypesDb;
            ProductProto product(string id) => db.Add(new ProductProto(new ProductProto.ID(id)));
            foreach (string id in new[] { "Concrete", "ConstructionParts", "Electronics", "Maintenance" })
            {
                product(id);
            }
            ProductProto water = product("Water");
            ProductProto steam = product("SteamHi");
            var uranium = new NuclearReactorProto.FuelData(product("UraniumRod"), product("SpentFuel"), new Duration(600));
            var mox = new NuclearReactorProto.FuelData(product("MoxRod"), product("SpentMox"), new Duration(900));
            var enrichment = new NuclearReactorProto.EnrichmentData(product("BlanketFuel"), product("EnrichedBlanket"),
                                                                    new NuclearReactorProto.EnrichmentStepData(2));

            db.Add(new NuclearReactorProto(new StaticEntityProto.ID("NuclearReactor"),
                                           Costs.Buildings.NuclearReactor.MapToEntityCosts(registrator),
                                           water.WithQuantity(16), steam.WithQuantity(16), 4, 40,
                                           ImmutableArray.Create(uranium), null));
            db.Add(new NuclearReactorProto(new StaticEntityProto.ID("NuclearReactorT2"),
                                           Costs.Buildings.NuclearReactorT2.MapToEntityCosts(registrator),
                                           water.WithQuantity(16), steam.WithQuantity(16), 8, 40,
                                           ImmutableArray.Create(uranium, mox), null));
            db.Add(new NuclearReactorProto(new StaticEntityProto.ID("FastBreederReactor"),
                                           Costs.Buildings.NuclearReactorT3.MapToEntityCosts(registrator),
                                           water.WithQuantity(16), steam.WithQuantity(16), 8, 40,
                                           ImmutableArray.Create(uranium, mox), enrichment));
        }
    }
}
