// 示例：代替游戏加载本 mod（注册原型 → 各阶段调用 → 运行 T1 反应堆若干步 → 卸载）
using System;
using System.Linq;
using Cydalor.Mods.COINuclearReactorModification;
using Mafi;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Factory.NuclearReactors;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

var db = new ProtosDb();
var registrator = new ProtoRegistrator(db);
// Fills the database with the base products and the three reactor prototypes before the mod's
// phases run, because the mod's registration changes these prototypes.
Mafi.Base.NuclearReactorsData.RegisterData(registrator);

var coinMod = new COINReactorMod(new ModManifest());
// The phases are called through IMod, in the order the interface declares them.
IMod mod = coinMod;
var resolver = new DependencyResolver();
mod.RegisterPrototypes(registrator);
mod.RegisterDependencies(new DependencyResolverBuilder(), db, false);
mod.EarlyInit(resolver);
mod.Initialize(resolver, false);

foreach (NuclearReactorProto p in db.All<NuclearReactorProto>())
{
    Console.WriteLine($"== {p.Id.Value}: 每功率级 水={p.WaterInPerPowerLevel.Quantity} 蒸汽={p.SteamOutPerPowerLevel.Quantity}");
    foreach (var r in p.Recipes)
    {
        Console.WriteLine($"  配方 {r.Duration}: {string.Join(" + ", r.Inputs.Select(i => $"{i.Quantity} {i.Product.Id.Value}"))}"
                          + $" -> {string.Join(" + ", r.Outputs.Select(o => $"{o.Quantity} {o.Product.Id.Value}"))}");
    }
    Console.WriteLine($"  成本: {string.Join(", ", p.Costs.Price.Select(q => $"{q.Quantity} {q.Product.Id.Value}"))};"
                      + $" 维护 {p.Costs.Maintenance.MaxMaintenancePerMonth} {p.Costs.Maintenance.Product.Id.Value};"
                      + $" 工人 {p.Costs.Workers}; 优先级 {p.Costs.DefaultPriority}");
}

// First throws if no reactor has this id.
NuclearReactorProto t1 = db.All<NuclearReactorProto>().First(p => p.Id.Value == "NuclearReactor");
var productsManager = new ProductsManager();
// With PowerLevel 1, T1's 16 steam per power level and 40 heat per output, each step adds 1 × 16 ×
// 40 = 640 heat, as long as the config leaves T1's steam at 16.
var reactor = new NuclearReactor(t1, productsManager) { PowerLevel = 1 };
for (int step = 1; step <= 5; step++)
{
    // StoreExactly throws once the 200 capacity would be passed; 5 × 20 = 100 water fits even if
    // none is used.
    reactor.WaterInBuffer.StoreExactly(Quantity.One * 20);
    ((IEntityWithSimUpdate)reactor).SimUpdate();
    Console.WriteLine($"第{step}步: 剩余水={reactor.WaterInBuffer.Quantity} 蒸汽={reactor.SteamOutBuffer.Quantity} 剩余热量={reactor.HeatInExchanger}");
}
// Both totals add up all five steps, because the reactor reports to this one ProductsManager.
Console.WriteLine($"产品统计: 水(燃料消耗)={productsManager.TotalDestroyed(reactor.WaterInBuffer.Product, DestroyReason.UsedAsFuel)}"
                  + $" 蒸汽(生产)={productsManager.TotalCreated(reactor.SteamOutBuffer.Product, CreateReason.Produced)}");

// After this, steps no longer turn heat and water into steam (see the tests).
coinMod.Dispose();
