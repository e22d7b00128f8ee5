// Stand-in for the game that loads the mod: the game itself can't be had here, so this file holds
// only the members that the mod calls and that the example needs to drive it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Maintenance;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace Mafi.Core
{
    public interface IConfig
    {
    }

    public sealed class DependencyResolverBuilder
    {
    }

    /// <summary>
    /// Has no members here; the game's resolver builds and hands out registered instances, so
    /// nothing can be resolved through this stub.
    /// </summary>
    public sealed class DependencyResolver
    {
    }
}

namespace Mafi.Core.Mods
{
    // The phases that the game calls on a mod, in this order.
    public interface IMod
    {
        void RegisterPrototypes(ProtoRegistrator registrator);

        void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool wasLoaded);

        void EarlyInit(DependencyResolver resolver);

        void Initialize(DependencyResolver resolver, bool gameWasLoaded);
    }

    public sealed class ModManifest
    {
    }

    public sealed class ModJsonConfig
    {
        public IMod Mod { get; }

        public ModJsonConfig(IMod mod)
        {
            Mod = mod;
        }
    }

    public sealed class ProtoRegistrator
    {
        public ProtosDb PrototypesDb { get; }

        public ProtoRegistrator(ProtosDb prototypesDb)
        {
            PrototypesDb = prototypesDb;
        }
    }
}

namespace Mafi.Core.Prototypes
{
    public sealed class ProtosDb
    {
        private readonly List<object> m_protos = new List<object>();

        public T Add<T>(T proto) where T : class
        {
            m_protos.Add(proto);
            return proto;
        }

        public IEnumerable<T> All<T>() => m_protos.OfType<T>();
    }

    public sealed class EntityCostsTpl
    {
        private readonly MaintenanceCostsTpl m_maintenance;
        private readonly ImmutableArray<KeyValuePair<ProductProto.ID, Quantity>> m_productQuantities;
        private readonly int m_workers;
        private readonly int m_defaultPriority;

        internal EntityCostsTpl(ImmutableArray<KeyValuePair<ProductProto.ID, Quantity>> productQuantities,
                                MaintenanceCostsTpl maintenance, int workers, int defaultPriority)
        {
            m_productQuantities = productQuantities;
            m_maintenance = maintenance;
            m_workers = workers;
            m_defaultPriority = defaultPriority;
        }

        // Product ids are resolved through the registrator's ProtosDb; an unknown id throws.
        public EntityCosts MapToEntityCosts(ProtoRegistrator registrator)
        {
            ProtosDb db = registrator.PrototypesDb;
            ProductProto product(ProductProto.ID id) => db.All<ProductProto>().First(p => p.Id == id);
            ProductQuantity[] price = m_productQuantities.Select(kv => new ProductQuantity(product(kv.Key), kv.Value)).ToArray();
            return new EntityCosts(ImmutableArray.Create(price),
                                   new MaintenanceCosts(product(m_maintenance.Product), m_maintenance.Quantity),
                                   m_workers, m_defaultPriority);
        }

        public readonly record struct MaintenanceCostsTpl(ProductProto.ID Product, Quantity Quantity,
                                                         Duration ExtraBufferDuration, Duration InitialMaintenanceBoost);

        // Filled by the mod through its private fields; converts to the template it describes.
        public sealed class Builder
        {
#pragma warning disable CS0649 // written by the mod through reflection
            private ProductProto.ID m_maintenanceProduct;
            private Quantity m_maintenance;
            private Duration m_extraBufferDuration;
            private Duration m_initialMaintenanceBoost;
            private Lyst<KeyValuePair<ProductProto.ID, Quantity>> m_productQuantities = new Lyst<KeyValuePair<ProductProto.ID, Quantity>>();
            private int m_workers;
            private int m_defaultPriority;
#pragma warning restore CS0649

            public static implicit operator EntityCostsTpl(Builder b)
            {
                return new EntityCostsTpl(ImmutableArray.Create(b.m_productQuantities.ToArray()),
                                          new MaintenanceCostsTpl(b.m_maintenanceProduct, b.m_maintenance,
                                                                  b.m_extraBufferDuration, b.m_initialMaintenanceBoost),
                                          b.m_workers, b.m_defaultPriority);
            }
        }
    }
}

namespace Mafi.Core.Products
{
    public sealed class ProductProto
    {
        public readonly record struct ID(string Value);

        public ID Id { get; }

        public ProductProto(ID id)
        {
            Id = id;
        }

        public ProductQuantity WithQuantity(int quantity) => new ProductQuantity(this, Quantity.One * quantity);
    }

    public readonly record struct ProductQuantity(ProductProto Product, Quantity Quantity);

    public enum DestroyReason
    {
        UsedAsFuel,
    }

    public enum CreateReason
    {
        Produced,
    }

    // Keeps the running totals of what was created and destroyed, per product and reason.
    public sealed class ProductsManager
    {
        private readonly Dictionary<(ProductProto, DestroyReason), long> m_destroyed = new Dictionary<(ProductProto, DestroyReason), long>();
        private readonly Dictionary<(ProductProto, CreateReason), long> m_created = new Dictionary<(ProductProto, CreateReason), long>();

        public void ProductDestroyed(ProductProto product, Quantity quantity, DestroyReason reason)
        {
            m_destroyed[(product, reason)] = TotalDestroyed(product, reason) + quantity.Value;
        }

        public void ProductCreated(ProductProto product, Quantity quantity, CreateReason reason)
        {
            m_created[(product, reason)] = TotalCreated(product, reason) + quantity.Value;
        }

        public long TotalDestroyed(ProductProto product, DestroyReason reason) => m_destroyed.GetValueOrDefault((product, reason));

        public long TotalCreated(ProductProto product, CreateReason reason) => m_created.GetValueOrDefault((product, reason));
    }
}

namespace Mafi.Core.Buildings.Storages
{
    public sealed class ProductBuffer
    {
        public ProductProto Product { get; }
        public Quantity Capacity { get; }
        public Quantity Quantity { get; private set; }

        public ProductBuffer(ProductProto product, Quantity capacity)
        {
            Product = product;
            Capacity = capacity;
        }

        public bool CanStore(Quantity quantity) => (Quantity + quantity).Value <= Capacity.Value;

        public bool CanRemove(Quantity quantity) => quantity.Value <= Quantity.Value;

        public void StoreExactly(Quantity quantity)
        {
            if (!CanStore(quantity))
            {
                throw new InvalidOperationException($"{Product.Id.Value}: cannot store {quantity}");
            }
            Quantity += quantity;
        }

        public void RemoveExactly(Quantity quantity)
        {
            if (!CanRemove(quantity))
            {
                throw new InvalidOperationException($"{Product.Id.Value}: cannot remove {quantity}");
            }
            Quantity -= quantity;
        }
    }
}

namespace Mafi.Core.Maintenance
{
    public readonly record struct MaintenanceCosts(ProductProto Product, Quantity MaxMaintenancePerMonth);
}

namespace Mafi.Core.Entities
{
    public interface IEntityWithSimUpdate
    {
        void SimUpdate();
    }

    public sealed class EntityCosts
    {
        public ImmutableArray<ProductQuantity> Price { get; }
        public MaintenanceCosts Maintenance { get; }
        public int Workers { get; }
        public int DefaultPriority { get; }

        public EntityCosts(ImmutableArray<ProductQuantity> price, MaintenanceCosts maintenance, int workers, int defaultPriority)
        {
            Price = price;
            Maintenance = maintenance;
            Workers = workers;
            DefaultPriority = defaultPriority;
        }
    }

    public abstract class EntityProto
    {
        // Get-only: the mod writes its backing field.
        public EntityCosts Costs { get; }

        protected EntityProto(EntityCosts costs)
        {
            Costs = costs;
        }
    }
}

namespace Mafi.Core.Entities.Static
{
    public abstract class StaticEntityProto : EntityProto
    {
        public readonly record struct ID(string Value);

        public ID Id { get; }

        protected StaticEntityProto(ID id, EntityCosts costs) : base(costs)
        {
            Id = id;
        }
    }
}

namespace Mafi.Core.Factory.Recipes
{
    public interface IRecipeForUi
    {
        Duration Duration { get; }
        ImmutableArray<RecipeInput> Inputs { get; }
        ImmutableArray<RecipeOutput> Outputs { get; }
    }

    public readonly record struct RecipeInput(ProductProto Product, Quantity Quantity);

    public readonly record struct RecipeOutput(ProductProto Product, Quantity Quantity);

    public sealed class RecipeForUiData : IRecipeForUi
    {
        public Duration Duration { get; }
        public ImmutableArray<RecipeInput> Inputs { get; }
        public ImmutableArray<RecipeOutput> Outputs { get; }

        public RecipeForUiData(Duration duration, ImmutableArray<RecipeInput> inputs, ImmutableArray<RecipeOutput> outputs)
        {
            Duration = duration;
            Inputs = inputs;
            Outputs = outputs;
        }
    }
}

namespace Mafi.Core.Factory.NuclearReactors
{
    public sealed class NuclearReactorProto : StaticEntityProto
    {
        public ProductQuantity WaterInPerPowerLevel;
        public ProductQuantity SteamOutPerPowerLevel;

        public int MaxPowerLevel { get; }
        public int HeatPerOutput { get; }
        public ImmutableArray<FuelData> FuelPairs { get; }
        public EnrichmentData? Enrichment { get; }

        // Get-only: the mod writes its backing field with a new Lyst.
        public IReadOnlyList<IRecipeForUi> Recipes { get; }

        public NuclearReactorProto(ID id, EntityCosts costs, ProductQuantity waterInPerPowerLevel,
                                   ProductQuantity steamOutPerPowerLevel, int maxPowerLevel, int heatPerOutput,
                                   ImmutableArray<FuelData> fuelPairs, EnrichmentData? enrichment) : base(id, costs)
        {
            WaterInPerPowerLevel = waterInPerPowerLevel;
            SteamOutPerPowerLevel = steamOutPerPowerLevel;
            MaxPowerLevel = maxPowerLevel;
            HeatPerOutput = heatPerOutput;
            FuelPairs = fuelPairs;
            Enrichment = enrichment;
            var recipes = new Lyst<IRecipeForUi>();
            foreach (FuelData fuel in fuelPairs)
            {
                recipes.Add(new NuclearReactor.Recipe(this, fuel, maxPowerLevel * Percent.Hundred, 1, Percent.Hundred));
            }
            Recipes = recipes;
        }

        public readonly record struct FuelData(ProductProto FuelIn, ProductProto SpentFuelOut, Duration Duration);

        public readonly record struct EnrichmentStepData(int SteamReductionDiv);

        public readonly record struct EnrichmentData(ProductProto InputProduct, ProductProto OutputProduct, EnrichmentStepData Step);
    }

    public sealed class NuclearReactor : IEntityWithSimUpdate
    {
        private static readonly Quantity BufferCapacity = Quantity.One * 200;

        private readonly NuclearReactorProto m_proto;
        private readonly ProductsManager m_productsManager;
        private readonly ProductBuffer m_waterInBuffer;
        private readonly ProductBuffer m_steamOutBuffer;
        private readonly int m_heatPerOutput;
        private readonly NuclearReactorProto.EnrichmentStepData? m_enrichmentStepData;
        private int m_heatInExchanger;

        public int PowerLevel { get; set; }
        public bool IsInMeltdown { get; set; }
        public ProductBuffer WaterInBuffer => m_waterInBuffer;
        public ProductBuffer SteamOutBuffer => m_steamOutBuffer;
        public int HeatInExchanger => m_heatInExchanger;

        public NuclearReactor(NuclearReactorProto proto, ProductsManager productsManager)
        {
            m_proto = proto;
            m_productsManager = productsManager;
            m_waterInBuffer = new ProductBuffer(proto.WaterInPerPowerLevel.Product, BufferCapacity);
            m_steamOutBuffer = new ProductBuffer(proto.SteamOutPerPowerLevel.Product, BufferCapacity);
            m_heatPerOutput = proto.HeatPerOutput;
            m_enrichmentStepData = proto.Enrichment?.Step;
        }

        // Each power level yields the heat for that level's steam; turning it into steam is left
        // to whoever patches this step.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void IEntityWithSimUpdate.SimUpdate()
        {
            if (!IsInMeltdown)
            {
                m_heatInExchanger += PowerLevel * m_proto.SteamOutPerPowerLevel.Quantity.Value * m_heatPerOutput;
            }
        }

        // A UI recipe at the given power: the fuel pair, and water in and steam out per power level
        // as the prototype holds them now.
        public sealed class Recipe : IRecipeForUi
        {
            public Duration Duration { get; }
            public ImmutableArray<RecipeInput> Inputs { get; }
            public ImmutableArray<RecipeOutput> Outputs { get; }

            public Recipe(NuclearReactorProto proto, NuclearReactorProto.FuelData fuel, Percent power, int fuelCount, Percent fuelEfficiency)
            {
                Duration = new Duration(fuelEfficiency.Apply(fuel.Duration.Ticks));
                Inputs = ImmutableArray.Create(
                    new RecipeInput(fuel.FuelIn, Quantity.One * fuelCount),
                    new RecipeInput(proto.WaterInPerPowerLevel.Product,
                                    Quantity.One * power.Apply(proto.WaterInPerPowerLevel.Quantity.Value)));
                Outputs = ImmutableArray.Create(
                    new RecipeOutput(fuel.SpentFuelOut, Quantity.One * fuelCount),
                    new RecipeOutput(proto.SteamOutPerPowerLevel.Product,
                                     Quantity.One * power.Apply(proto.SteamOutPerPowerLevel.Quantity.Value)));
            }
        }
    }
}
