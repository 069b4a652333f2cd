/*
 * Tests the built AlmeRo.exe. WPF does not load here, so the program is loaded with
 * Assembly.LoadFrom and only its resources and the WPF-free Log type are reached.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace AlmeRo.Tests {
    public class ProgramTests {
        static readonly Assembly program = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "AlmeRo.exe"));

        [Fact]
        public void CarriesTheOrbImageThatTheWindowReads() {
            Assert.Contains("orb.png", program.GetManifestResourceNames());
            using (var s = program.GetManifestResourceStream("orb.png")) {
                var head = new byte[8];
                Assert.Equal(8, s.Read(head, 0, 8));
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A }, head);
            }
        }

        [Fact]
        public void LogAppendsTimestampedLinesAndNeverThrows() {
            string dir = Path.Combine(Path.GetTempPath(), "almero-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Log takes its path from the temp folder when the type is first touched.
            Environment.SetEnvironmentVariable("TMPDIR", dir);
            string file = Path.Combine(dir, "AlmeRo.log");
            File.WriteAllText(file, "before\n");
            var write = program.GetType("AlmeRo.Log").GetMethod("Write", BindingFlags.Public | BindingFlags.Static);

            write.Invoke(null, new object[] { "first" });
            write.Invoke(null, new object[] { "second" });

            string[] lines = File.ReadAllLines(file);
            Assert.Equal(3, lines.Length);
            Assert.Equal("before", lines[0]);
            Assert.Matches(new Regex(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2} first$"), lines[1]);
            Assert.Matches(new Regex(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2} second$"), lines[2]);

            File.Delete(file);
            Directory.CreateDirectory(file);
            write.Invoke(null, new object[] { "lost" });
            Directory.Delete(dir, true);
        }
    }
}
