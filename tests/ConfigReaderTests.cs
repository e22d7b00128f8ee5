/*
 * Checks ConfigReader against the config file on disk. With no file, loading writes the six
 * default keys and yields the base values. A file written again afterwards is read with values
 * clamped or replaced by defaults.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Cydalor.Mods.COINuclearReactorModification.Tests
{
    public class ConfigReaderTests
    {
        [Fact]
        public void FirstLoadWritesDefaultsAndLaterLoadsClampAndFallBack()
        {
            File.Delete(TestConfig.FilePath);
            ConfigReader.LoadConfig();

            string[] keys = File.ReadAllLines(TestConfig.FilePath)
                                .Where(l => !l.StartsWith("#") && l.Contains('=')).ToArray();
            Assert.Equal(new[] { "T1_Multiplier=1.0", "T2_Multiplier=1.0", "FBR_Multiplier=1.0",
                                 "T1_CostMultiplier=1.0", "T2_CostMultiplier=1.0", "FBR_CostMultiplier=1.0" }, keys);
            Assert.Equal((16, 16), (ConfigReader.Current.T1.water, ConfigReader.Current.T1.steam));
            Assert.Equal(1f, ConfigReader.Current.FBRCostMultiplier);

            TestConfig.Write("T1_Multiplier=1.5", "T2_Multiplier=abc", "FBR_Multiplier=15", "Unknown_Key=3",
                             "T1_CostMultiplier=9");
            // 1.5 scales 16 to 24. The non-numeric T2 value falls back to 1.0, giving 16. 15 is
            // expected to clamp to 10, giving 160. The unknown key is ignored, and a cost
            // multiplier of 9 is expected to clamp to 2.
            ConfigReader.LoadConfig();

            ReactorConfig c = ConfigReader.Current;
            Assert.Equal((24, 24), (c.T1.water, c.T1.steam));
            Assert.Equal((16, 16), (c.T2.water, c.T2.steam));
            Assert.Equal((160, 160), (c.FBR.water, c.FBR.steam));
            Assert.Equal(2f, c.T1CostMultiplier);
        }
    }
}
