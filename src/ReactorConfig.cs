/*
 * Declares the cost-modifier delegate and the settings object that ConfigReader fills from the
 * config file.
 */
using Mafi.Core.Prototypes;

namespace Cydalor.Mods.COINuclearReactorModification
{
    /// <summary>
    /// Takes a cost builder and yields the final cost template; the modifiers built by ConfigReader
    /// mutate the builder and return it.
    /// </summary>
    public delegate EntityCostsTpl CostModifier(EntityCostsTpl.Builder origin);

    public class ReactorConfig
    {
        // ------------------------------ 基础参数 ------------------------------
        private const float BaseValue = 16f;

        // 倍数配置（配方3个 + 成本3个）
        public float T1RecipeMultiplier { get; set; } = 1f;
        public float T2RecipeMultiplier { get; set; } = 1f;
        public float FBRRecipeMultiplier { get; set; } = 1f;

        /// <summary>
        /// Defaults of 16/16 equal the recipe amounts a multiplier of 1 produces.
        /// </summary>
        public DataPair T1 { get; set; } = new DataPair(16, 16);
        public DataPair T2 { get; set; } = new DataPair(16, 16);
        public DataPair FBR { get; set; } = new DataPair(16, 16);

        public float T1CostMultiplier { get; set; } = 1f;
        public float T2CostMultiplier { get; set; } = 1f;
        public float FBRCostMultiplier { get; set; } = 1f;

        /// <summary>
        /// Identity modifiers keep costs unchanged when the file has no cost key for a reactor.
        /// </summary>
        public CostModifier T1Cost { get; set; } = origin => origin;
        public CostModifier T2Cost { get; set; } = origin => origin;
        public CostModifier FBRCost { get; set; } = origin => origin;
    }
}
