using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SubtitleFixer;
using Xunit;

namespace FixerTests {
    // Each test goes through SubtitleProcessor.HandleFile, as the window hands it every file.
    public class HandleFileTests : IDisposable {
        private static readonly Encoding Win1251 = Encoding.GetEncoding(1251);
        private readonly string dir = Path.Combine(Path.GetTempPath(), "fixer-" + Guid.NewGuid().ToString("N"));

        public HandleFileTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        private string Write(string name, string content, Encoding enc) {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, content, enc);
            return path;
        }

        [Fact]
        public void Utf8SrtLosesDashGetsStretchedTimingsAndTwoCopies() {
            string path = Write("a.srt", "1\r\n00:00:01,000 --> 00:00:02,000\r\n- Здравей, как си днес?\r\n\r\n" +
                                         "2\r\n00:00:04,000 --> 00:00:05,000\r\nДобре съм.\r\n", new UTF8Encoding(false));

            FixerProcessResult res = SubtitleProcessor.HandleFile(path);

            string expected = "1\r\n00:00:01,000 --> 00:00:03,850\r\nЗдравей, как си днес?\r\n\r\n" +
                              "2\r\n00:00:04,000 --> 00:00:06,100\r\nДобре съм.\r\n";
            Assert.Equal(Path.Combine(dir, "a_Fixed_UTF8.srt"), res.SavedPath);
            Assert.Equal(expected, File.ReadAllText(res.SavedPath, new UTF8Encoding(false, true)));
            Assert.Equal(expected, File.ReadAllText(Path.Combine(dir, "a_Fixed_1251.srt"), Win1251));
            Assert.Equal(1, res.DashesRemoved);
            Assert.Equal(2, res.ExtendedCount);
        }

        [Fact]
        public void SubKeepsStartFramesAndWritesItsHeaderBack() {
            string path = Write("b.sub", "{1}{1}25\r\n{25}{50}- Първи ред тук\r\n{100}{125}Втори|ред\r\n", new UTF8Encoding(false));

            FixerProcessResult res = SubtitleProcessor.HandleFile(path);

            // Lines end as the platform ends them, and the last one with CRLF, as in the input.
            string nl = Environment.NewLine;
            Assert.Equal("{1}{1}25.000" + nl + "{25}{96}Първи ред тук" + nl + "{100}{152}Втори|ред\r\n", File.ReadAllText(res.SavedPath));
            Assert.Equal(1, res.DashesRemoved);
        }

        [Fact]
        public void Win1251InputGivesOneFixedFileIn1251() {
            string path = Write("c.srt", "1\r\n00:00:01,000 --> 00:00:02,000\r\n- Кратко.\r\n", Win1251);

            FixerProcessResult res = SubtitleProcessor.HandleFile(path);

            Assert.Equal(Path.Combine(dir, "c_fixed.srt"), res.SavedPath);
            Assert.Equal("1\r\n00:00:01,000 --> 00:00:03,100\r\nКратко.\r\n", File.ReadAllText(res.SavedPath, Win1251));
            Assert.Equal(new[] { "c.srt", "c_fixed.srt" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n).ToArray());
        }

        [Fact]
        public void MissingPathOrUnwritableOutputGivesNull() {
            Assert.Null(SubtitleProcessor.HandleFile(Path.Combine(dir, "none.srt")));
            // A folder where the output file goes stops the write, as a locked file would.
            Directory.CreateDirectory(Path.Combine(dir, "d_fixed.srt"));
            Assert.Null(SubtitleProcessor.HandleFile(Write("d.srt", "1\r\n00:00:01,000 --> 00:00:02,000\r\nКратко.\r\n", Win1251)));
        }

        // Runs one SRT built from (start, end, text) entries and gives the ends written for them.
        private int[] FixedEnds(params object[] entries) {
            var sb = new StringBuilder();
            for (int i = 0; i < entries.Length; i += 3) {
                sb.Append($"{i / 3 + 1}\n{Srt((int)entries[i])} --> {Srt((int)entries[i + 1])}\n{entries[i + 2]}\n\n");
            }
            string saved = SubtitleProcessor.HandleFile(Write("r.srt", sb.ToString(), new UTF8Encoding(false))).SavedPath;
            return Regex.Matches(File.ReadAllText(saved), @"--> (\d+):(\d+):(\d+),(\d+)").Cast<Match>()
                .Select(m => ((int.Parse(m.Groups[1].Value) * 60 + int.Parse(m.Groups[2].Value)) * 60 + int.Parse(m.Groups[3].Value)) * 1000 + int.Parse(m.Groups[4].Value))
                .ToArray();
        }

        private static string Srt(int ms) {
            return TimeSpan.FromMilliseconds(ms).ToString(@"hh\:mm\:ss\,fff");
        }

        // A text of that many visible characters, in italics, on one line or split over two.
        private static string Text(int visible, bool twoLines) {
            string t = new string('я', visible);
            return twoLines ? "<i>" + t.Substring(0, visible / 2) + "</i>\n" + t.Substring(visible / 2) : "<i>" + t + "</i>";
        }

        [Theory]
        // One line: under 15 visible characters, 15-29, 30-44, and 45 or more, which has no tier.
        [InlineData(14, false, 2100)]
        [InlineData(15, false, 3100)]
        [InlineData(30, false, 3800)]
        [InlineData(45, false, 2100)]
        // Two lines: 15-29, 30-44, 45-64, 65-99, and 100 or more, which has no tier.
        [InlineData(15, true, 3100)]
        [InlineData(30, true, 3800)]
        [InlineData(45, true, 5100)]
        [InlineData(65, true, 6100)]
        [InlineData(100, true, 2100)]
        public void MinimumDurationFollowsVisibleLengthAndLineCount(int visible, bool twoLines, int duration) {
            Assert.Equal(new[] { 1000 + duration }, FixedEnds(1000, 1500, Text(visible, twoLines)));
        }

        [Theory]
        // The minimum end of 4100 is cut to 150 ms before the next start.
        [InlineData(1000, 2000, 17, 3000, 2850)]
        // A text over 12 characters is stretched to 150 ms before a start 1-1000 ms away...
        [InlineData(0, 2100, 13, 2800, 2650)]
        // ...but not one of 12 characters...
        [InlineData(0, 2100, 12, 2800, 2100)]
        // ...nor towards a start over 1000 ms away...
        [InlineData(0, 2100, 13, 3200, 2100)]
        // ...nor when the entry would last over 3.5 s.
        [InlineData(0, 3800, 30, 4500, 3800)]
        public void EndKeepsTheGapAndStretchesWithinLimits(int start, int end, int visible, int nextStart, int expectedEnd) {
            Assert.Equal(expectedEnd, FixedEnds(start, end, Text(visible, false), nextStart, nextStart + 3000, "Следващ.")[0]);
        }
    }
}
