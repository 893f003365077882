/*
 * Runs the program against the server that the Bing collection keeps running, checking what it
 * prints and the PNG files it saves. Each test works from a fresh home with a pics folder. The
 * tests cover today's image with its caption text, a span of past days, a caption drawn at the top
 * or bottom, and refusal of a missing folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Xunit;

namespace BingDailyImage.Tests {
    [Collection("Bing")]
    public class DownloadTests {
        /// <summary>
        /// A new folder per test, since xUnit builds a new instance of the class for each test
        /// method.
        /// </summary>
        readonly string home = Run.NewFolder();

        public DownloadTests() {
            Directory.CreateDirectory(Path.Combine(home, "pics"));
        }

        [Fact]
        public void CurrentImageIsSavedWithItsDateTitleAndDescription() {
            dynamic today;
            using (var client = new WebClient()) {
                // Asks the server directly for today's entry, so the expectations come from the
                // same data the program fetches.
                today = JsonConvert.DeserializeObject(client.DownloadString(new Uri(BingStub.Url, "HPImageArchive.aspx?format=js&idx=0&n=1&mkt=en-US")));
            }
            var copyright = (string)today.images[0].copyright;

            var output = Run.Program("-c -f pics", home);

            Assert.Contains($"Image date: {Run.Today}\n", output);
            Assert.Contains($"Image title: {copyright.Substring(0, copyright.IndexOf(" ("))}\n", output);
            Assert.Contains($"Image description: {(string)today.images[0].hs[0].desc}", output);
            using (var image = Image.FromFile(Path.Combine(home, "pics", $"{Run.Today}.png"))) {
                Assert.True(image.Width >= 1024);
            }
        }

        [Fact]
        public void DaysBackSavesEveryDayTheArchiveHolds() {
            var output = Run.Program("-d 17 -f pics", home);

            // With -d 17, days 17 and 16 back are reported as gone, and only days 0 through 15,
            // that is 16 files, are expected in pics.
            Assert.Contains($"Bing image for {DateTime.Now.AddDays(-17):yyyy-MM-dd} does not exist anymore.", output);
            Assert.Contains($"Bing image for {DateTime.Now.AddDays(-16):yyyy-MM-dd} does not exist anymore.", output);
            var saved = Enumerable.Range(0, 16).Select(daysBack => $"{DateTime.Now.AddDays(-daysBack):yyyy-MM-dd}.png");
            Assert.Equal(saved.OrderBy(name => name), Directory.GetFiles(Path.Combine(home, "pics")).Select(Path.GetFileName).OrderBy(name => name));
        }

        [Fact]
        public void CaptionIsDrawnAtTheTopOrBottom() {
            foreach (var folder in new[] { "plain", "top", "bottom", "default" }) {
                Directory.CreateDirectory(Path.Combine(home, folder));
            }
            Run.Program("-c -f plain", home);
            Run.Program("-c -t top -f top", home);
            Run.Program("-c -t bottom -f bottom", home);
            // A -t placed before another option takes no value, so this run should match the
            // bottom one.
            Run.Program("-t -c -f default", home);

            Func<string, Color[]> pixelsAtTopAndBottom = folder => {
                using (var image = new Bitmap(Path.Combine(home, folder, $"{Run.Today}.png"))) {
                    // Samples the middle column a tenth of the way down and a tenth up from the
                    // bottom less 31 pixels; a 1080-high image, for example, gives rows 108 and
                    // 941.
                    return new[] { image.GetPixel(image.Width / 2, image.Height / 10), image.GetPixel(image.Width / 2, image.Height * 9 / 10 - 31) };
                }
            };
            var plain = pixelsAtTopAndBottom("plain");
            var top = pixelsAtTopAndBottom("top");
            var bottom = pixelsAtTopAndBottom("bottom");

            // A caption changes only the pixel on its own side, and the other one stays as in the
            // uncaptioned image.
            Assert.NotEqual(plain[0], top[0]);
            Assert.Equal(plain[1], top[1]);
            Assert.Equal(plain[0], bottom[0]);
            Assert.NotEqual(plain[1], bottom[1]);
            Assert.Equal(bottom, pixelsAtTopAndBottom("default"));
        }

        [Fact]
        public void MissingFolderIsRefusedAndNothingFetched() {
            var output = Run.Program("-c -f nothere", home);

            Assert.Contains("Invalid download folder specified (nothere).", output);
            Assert.DoesNotContain("Downloading", output);
            // No Pictures folder may appear in home either.
            Assert.False(Directory.Exists(Path.Combine(home, "Pictures")));
        }
    }
}
