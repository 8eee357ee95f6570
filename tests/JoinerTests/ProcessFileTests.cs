/*
 * Runs SubtitleProcessor.ProcessFile end to end on real files in a fresh temporary folder and
 * checks the join counts, the written "_joined" file and the single log message. Each test writes
 * an input with a chosen encoding through Process, which passes fixed limits and markers, then
 * reads the output back through Joined. The returned tuple is the total followed by whole-line,
 * two-line and 3/4 join counts, and the total is always their sum. Srt and Time build small SRT
 * inputs from millisecond spans for the limit cases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SubtitleFixer;
using Xunit;

namespace JoinerTests
{
    // Each test calls SubtitleProcessor.ProcessFile with the window's default fields, as
    // AutoProcessList hands them over.
    public class ProcessFileTests : IDisposable
    {
        /// <summary>
        /// Code page 1251 is used to check that a file without a byte order mark is written back in
        /// the same single-byte encoding.
        /// </summary>
        private static readonly Encoding Win1251 = Encoding.GetEncoding(1251);
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder, and Dispose
        /// removes it with everything inside.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "joiner-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Collects "tag: text" lines from the callback, and the tests expect exactly one line per
        /// processed file.
        /// </summary>
        private readonly List<string> log = new List<string>();

        private const string ExampleSrt =
            "1\r\n00:00:01,000 --> 00:00:02,000\r\nКъде си?\r\n\r\n" +
            "2\r\n00:00:02,200 --> 00:00:03,500\r\nТук съм.\r\n\r\n" +
            "3\r\n00:00:10,000 --> 00:00:12,000\r\nТова е доста по-дълъг ред от субтитри.\r\n\r\n" +
            "4\r\n00:00:12,300 --> 00:00:14,500\r\nИ още един ред след него.\r\n\r\n" +
            "5\r\n00:00:20,000 --> 00:00:21,000\r\n- Да?\r\n- Не.\r\n\r\n" +
            "6\r\n00:00:21,200 --> 00:00:22,000\r\nДобре.\r\n\r\n" +
            "7\r\n00:00:30,000 --> 00:00:31,000\r\nСам.\r\n\r\n" +
            "8\r\n00:00:33,000 --> 00:00:34,000\r\nПак сам.\r\n";

        private const string ExampleJoined =
            "1\r\n00:00:01,000 --> 00:00:03,500\r\nКъде си? Тук съм. JJ\r\n\r\n" +
            "2\r\n00:00:10,000 --> 00:00:14,500\r\nТова е доста по-дълъг ред от субтитри.\r\nИ още един ред след него. J\r\n\r\n" +
            "3\r\n00:00:20,000 --> 00:00:22,000\r\n- Да?\r\n- Не.\r\nДобре. JJJ\r\n\r\n" +
            "4\r\n00:00:30,000 --> 00:00:31,000\r\nСам.\r\n\r\n" +
            "5\r\n00:00:33,000 --> 00:00:34,000\r\nПак сам.\r\n";

        public ProcessFileTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// As the tests show, 5100 ms is the longest joined span, 4100 ms and 35 characters bound a
        /// whole-line join, 500 ms is the longest pause, and 45 characters bound a 3/4 join. "JJ"
        /// marks whole-line joins, marker marks two-line joins and "JJJ" marks 3/4 joins.
        /// </summary>
        private Tuple<int, int, int, int> Process(string name, string content, Encoding enc, string marker = "J")
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, content, enc);
            return SubtitleProcessor.ProcessFile(path, 5100, 4100, 35, marker, "JJ", 500, "JJJ", 45, (t, tag) => log.Add(tag + ": " + t));
        }

        private string Joined(string name, Encoding enc)
        {
            return File.ReadAllText(Path.Combine(dir, name), enc);
        }

        [Fact]
        public void SrtExampleJoinsWholeLineTwoLinesAndThreeFour()
        {
            // Events 1 and 2 pause 200 ms over 2500 ms and become one line, while 3 and 4 span
            // 4500 ms, over 4100, and become two lines. The two-line dialogue 5 takes 6 as a third
            // line, and 7 and 8 stay apart after a 2000 ms pause.
            Assert.Equal(Tuple.Create(3, 1, 1, 1), Process("example.srt", ExampleSrt, new UTF8Encoding(false)));
            // The throwing UTF-8 decoder fails on any invalid byte, so the output must be valid
            // UTF-8.
            Assert.Equal(ExampleJoined, Joined("example_joined.srt", new UTF8Encoding(false, true)));
            Assert.Equal("ok: example.srt → example_joined.srt: Единични: 1 | Двойни: 1 | 3/4 реда: 1", log.Single());
        }

        [Fact]
        public void SubExampleJoinsTheSameWayWithBarsBetweenLines()
        {
            string sub = "{1}{1}25\r\n{25}{50}Къде си?\r\n{55}{88}Тук съм.\r\n{250}{300}Това е доста по-дълъг ред от субтитри.\r\n" +
                         "{308}{363}И още един ред след него.\r\n{500}{525}- Да?|- Не.\r\n{530}{550}Добре.\r\n{750}{775}Сам.\r\n{825}{850}Пак сам.\r\n";

            // Written with a byte order mark, which must not hide the {1}{1} line.
            Assert.Equal(Tuple.Create(3, 1, 1, 1), Process("example.sub", sub, Encoding.UTF8));
            // At 25 frames per second, frame 25 is 1000 ms, so the pairs match the SRT case. The
            // frame-rate line is written back as "25.000".
            Assert.Equal("{1}{1}25.000\r\n{25}{88}Къде си? Тук съм. JJ\r\n" +
                         "{250}{363}Това е доста по-дълъг ред от субтитри.|И още един ред след него. J\r\n" +
                         "{500}{550}- Да?|- Не.|Добре. JJJ\r\n{750}{775}Сам.\r\n{825}{850}Пак сам.\r\n", Joined("example_joined.sub", Encoding.UTF8));
        }

        [Fact]
        public void Win1251FileIsWrittenBackIn1251()
        {
            Process("cyr.srt", ExampleSrt, Win1251);

            byte[] written = File.ReadAllBytes(Path.Combine(dir, "cyr_joined.srt"));
            // Comparing raw bytes shows the output was neither re-encoded nor given a byte order
            // mark.
            Assert.Equal(Win1251.GetBytes(ExampleJoined), written);
        }

        [Fact]
        public void UnsupportedExtensionLogsAnErrorAndWritesNothing()
        {
            Assert.Equal(Tuple.Create(0, 0, 0, 0), Process("notes.txt", ExampleSrt, Encoding.UTF8));
            Assert.Equal("err: Неподдържан формат: notes.txt", log.Single());
            // Only the input is left, so nothing was written for the unsupported file.
            Assert.Equal(new[] { "notes.txt" }, Directory.GetFiles(dir).Select(Path.GetFileName).ToArray());
        }

        [Fact]
        public void UnwritableOutputLogsAnErrorAndCountsNothing()
        {
            // A folder where the output file goes stops the write, as a locked file would.
            Directory.CreateDirectory(Path.Combine(dir, "example_joined.srt"));
            // A failed write gives zero counts, even though the joins themselves were found.
            Assert.Equal(Tuple.Create(0, 0, 0, 0), Process("example.srt", ExampleSrt, Encoding.UTF8));
            Assert.StartsWith("err: example.srt: ", log.Single());
        }

        private static string Srt(params string[] events)
        {
            // Each event is "start-end text" in ms, with "|" between its lines.
            return string.Concat(events.Select((e, i) =>
            {
                // Splitting at the first space only keeps the spaces inside the text.
                string[] parts = e.Split(new[] { ' ' }, 2);
                long[] ms = parts[0].Split('-').Select(long.Parse).ToArray();
                return (i + 1) + "\r\n" + Time(ms[0]) + " --> " + Time(ms[1]) + "\r\n" + parts[1].Replace("|", "\r\n") + "\r\n\r\n";
            }));
        }

        private static string Time(long ms)
        {
            // For example, 1501 gives "00:00:01,501".
            return TimeSpan.FromMilliseconds(ms).ToString(@"hh\:mm\:ss\,fff");
        }

        [Theory]
        // A pause of 501 ms is over the 500 ms limit.
        [InlineData("0-1000 Едно.", "1501-2500 Две.", 0, 0, 0)]
        // 36 visible characters are over the 35 of a whole line, so the pair becomes two lines.
        [InlineData("0-1000 Осемнадесет знака!", "1200-2000 Осемнадесет знака!", 0, 1, 0)]
        // A span of 4200 ms is over the 4.1 s of a whole line, so the pair becomes two lines.
        [InlineData("0-1000 Едно.", "1200-4200 Две.", 0, 1, 0)]
        // A span of 5200 ms is over the 5.1 s limit.
        [InlineData("0-1000 Едно.", "1200-5200 Две.", 0, 0, 0)]
        // Three lines of 46 visible characters are over the 45 of a 3/4 join.
        [InlineData("0-1000 Първият ред тук.|Вторият ред тук.", "1200-2000 И третият ред.", 0, 0, 0)]
        // Three lines of 45 visible characters make a 3/4 join.
        [InlineData("0-1000 Първият ред тук.|Вторият ред тук.", "1200-2000 И третият ред", 0, 0, 1)]
        public void JoinsKeepTheirLimits(string a, string b, int singles, int doubles, int threeFours)
        {
            var r = Process("rule.srt", Srt(a, b), new UTF8Encoding(false));
            // Each row expects at most one kind of join, so the total is simply the sum of the
            // three.
            Assert.Equal(Tuple.Create(singles + doubles + threeFours, singles, doubles, threeFours), r);
        }

        [Fact]
        public void EmptyMarkerAddsNothing()
        {
            Process("mark.srt", Srt("0-1000 Едно.", "1200-4200 Две."), new UTF8Encoding(false), "");
            // The output ends with one line break, though Srt ended the input with a blank line.
            Assert.Equal("1\r\n00:00:00,000 --> 00:00:04,200\r\nЕдно.\r\nДве.\r\n", Joined("mark_joined.srt", Encoding.UTF8));
        }
    }
}
