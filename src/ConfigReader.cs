/*
 * Reads a text file of key=value lines that scale three reactor recipes (T1, T2, FBR) and their
 * building costs, and publishes the result in Current. LoadConfig resets Current, writes a default
 * file when none exists, and otherwise routes each key through ParseConfigItem into the recipe or
 * cost parser. Those parsers clamp the multiplier into its range and store it. After every line is
 * parsed, CalculateFinalRecipeValues turns the recipe multipliers into water and steam amounts.
 * Cost multipliers become CostModifier delegates that later rescale an EntityCostsTpl.Builder
 * through FieldInfo handles that ReflectionCache obtains from COINReactorMod.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Mafi;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;
using Mafi.Collections;

namespace Cydalor.Mods.COINuclearReactorModification
{
    /// <summary>
    /// Current starts with the ReactorConfig defaults and is replaced by each LoadConfig call.
    /// </summary>
    public static class ConfigReader
    {
        private const string ConfigFileName = "NuclearReactorConfig.txt";
        private static readonly string _defaultConfigFilePath;
        /// <summary>
        /// Starts equal to the default path; CreateDefaultConfig moves it to the Mods fallback when
        /// writing next to the DLL is denied, and later loads then read from there.
        /// </summary>
        private static string _actualConfigFilePath;

        // 倍数范围（支持小数，如1.5/2.0，确保数值落地）
        private const float Min_Recipe_Multiplier = 0.1f;
        /// <summary>
        /// Recipe multipliers are clamped to 0.1–10, so the base value of 16 yields recipe amounts
        /// from 2 (1.6 rounded) up to 160.
        /// </summary>
        private const float Max_Recipe_Multiplier = 10f;
        private const float Base_Recipe_Value = 16f; // 基础配方值
        private const float Min_Cost_Multiplier = 0.1f;
        /// <summary>
        /// Cost multipliers are clamped to 0.1–2.0, so costs can at most double.
        /// </summary>
        private const float Max_Cost_Multiplier = 2.0f;
        /// <summary>
        /// Used in place of any value that float.TryParse rejects.
        /// </summary>
        private const float Default_Multiplier = 1f;

        public static ReactorConfig Current { get; private set; } = new ReactorConfig();

        /// <summary>
        /// Resolves the config path from the directory of the loaded assembly; any exception on the
        /// way falls back to BaseDirectory/Mods/NuclearReactorConfig.txt.
        /// </summary>
        static ConfigReader()
        {
            try
            {
                Assembly modAssembly = typeof(ConfigReader).Assembly;
                string modDllPath = Path.GetDirectoryName(modAssembly.Location);
                _defaultConfigFilePath = Path.Combine(modDllPath, ConfigFileName);
                _actualConfigFilePath = _defaultConfigFilePath;
                Log.Info($"[核反应堆Mod] Mod DLL目录: {modDllPath}");
                Log.Info($"[核反应堆Mod] 默认配置路径: {_defaultConfigFilePath}");
            }
            catch (Exception ex)
            {
                _defaultConfigFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Mods", ConfigFileName);
                _actualConfigFilePath = _defaultConfigFilePath;
                Log.Error($"[核反应堆Mod] 获取DLL路径失败: {ex.Message}");
                Log.Info($"[核反应堆Mod] 已使用默认 fallback 路径: {_defaultConfigFilePath}");
            }
        }

        public static void LoadConfig()
        {
            try
            {
                // A fresh config means keys absent from the file keep their defaults instead of
                // values from an earlier load.
                Current = new ReactorConfig();

                // On first run the default file is only written, not parsed; Current keeps
                // defaults equal to what that file contains, all multipliers 1 and recipes 16/16.
                bool isFirstRun = !File.Exists(_actualConfigFilePath);
                if (isFirstRun)
                {
                    CreateDefaultConfig();
                    Log.Info("[核反应堆Mod] 已创建默认配置文件（支持小数倍数，如1.5）");
                }
                else
                {
                    // 解析配置文件
                    var dataPairs = File.ReadAllLines(_actualConfigFilePath)
                                        .Where(line => !string.IsNullOrWhiteSpace(line) && !line.TrimStart().StartsWith("#"))
                                        .Select(line => line.Split('=').Select(p => p.Trim()).ToArray())
                                        .Where(parts => parts.Length == 2);

                    // Blank lines and lines starting with # are skipped; a line whose split on '='
                    // gives other than two parts (no '=', or a second '=') is dropped silently.
                    // Keys are matched case-sensitively, and a key repeated later in the file
                    // overwrites the earlier value.
                    foreach (var parts in dataPairs)
                    {
                        ParseConfigItem(parts[0], parts[1]);
                    }

                    // 计算最终配方数值
                    CalculateFinalRecipeValues();

                    // 打印最终生效值（核心：验证倍数已落地）
                    Log.Info($"[核反应堆Mod] 配置文件最终生效值：");
                    Log.Info($"  T1配方：倍数={Current.T1RecipeMultiplier:F1} → 水={Current.T1.water}, 蒸汽={Current.T1.steam}");
                    Log.Info($"  T2配方：倍数={Current.T2RecipeMultiplier:F1} → 水={Current.T2.water}, 蒸汽={Current.T2.steam}");
                    Log.Info($"  FBR配方：倍数={Current.FBRRecipeMultiplier:F1} → 水={Current.FBR.water}, 蒸汽={Current.FBR.steam}");
                    Log.Info($"  T1成本：倍数={Current.T1CostMultiplier:F1}（{Current.T1CostMultiplier*100:F0}%）");
                    Log.Info($"  T2成本：倍数={Current.T2CostMultiplier:F1}（{Current.T2CostMultiplier*100:F0}%）");
                    Log.Info($"  FBR成本：倍数={Current.FBRCostMultiplier:F1}（{Current.FBRCostMultiplier*100:F0}%）");

                    Log.Info($"[核反应堆Mod] 配置加载完成: {_actualConfigFilePath}");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[核反应堆Mod] 加载配置失败: {ex.Message}");
            }
        }

        // 计算最终配方数值
        private static void CalculateFinalRecipeValues()
        {
            // T1配方：16×倍数 → 取接近值（16×2=32）
            float t1Target = Base_Recipe_Value * Current.T1RecipeMultiplier;
            // Example: multiplier 1.5 gives 16 × 1.5 = 24, so water and steam are both 24;
            // multiplier 0.1 gives 1.6, which rounds to 2.
            int t1Water = FindValidValue(t1Target);
            int t1Steam = t1Water; // 确保水=蒸汽
            // Water and steam are always equal, so the input-to-output ratio of 1:1 is kept at
            // every multiplier.
            Current.T1 = new DataPair(Math.Max(t1Water, 1), Math.Max(t1Steam, 1));

            // T2配方：16×倍数 → 取接近值（16×2=32）
            float t2Target = Base_Recipe_Value * Current.T2RecipeMultiplier;
            int t2Water = FindValidValue(t2Target);
            int t2Steam = t2Water;
            Current.T2 = new DataPair(Math.Max(t2Water, 1), Math.Max(t2Steam, 1));

            // FBR配方：16×倍数 → 取接近值（16×2=32）
            float fbrTarget = Base_Recipe_Value * Current.FBRRecipeMultiplier;
            int fbrWater = FindValidValue(fbrTarget);
            int fbrSteam = fbrWater;
            Current.FBR = new DataPair(Math.Max(fbrWater, 1), Math.Max(fbrSteam, 1));
        }

        // 辅助方法：取离目标值最近的整数（确保200%倍数落地）
        private static int FindValidValue(float targetValue)
        {
            // 直接四舍五入（16×2=32 → 32）
            int rounded = (int)Math.Round(targetValue);
            // Rounding uses Math.Round's default round-half-to-even, so a target of exactly 8.5
            // gives 8; the floor of 1 keeps a recipe amount from reaching 0.
            return Math.Max(rounded, 1);
        }

        /// <summary>
        /// The written file holds every recognised key at 1.0, so parsing it back leaves Current
        /// unchanged.
        /// </summary>
        private static void CreateDefaultConfig()
        {
            string[] defaultConfig = new string[]
            {
                "# 核反应堆Mod配置文件",
                "# 配方配置（支持小数，0.1~10.0倍，如1.5=1.5倍）",
                "T1_Multiplier=1.0",
                "T2_Multiplier=1.0",
                "FBR_Multiplier=1.0",
                "",
                "# 成本配置（支持小数，0.1~2.0倍，如1.5=150%，0.8=80%）",
                "T1_CostMultiplier=1.0",
                "T2_CostMultiplier=1.0",
                "FBR_CostMultiplier=1.0"
            };

            try
            {
                File.WriteAllLines(_actualConfigFilePath, defaultConfig);
                Log.Info($"[核反应堆Mod] 默认配置已创建: {_actualConfigFilePath}");
            }
            catch (UnauthorizedAccessException)
            {
                // Only an access denial is handled here; any other write error propagates to
                // LoadConfig's catch and is logged there, leaving the path unchanged.
                string fallbackPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Mods", ConfigFileName);
                Directory.CreateDirectory(Path.GetDirectoryName(fallbackPath));
                File.WriteAllLines(fallbackPath, defaultConfig);
                // Redirecting the path makes the next LoadConfig find and read this file instead
                // of recreating it.
                _actualConfigFilePath = fallbackPath;
                Log.Warning($"[核反应堆Mod] 权限不足，已在Mods目录创建配置: {fallbackPath}");
            }
        }

        /// <summary>
        /// The recipe branch excludes keys containing "Cost" so that *_CostMultiplier keys reach
        /// the cost parser; a key ending in _Multiplier but naming no known reactor is parsed and
        /// logged yet stored nowhere.
        /// </summary>
        private static void ParseConfigItem(string configKey, string configValue)
        {
            if (configKey.EndsWith("_Multiplier") && !configKey.Contains("Cost"))
            {
                ParseRecipeMultiplier(configKey, configValue);
            }
            else if (configKey.EndsWith("_CostMultiplier"))
            {
                ParseCostMultiplier(configKey, configValue);
            }
            else
            {
                Log.Warning($"[核反应堆Mod] 未知配置项: {configKey}");
            }
        }

        private static void ParseRecipeMultiplier(string key, string value)
        {
            float multiplier;
            // InvariantCulture makes "1.5" parse the same under every system locale, and a
            // comma-decimal value such as "1,5" is rejected and replaced by 1.0.
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out multiplier))
            {
                Log.Warning($"[核反应堆Mod] 配方项{key}输入无效（需小数，如1.5），按1.0倍处理");
                multiplier = Default_Multiplier;
            }
            // 范围校验
            float validMulti = ClampFloat(multiplier, Min_Recipe_Multiplier, Max_Recipe_Multiplier);
            // A difference above 0.01 means clamping changed the value; for example 12 becomes 10
            // and triggers the warning.
            if (Math.Abs(validMulti - multiplier) > 0.01f)
            {
                Log.Warning($"[核反应堆Mod] 配方项{key}超范围（0.1~10.0），按{validMulti:F1}倍处理");
            }
            Log.Info($"[核反应堆Mod] 配方项{key}：输入{multiplier:F1} → 有效{validMulti:F1}倍");

            // Only these exact keys are stored, so the config file must use this spelling and
            // case.
            if (key == "T1_Multiplier") Current.T1RecipeMultiplier = validMulti;
            else if (key == "T2_Multiplier") Current.T2RecipeMultiplier = validMulti;
            else if (key == "FBR_Multiplier") Current.FBRRecipeMultiplier = validMulti;
        }

        private static void ParseCostMultiplier(string key, string value)
        {
            float multiplier;
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out multiplier))
            {
                Log.Warning($"[核反应堆Mod] 成本项{key}输入无效（需小数，如1.5），按1.0倍处理");
                multiplier = Default_Multiplier;
            }
            // 范围校验
            float validMulti = ClampFloat(multiplier, Min_Cost_Multiplier, Max_Cost_Multiplier);
            if (Math.Abs(validMulti - multiplier) > 0.01f)
            {
                Log.Warning($"[核反应堆Mod] 成本项{key}超范围（0.1~2.0），按{validMulti:F1}倍处理");
            }
            Log.Info($"[核反应堆Mod] 成本项{key}：输入{multiplier:F1} → 有效{validMulti:F1}倍");

            // The multiplier is stored for logging and the delegate is rebuilt from it, so both
            // always match for each reactor.
            if (key == "T1_CostMultiplier")
            {
                Current.T1CostMultiplier = validMulti;
                Current.T1Cost = CreateCostModifier(validMulti);
            }
            else if (key == "T2_CostMultiplier")
            {
                Current.T2CostMultiplier = validMulti;
                Current.T2Cost = CreateCostModifier(validMulti);
            }
            else if (key == "FBR_CostMultiplier")
            {
                Current.FBRCostMultiplier = validMulti;
                Current.FBRCost = CreateCostModifier(validMulti);
            }
        }

        private static float ClampFloat(float value, float min, float max)
        {
            // Returns min for values below range and max for values above it; values inside the
            // range pass through unchanged.
            return value < min ? min : (value > max ? max : value);
        }

        /// <summary>
        /// The returned delegate edits the builder it receives in place and returns that same
        /// builder. Each of the three sections runs only when its FieldInfo handle was found, so a
        /// missing handle skips just that part. An exception partway through leaves the earlier
        /// sections already changed.
        /// </summary>
        private static CostModifier CreateCostModifier(float costFactor)
        {
            return (EntityCostsTpl.Builder orig) =>
            {
                try
                {
                    // The first touch of ReflectionCache here triggers its static constructor, so
                    // handles are looked up when a modifier first runs, not when it is created.
                    if (ReflectionCache.b_ma != null)
                    {
                        Quantity originalMaintenance = (Quantity)ReflectionCache.b_ma.GetValue(orig);
                        Quantity modifiedMaintenance = MultiplyQuantity(originalMaintenance, costFactor);
                        Log.Info($"[核反应堆Mod] 维护成本修改: {originalMaintenance.Value} → {modifiedMaintenance.Value}");
                        ReflectionCache.b_ma.SetValue(orig, modifiedMaintenance);
                    }

                    if (ReflectionCache.b_w != null)
                    {
                        int originalWorkers = (int)ReflectionCache.b_w.GetValue(orig);
                        // Example: 5 workers at factor 0.1 give 0.5, which rounds to 0
                        // (half-to-even) and is then raised to the floor of 1.
                        int modifiedWorkers = (int)Math.Round(originalWorkers * costFactor);
                        modifiedWorkers = Math.Max(modifiedWorkers, 1);
                        Log.Info($"[核反应堆Mod] 工人数量修改: {originalWorkers} → {modifiedWorkers}");
                        ReflectionCache.b_w.SetValue(orig, modifiedWorkers);
                    }

                    if (ReflectionCache.b_pq != null)
                    {
                        // Entries are copied into a new list in the same order with the same
                        // product keys, and the whole list is swapped in afterwards; the original
                        // list object is not modified.
                        var originalQuantities = (Lyst<System.Collections.Generic.KeyValuePair<ProductProto.ID, Quantity>>)
                            ReflectionCache.b_pq.GetValue(orig);
                        var modifiedQuantities = new Lyst<System.Collections.Generic.KeyValuePair<ProductProto.ID, Quantity>>();

                        foreach (var kvp in originalQuantities)
                        {
                            Quantity originalQty = kvp.Value;
                            Quantity modifiedQty = MultiplyQuantity(originalQty, costFactor);
                            Log.Info($"[核反应堆Mod] 建造成本修改: {kvp.Key.Value} {originalQty.Value} → {modifiedQty.Value}");
                            modifiedQuantities.Add(new System.Collections.Generic.KeyValuePair<ProductProto.ID, Quantity>(kvp.Key, modifiedQty));
                        }

                        ReflectionCache.b_pq.SetValue(orig, modifiedQuantities);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"[核反应堆Mod] 成本修改失败: {ex.Message}");
                    // Returns the partly modified builder so the caller still gets a usable cost
                    // template.
                    return orig;
                }

                return orig;
            };
        }

        /// <summary>
        /// Works on the raw long inside Quantity and builds a new Quantity through a non-public
        /// constructor; if the field is not found or any reflection step throws, the input is
        /// returned unscaled.
        /// </summary>
        private static Quantity MultiplyQuantity(Quantity quantity, float factor)
        {
            try
            {
                FieldInfo field = typeof(Quantity).GetField("m_value", BindingFlags.NonPublic | BindingFlags.Instance);
                if (field == null)
                {
                    return quantity;
                }

                long originalValue = (long)field.GetValue(quantity);
                // Example: a stored value of 3 at factor 1.5 gives 4.5, which rounds to 4
                // (half-to-even).
                long modifiedValue = (long)Math.Round(originalValue * factor);
                // The floor of 1 also turns a zero quantity into 1.
                modifiedValue = Math.Max(modifiedValue, 1L);

                return (Quantity)Activator.CreateInstance(
                    typeof(Quantity),
                    BindingFlags.NonPublic | BindingFlags.Instance,
                    null,
                    new object[] { modifiedValue },
                    null
                );
            }
            catch (Exception ex)
            {
                Log.Error($"[核反应堆Mod] 数量计算失败: {ex.Message}");
                return quantity;
            }
        }

        /// <summary>
        /// Each handle is used only when non-null, so a partial lookup still lets the other cost
        /// parts be scaled.
        /// </summary>
        private static class ReflectionCache
        {
            public static FieldInfo b_ma, b_mp, b_w, b_pq;

            /// <summary>
            /// Field handles are read once, on the first cost change, as the values of the static
            /// fields of the non-public nested type Reflections of COINReactorMod. A missing type
            /// leaves all four handles null.
            /// </summary>
            static ReflectionCache()
            {
                Type modType = typeof(COINReactorMod);
                Type reflectionsType = modType.GetNestedType("Reflections", BindingFlags.NonPublic);

                if (reflectionsType == null)
                {
                    Log.Error("[核反应堆Mod] 无法找到Reflections嵌套类，成本修改将失效！");
                    return;
                }

                // Each Reflections field is expected to hold a FieldInfo; a missing field or one
                // holding another type leaves the handle null through the null-conditional call
                // and the as cast.
                b_mp = reflectionsType.GetField("b_mp", BindingFlags.Static | BindingFlags.Public)?.GetValue(null) as FieldInfo;
                b_ma = reflectionsType.GetField("b_ma", BindingFlags.Static | BindingFlags.Public)?.GetValue(null) as FieldInfo;
                b_w = reflectionsType.GetField("b_w", BindingFlags.Static | BindingFlags.Public)?.GetValue(null) as FieldInfo;
                b_pq = reflectionsType.GetField("b_pq", BindingFlags.Static | BindingFlags.Public)?.GetValue(null) as FieldInfo;

                if (b_mp == null) Log.Error("[核反应堆Mod] 缺失b_mp字段，维护成本产品无法修改！");
                if (b_ma == null) Log.Error("[核反应堆Mod] 缺失b_ma字段，维护成本数量无法修改！");
                if (b_w == null) Log.Error("[核反应堆Mod] 缺失b_w字段，工人数量无法修改！");
                if (b_pq == null) Log.Error("[核反应堆Mod] 缺失b_pq字段，建造成本无法修改！");
            }
        }
    }

    // DataPair用int，适配配方数值
    public readonly struct DataPair
    {
        public int water { get; }
        public int steam { get; }
        /// <summary>
        /// Both constructors set enabled to true, so only default(DataPair), whose amounts are
        /// zero, reports it as false.
        /// </summary>
        public bool enabled { get; }

        public DataPair(int w, int s)
        {
            water = w;
            steam = s;
            enabled = true;
        }

        /// <summary>
        /// Builds a pair with equal water and steam, matching how recipe amounts are computed.
        /// </summary>
        public DataPair(int q) : this(q, q) { }
    }

    [Copyright("数据源")]
    public class ModificatedQuantities
    {
        [Copyright("配方修改: 在下面的类中重写各常量,名字与反应堆类型对应,默认值相当于new DataPair(16), 相应配方变化与之成较为严格的正比例关系(自动取整),留空以禁用.")]
        public class Recipes
        {
            /// <summary>
            /// No static constructor assigns these, so each holds default(DataPair): zero amounts
            /// and enabled false.
            /// </summary>
            public static readonly DataPair T1;
            public static readonly DataPair T2;
            public static readonly DataPair FBR;
        }
        [Copyright("消耗修改: 重写下列委托实现.")]
        public class Costs
        {
            /// <summary>
            /// Each delegate returns the builder it receives, leaving costs unchanged.
            /// </summary>
            public static readonly CostModifier T1 = (EntityCostsTpl.Builder orig) => orig;
            public static readonly CostModifier T2 = (EntityCostsTpl.Builder orig) => orig;
            public static readonly CostModifier FBR = (EntityCostsTpl.Builder orig) => orig;
        }
    }
}
