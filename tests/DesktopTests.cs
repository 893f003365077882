/*
 * Runs the program with -c -b against a desktop that setup.sh prepares in home, with stubs/desktop
 * on LD_LIBRARY_PATH for library lookup, then checks the wallpaper file and the Mono registry
 * values it leaves in home.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace BingDailyImage.Tests {
    [Collection("Bing")]
    public class DesktopTests {
        [Fact]
        public void LastImageBecomesTheWallpaper() {
            var home = Run.NewFolder();
            Directory.CreateDirectory(Path.Combine(home, "pics"));
            // Runs setup.sh with home as both HOME and working folder, so what it prepares lands
            // in this test's folder.
            Run.Command("bash", $"\"{Run.RepoFile("stubs/desktop/setup.sh")}\"", home);

            var output = Run.Program("-c -b -f pics", home, new Dictionary<string, string> { ["LD_LIBRARY_PATH"] = Run.RepoFile("stubs/desktop") });

            Assert.Contains("Setting destop background... Done.", output);
            // The expected path is relative, as -f was given the relative folder pics.
            Assert.Equal($"pics/{Run.Today}.png\n", File.ReadAllText(Path.Combine(home, ".wallpaper")));
            var values = XDocument.Load(Path.Combine(home, ".mono/registry/CurrentUser/control panel/desktop/values.xml")).Root.Elements("value");
            Assert.Equal("10", values.Single(value => (string)value.Attribute("name") == "WallpaperStyle").Value);
            Assert.Equal("0", values.Single(value => (string)value.Attribute("name") == "TileWallpaper").Value);
        }
    }
}
