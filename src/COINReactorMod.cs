/*
 * Retunes nuclear reactor prototypes and adds a per-tick water-to-steam conversion to running
 * reactors. During prototype registration, each supported reactor prototype gets new costs: the
 * base game's cost template is copied into a builder and then passed through a config-supplied
 * transform. When that reactor's config entry is enabled, the prototype also gets new water and
 * steam quantities and a rebuilt UI recipe list. All of these changes are written into non-public
 * or compiler-generated fields through the Reflections handles. Initialize loads the config again
 * and applies the Harmony patches tagged COINRP, so the reactor update postfix only runs after
 * that call. Dispose removes those patches.
 */
using Mafi;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.NuclearReactors;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Maintenance;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace Cydalor.Mods.COINuclearReactorModification;

/// <summary>
/// Also IDisposable, so the Harmony patches applied in Initialize can be removed again in Dispose.
/// </summary>
public sealed class COINReactorMod : IMod, IDisposable
{
    /// <summary>
    /// Single source for the mod name, used as Name and as the bracketed prefix that
    /// Formatters.Message puts on every log line this class writes.
    /// </summary>
    private static readonly string sName = "COINuclearReactorModification";

    public string Name => sName;
    public int Version => 1;
    public bool IsUiOnly => false;

    /// <summary>
    /// Each read creates a new empty config object; the tunable values are read from
    /// ConfigReader.Current instead.
    /// </summary>
    public Option<IConfig> ModConfig => Option<IConfig>.Some(new COINReactorModConfig());

    /// <summary>
    /// The id given here scopes both PatchCategory in Initialize and UnpatchAll in Dispose, so
    /// unpatching touches only this mod's patches.
    /// </summary>
    public readonly Harmony hInstance;

    public ModManifest Manifest { get; }
    public ModJsonConfig JsonConfig { get; }

    public COINReactorMod(ModManifest manifest)
    {
        Manifest = manifest;
        JsonConfig = new ModJsonConfig(this);
        // Creating the Harmony instance applies nothing by itself; patching waits for Initialize.
        hInstance = new Harmony("COINReactorMod");
    }

    public sealed class COINReactorModConfig : IConfig { }

    // 字符串拼接
    private static class Formatters
    {
        /// <summary>
        /// Formats one maintenance line as a two-space indent, the product id, " x ", the monthly
        /// maximum and a newline.
        /// </summary>
        public static string ProductPair(MaintenanceCosts c)
        {
            return $"  {c.Product.Id.Value} x {c.MaxMaintenancePerMonth.Value}\n";
        }

        public static string ProductPair(ProductQuantity c)
        {
            return "  " + c.Product.Id.Value + " x " + c.Quantity.Value + "\n";
        }

        public static string Message(string s)
        {
            return "[" + sName + "] " + s;
        }

        /// <summary>
        /// Doubled braces in the interpolated string emit literal braces, so w=4 and s=8 log the
        /// two values inside one braced pair after the prototype id.
        /// </summary>
        public static string RecipeTpl(StaticEntityProto.ID id, int w, int s)
        {
            return Message($"修补原型:{id.Value} 值:{{水:{w}, 蒸汽:{s}}}");
        }

        /// <summary>
        /// Prints only the maintenance line, default priority and workers; the costs' product
        /// quantities are not listed.
        /// </summary>
        public static string CostTpl(EntityCosts cost)
        {
            string bp = ProductPair(cost.Maintenance);
            bp += $"  (其他信息)\n  默认优先级: {cost.DefaultPriority}\n  工人: {cost.Workers}";
            return Message("当前成本:\n  (建筑和维护成本)\n" + bp);
        }

        public static string DetectTpl(string s)
        {
            return Message("检测到原型 " + s + "！");
        }
    }

    // 反射挂载
    // 简单版: 直接上反射获取field
    private static class Reflections {
        // 基本上就把protected和private域撅出来了
        public static readonly System.Reflection.FieldInfo ect_ma =
            typeof(EntityCostsTpl).GetField("m_maintenance",
                                            System.Reflection.BindingFlags.Instance
                                            |System.Reflection.BindingFlags.NonPublic)!;

        /// <summary>
        /// The b_ handles point at the builder's private fields, which cvtBuilder fills from the
        /// template fields read through ect_ma, ect_pq, ect_w and ect_dp. If a name does not match,
        /// GetField returns null, and the ! only hides that until the first GetValue or SetValue
        /// throws.
        /// </summary>
        public static readonly System.Reflection.FieldInfo b_mp =
            typeof(EntityCostsTpl.Builder).GetField("m_maintenanceProduct",
                                            System.Reflection.BindingFlags.Instance
                                            |System.Reflection.BindingFlags.NonPublic)!;

        public static readonly System.Reflection.FieldInfo b_ma =
            typeof(EntityCostsTpl.Builder).GetField("m_maintenance",
                                            System.Reflection.BindingFlags.Instance
                                            |System.Reflection.BindingFlags.NonPublic)!;

        public static readonly System.Reflection.FieldInfo b_eb =
            typeof(EntityCostsTpl.Builder).GetField("m_extraBufferDuration",
                                            System.Reflection.BindingFlags.Instance
                                            |System.Reflection.BindingFlags.NonPublic)!;

        public static readonly System.Reflection.FieldInfo b_im =
            typeof(EntityCostsTpl.Builder).GetField("m_initialMaintenanceBoost",
                                            System.Reflection.BindingFlags.Instance
                                            |System.Reflection.BindingFlags.NonPublic)!;

        public static readonly System.Reflection.FieldInfo ect_pq =
            typeof(EntityCostsTpl).GetField("m_productQuantities",
                                            System.Reflection.BindingFlags.Instance
                                            |System.Reflection.BindingFlags.NonPublic)!;

        public static readonly System.Reflection.FieldInfo b_pq =
            typeof(EntityCostsTpl.Builder).GetField("m_productQuantities",
                                            System.Reflection.BindingFlags.Instance
                                            |System.Reflection.BindingFlags.NonPublic)!;

        public static readonly System.Reflection.FieldInfo ect_w =
            typeof(EntityCostsTpl).GetField("m_workers",
                                            System.Reflection.BindingFlags.Instance
                                            |System.Reflection.BindingFlags.NonPublic)!;

        public static readonly System.Reflection.FieldInfo b_w =
            typeof(EntityCostsTpl.Builder).GetField("m_workers",
                                            System.Reflection.BindingFlags.Instance
                                            |System.Reflection.BindingFlags.NonPublic)!;

        public static readonly System.Reflection.FieldInfo ect_dp =
            typeof(EntityCostsTpl).GetField("m_defaultPriority",
                                            System.Reflection.BindingFlags.Instance
                                            |System.Reflection.BindingFlags.NonPublic)!;

        public static readonly System.Reflection.FieldInfo b_dp =
            typeof(EntityCostsTpl.Builder).GetField("m_defaultPriority",
                                            System.Reflection.BindingFlags.Instance
                                            |System.Reflection.BindingFlags.NonPublic)!;

        /// <summary>
        /// Looked up with default binding flags, so these two must be public instance fields; they
        /// are the water input and steam output quantities that RegisterPrototypes replaces.
        /// </summary>
        public static readonly System.Reflection.FieldInfo wippl =
            typeof(NuclearReactorProto).GetField("WaterInPerPowerLevel")!;

        public static readonly System.Reflection.FieldInfo soppl =
            typeof(NuclearReactorProto).GetField("SteamOutPerPowerLevel")!;

        // 自动属性的值存放在编译器生成的 backing field 中，只能通过反射直接写入。
        public static readonly System.Reflection.FieldInfo rcp =
            typeof(NuclearReactorProto).GetField("<Recipes>k__BackingField",
                                            System.Reflection.BindingFlags.Instance
                                            |System.Reflection.BindingFlags.NonPublic)!;

        /// <summary>
        /// Costs is declared on EntityProto, so its backing field is looked up on that type; the
        /// handle still works on a NuclearReactorProto instance.
        /// </summary>
        public static readonly System.Reflection.FieldInfo cost =
            typeof(EntityProto).GetField("<Costs>k__BackingField",
                                            System.Reflection.BindingFlags.Instance
                                            |System.Reflection.BindingFlags.NonPublic)!;
        /// <summary>
        /// This handle and the ones below read a live reactor in the postfix: exchanger heat,
        /// enrichment step data, heat per output, the products manager, and the water and steam
        /// buffers.
        /// </summary>
        public static readonly System.Reflection.FieldInfo hie =
            typeof(NuclearReactor).GetField("m_heatInExchanger",
                                            System.Reflection.BindingFlags.Instance
                                            |System.Reflection.BindingFlags.NonPublic)!;
        public static readonly System.Reflection.FieldInfo ed =
            typeof(NuclearReactor).GetField("m_enrichmentStepData",
                                            System.Reflection.BindingFlags.Instance
                                            |System.Reflection.BindingFlags.NonPublic)!;
        public static readonly System.Reflection.FieldInfo hpo =
            typeof(NuclearReactor).GetField("m_heatPerOutput",
                                            System.Reflection.BindingFlags.Instance
                                            |System.Reflection.BindingFlags.NonPublic)!;
        public static readonly System.Reflection.FieldInfo pm =
            typeof(NuclearReactor).GetField("m_productsManager",
                                            System.Reflection.BindingFlags.Instance
                                            |System.Reflection.BindingFlags.NonPublic)!;
        public static readonly System.Reflection.FieldInfo wib =
            typeof(NuclearReactor).GetField("m_waterInBuffer",
                                            System.Reflection.BindingFlags.Instance
                                            |System.Reflection.BindingFlags.NonPublic)!;
        public static readonly System.Reflection.FieldInfo sob =
            typeof(NuclearReactor).GetField("m_steamOutBuffer",
                                            System.Reflection.BindingFlags.Instance
                                            |System.Reflection.BindingFlags.NonPublic)!;
    }

    // 核心修改
    [HarmonyPatch(typeof(Mafi.Core.Factory.NuclearReactors.NuclearReactor),
                  "Mafi.Core.Entities.IEntityWithSimUpdate.SimUpdate")]
    [HarmonyPatchCategory("COINRP")]
    public class Patch
    {
        // 将函数后处理 实际上等于重载
        [HarmonyPostfix]
        public static void Postfix(NuclearReactor __instance)
        {
            // 如果没熔毁就继续, 这样熔毁的时候还是走原先的流程 (确信)
            if (!__instance.IsInMeltdown)
            {
                // Runs after each reactor SimUpdate, an explicit interface method, hence the
                // qualified name in the patch attribute. Outside meltdown, it turns water into
                // steam paid for by exchanger heat, after the original update has run.
                ProductsManager pm = (ProductsManager)Reflections.pm.GetValue(__instance)!;
                ProductBuffer wib = (ProductBuffer)Reflections.wib.GetValue(__instance)!;
                ProductBuffer sob = (ProductBuffer)Reflections.sob.GetValue(__instance)!;
                var ed = (NuclearReactorProto.EnrichmentStepData?)Reflections.ed.GetValue(__instance)!;

                // 水转蒸汽
                int ist = MafiMath.Max(ed.HasValue ? ed.Value.SteamReductionDiv : 1, 1);
                // Heat cost of one unit is heat per output times the enrichment step's steam
                // divisor. The divisor is clamped to at least 1, so a missing step or a zero
                // divisor leaves the multiplier unchanged.
                int ihpo = (int)Reflections.hpo.GetValue(__instance)! * ist;
                int init = (int)Reflections.hie.GetValue(__instance)!;
                // Units are limited by both water and heat. With heat per output 20 and divisor 2,
                // one unit costs 40; 130 heat and 5 water give min(5, floor(130/40)) = 3.
                int ct = MafiMath.Min(wib.Quantity.Value, MafiMath.FloorDiv(init, ihpo));
                Quantity qt = Quantity.One * ct;

                // 液体入液体出
                if (ct > 0 && wib.CanRemove(qt) && sob.CanStore(qt))
                {
                    // Only the heat spent is subtracted. In the example, 130 - 40*3 leaves 10 in
                    // the exchanger for later ticks.
                    Reflections.hie.SetValue(__instance,
                                             (int)Reflections.hie.GetValue(__instance)! - (ihpo * ct));
                    // Water and steam move one for one: ct units leave the water buffer and ct
                    // units enter the steam buffer.
                    wib.RemoveExactly(qt);
                    // The buffers are changed directly, so each removal and creation is also
                    // reported to the products manager, as fuel use and as production.
                    pm.ProductDestroyed(wib.Product, qt, DestroyReason.UsedAsFuel);
                    sob.StoreExactly(qt);
                    pm.ProductCreated(sob.Product, qt, CreateReason.Produced);
                }
            }
        }
    }

    // 将成本模板复制到新的构建器
    private static EntityCostsTpl.Builder cvtBuilder(EntityCostsTpl tpl)
    {
        // Starts from the builder returned by Costs.Build. Copies the template's maintenance,
        // product list, workers and priority into the builder's private fields, so the config
        // transform begins from the base game's numbers.
        EntityCostsTpl.Builder c = Mafi.Base.Costs.Build;
        var m = (EntityCostsTpl.MaintenanceCostsTpl)Reflections.ect_ma.GetValue(tpl)!;
        Reflections.b_mp.SetValue(c, m.Product);
        Reflections.b_ma.SetValue(c, m.Quantity);
        Reflections.b_eb.SetValue(c, m.ExtraBufferDuration);
        Reflections.b_im.SetValue(c, m.InitialMaintenanceBoost);
        // The template holds its products as an immutable array, which is converted with ToLyst
        // before being stored in the builder.
        Reflections.b_pq.SetValue(c,
            ((ImmutableArray<KeyValuePair<ProductProto.ID, Quantity>>)Reflections.ect_pq.GetValue(tpl)!).ToLyst());
        Reflections.b_w.SetValue(c, Reflections.ect_w.GetValue(tpl));
        Reflections.b_dp.SetValue(c, Reflections.ect_dp.GetValue(tpl));
        return c;
    }

    /// <summary>
    /// Visits every reactor prototype in the database; ids not matched below only log a warning and
    /// keep their original data.
    /// </summary>
    public void RegisterPrototypes(ProtoRegistrator registrator)
    {
        Log.Info(Formatters.Message("开始修补反应堆原型。"));
        // Loaded here as well as in Initialize, because ConfigReader.Current is read during this
        // registration.
        ConfigReader.LoadConfig();

        foreach (var p in registrator.PrototypesDb.All<NuclearReactorProto>()) {
            Log.Info(Formatters.DetectTpl(p.Id.Value));

            DataPair? dt = null;
            // Dispatch is on the exact id string; each supported id picks its own config data
            // entry and cost transform.
            switch (p.Id.Value) {
                case "NuclearReactor":
                    dt = ConfigReader.Current.T1;
                    // Costs are replaced before the enabled check, so a reactor's cost change
                    // applies even when its recipe changes are disabled.
                    Reflections.cost.SetValue(p,
                        ConfigReader.Current.T1Cost
                        .Invoke(cvtBuilder(Mafi.Base.Costs.Buildings.NuclearReactor))
                        .MapToEntityCosts(registrator));
                    break;
                case "NuclearReactorT2":
                    dt = ConfigReader.Current.T2;
                    Reflections.cost.SetValue(p,
                        ConfigReader.Current.T2Cost
                        .Invoke(cvtBuilder(Mafi.Base.Costs.Buildings.NuclearReactorT2))
                        .MapToEntityCosts(registrator));
                    break;
                case "FastBreederReactor":
                    dt = ConfigReader.Current.FBR;
                    // FastBreederReactor takes its base cost numbers from the NuclearReactorT3
                    // template.
                    Reflections.cost.SetValue(p,
                        ConfigReader.Current.FBRCost
                        .Invoke(cvtBuilder(Mafi.Base.Costs.Buildings.NuclearReactorT3))
                        .MapToEntityCosts(registrator));
                    break;
                default:
                    Log.Warning(Formatters.Message("不支持的反应堆原型。"));
                    // continue skips the cost log and all recipe work for unsupported ids.
                    continue;
            }
            Log.Info(Formatters.CostTpl(p.Costs));
            // A null entry is treated like a disabled one.
            if (!dt.HasValue || !dt.Value.enabled) {
                Log.Info(Formatters.Message("此原型的配方修改已禁用。"));
                continue;
            }

            // 下文是循环数据的反射注入
            var wb = (ProductQuantity)Reflections.wippl.GetValue(p)!;
            // Only the product of each current value is kept. The quantities become the configured
            // numbers, so water=4 and steam=8 store 4 water in and 8 steam out.
            var wt = (ProductQuantity)Reflections.soppl.GetValue(p)!;

            int w = dt.Value.water;
            int s = dt.Value.steam;

            Reflections.wippl.SetValue(p, wb.Product.WithQuantity(w));
            Reflections.soppl.SetValue(p, wt.Product.WithQuantity(s));

            // The recipe list is rebuilt from scratch, with one recipe per fuel pair. It replaces
            // the prototype's Recipes through the backing field.
            var rcp = new Lyst<IRecipeForUi>();

            foreach (NuclearReactorProto.FuelData fuel in p.FuelPairs) {
                rcp.Add(new NuclearReactor.Recipe(p, fuel, p.MaxPowerLevel * Percent.Hundred, 1, Percent.Hundred));
            }

            // The enrichment entry borrows the first fuel recipe's duration; with no fuel pairs it
            // gets zero.
            Duration d = rcp.Count > 0 ? rcp.First.Duration : Duration.Zero;

            if (p.Enrichment.HasValue) {
                NuclearReactorProto.EnrichmentData e = p.Enrichment.Value;
                // apparently this creates a dedicated reactor process:
                // Input (x = 0)
                // |
                // v (duration)
                // Output (x = 0).
                // setting x to 0 makes it not "spend" its inputs.
                rcp.Add(new RecipeForUiData(d, ImmutableArray.Create<RecipeInput>(new RecipeInput(e.InputProduct, Quantity.Zero)), ImmutableArray.Create<RecipeOutput>(new RecipeOutput(e.OutputProduct, Quantity.Zero))));
            }
            Reflections.rcp.SetValue(p, rcp);

            Log.Info(Formatters.RecipeTpl(p.Id, w, s));
            // Values are read back after writing, so the log shows what the prototype fields
            // actually hold.
            var fwb = (ProductQuantity)Reflections.wippl.GetValue(p)!;
            var fwt = (ProductQuantity)Reflections.soppl.GetValue(p)!;
            Log.Info(Formatters.Message($"配方修改完成: 水={fwb.Quantity.Value}, 蒸汽={fwt.Quantity.Value}"));
        }
        Log.Info(Formatters.Message("预修补结束。"));
    }

    // 可以让mod在一个阶段访问其他阶段的mod
    // 该方法将mod依赖关系注册进系统全局
    public void RegisterDependencies(
        DependencyResolverBuilder depBuilder,
        ProtosDb protosDb,
        bool wasLoaded
    )
    {
        // 暂不需要
    }

    // 应是在游戏存档加载之后、任何实体（Entities）开始工作前的重塑阶段
    // 利用 DependencyResolver
    //   让 Mod 从资源底层直接接管并重写游戏的核心运行逻辑。
    public void EarlyInit(DependencyResolver resolver)
    {
        // 暂不需要
    }

    // 初始化Public呈现 (无滞后)
    public void Initialize(DependencyResolver resolver, bool gameWasLoaded)
    {
        ConfigReader.LoadConfig();
        // Only patches tagged COINRP are applied, so the SimUpdate postfix takes effect from this
        // call on.
        hInstance.PatchCategory("COINRP");
    }

    public void MigrateJsonConfig(VersionSlim fromVersion, Dict<string, object> oldConfig)
    {
        // 暂不需要
    }

    public void Dispose()
    {
        // Removes only the patches registered under this instance's Harmony id.
        hInstance?.UnpatchAll(hInstance.Id);
    }
}
