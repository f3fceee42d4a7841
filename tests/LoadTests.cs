/*
 * Checks that loading the mod once registers all eighteen WAAM options, takes VerboseLog and the
 * template map from the config that Game wrote, and leaves the others at their defaults. It also
 * checks that the load log reports every patch installed and none failed.
 */
using System.Text.RegularExpressions;
using MelonLoader;
using Xunit;

namespace WAAMP.Tests
{
    public class LoadTests : GameTest
    {
        [Fact]
        public void LoadRegistersOptionsFromConfigAndInstallsEveryPatch()
        {
            var options = MelonPreferences.GetCategory("WAAM").Entries;
            Assert.Equal(18, options.Count);
            Assert.True(WaampMod.Verbose.Value);          // from the config file
            Assert.Equal("grind", WaampMod.TemplateMap.Value);
            Assert.Equal(3f, WaampMod.ScatterMaxHeight.Value);  // default
            var m = Regex.Match(Game.LoadLog, @"Patches: (\d+) installed, 0 failed\.");
            Assert.True(m.Success, Game.LoadLog);
            Assert.Equal("17", m.Groups[1].Value);        // 13 in Install, 4 in TeamPick.Install
        }
    }
}
