/*
 * Checks the command line by running the program with no arguments for its usage text, and by
 * calling BingDailyImage's option parsers directly on argument lists.
 */
using System.Collections.Generic;
using Xunit;

namespace BingDailyImage.Tests {
    public class CommandLineTests {
        [Fact]
        public void NoOptionsPrintsUsageScreen() {
            var output = Run.Program("", Run.NewFolder());
            Assert.Contains("BingDailyImage v1.0 - Download desktop wallpaper images from Bing\nCopyright © 2026, Example Author", output);
            Assert.Contains("Usage: BingDailyImage [-c] [-d [days]] [-f folder] [-t [top|bottom]] [-b]", output);
            Assert.Contains("-s query       Queries BingDailyImage service state", output);
        }

        [Fact]
        public void OptionValuesFollowTheirRules() {
            // A command word counts only when it directly follows -s, so any option in between
            // voids it.
            Assert.True(BingDailyImage.HasServiceCommand(new List<string> { "-s", "start" }, "start"));
            Assert.False(BingDailyImage.HasServiceCommand(new List<string> { "-s", "-c", "start" }, "start"));
            Assert.False(BingDailyImage.HasServiceCommand(new List<string> { "start" }, "start"));

            // With no number right after it, -d means 14 days.
            Assert.Equal(14, BingDailyImage.GetCommandLineDValue(new List<string> { "-d" }));
            Assert.Equal(14, BingDailyImage.GetCommandLineDValue(new List<string> { "-d", "-c" }));
            Assert.Equal(3, BingDailyImage.GetCommandLineDValue(new List<string> { "-d", "3" }));

            // Enclosing quote marks are stripped even when they differ.
            Assert.Equal("my pics", BingDailyImage.GetCommandLineFValue(new List<string> { "-f", "\"my pics'" }));
        }
    }
}
