using System.IO;
using Xunit;

// ConfigReader and the Harmony patches are static state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cydalor.Mods.COINuclearReactorModification.Tests
{
    // NuclearReactorConfig.txt next to COINReactorMod.dll, as ConfigReader looks for it.
    internal static class TestConfig
    {
        public static readonly string FilePath =
            Path.Combine(Path.GetDirectoryName(typeof(ConfigReader).Assembly.Location), "NuclearReactorConfig.txt");

        public static void Write(params string[] lines)
        {
            File.WriteAllLines(FilePath, lines);
        }
    }
}
