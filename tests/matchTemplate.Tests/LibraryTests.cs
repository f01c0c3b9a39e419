/*
 * Checks Library.Standard.ParseArgs, Library.Standard.GetFiles and Library.Log by calling them
 * in-process. ParseArgs is checked on switch specs, and GetFiles on wildcard expansion. The
 * GetFiles and Log tests each work in their own temp folder or file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace matchTemplate.Tests
{
    // Library.Standard と Library.Log を直接呼ぶテスト
    public class LibraryTests
    {
        [Fact]
        public void ParseArgs_SwitchSpecification()
        {
            // Each spec entry gives how many values a switch takes: "t" takes one and "rtf" none.
            // With int.MaxValue, "debug" takes "d1" and "d2" and stops at "--".
            var spec = new Dictionary<string, int>() { { "t", 1 }, { "rtf", 0 }, { "debug", int.MaxValue } };
            var result = Library.Standard.ParseArgs(
                new[] { "-t", "a.png", "-T", "-x", "-rtf", "free", "-unknown", "-debug", "d1", "d2", "--", "-t", "b" }, spec);

            // 値の数だけ取る (2回目の -t の値は "-x")、大文字小文字は区別しない
            Assert.Equal(new[] { "a.png", "-x" }, result["t"]);
            // A switch with zero values still gets a key with an empty list.
            Assert.Empty(result["rtf"]);
            // 仕様にない SW と -- 以降は SW なしの値
            Assert.Equal(new[] { "free", "-unknown", "-t", "b" }, result[""]);
            Assert.Equal(new[] { "d1", "d2" }, result["debug"]);

            // 仕様なしなら全て SW として次の SW まで値を取る
            var free = Library.Standard.ParseArgs(new[] { "-a", "1", "2", "-b" });
            Assert.Equal(new[] { "1", "2" }, free["a"]);
            Assert.Empty(free["b"]);
            // No key for switch-less values exists when there are none.
            Assert.False(free.ContainsKey(""));
        }

        [Fact]
        public void GetFiles_WildcardsAndMissingName()
        {
            var dir = Path.Combine(Path.GetTempPath(), "libtest" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "a1.txt"), "");
            File.WriteAllText(Path.Combine(dir, "a2.txt"), "");
            File.WriteAllText(Path.Combine(dir, "b.txt"), "");

            // The empty entry adds nothing, and "a*.txt" expands to a1 and a2. The result is
            // sorted because the expansion order isn't asserted.
            var files = Library.Standard.GetFiles(new[] { Path.Combine(dir, "a*.txt"), "", Path.Combine(dir, "b.txt") });
            files.Sort();
            Assert.Equal(new[] { Path.Combine(dir, "a1.txt"), Path.Combine(dir, "a2.txt"), Path.Combine(dir, "b.txt") }, files);

            var missing = Path.Combine(dir, "c*.txt");
            // A pattern matching no file throws a plain Exception whose message is the pattern
            // itself.
            Assert.Equal(missing, Assert.Throws<Exception>(() => Library.Standard.GetFiles(new[] { missing })).Message);
        }

        [Fact]
        public void Log_AppendsToFile()
        {
            var fileName = Path.GetTempFileName();
            File.WriteAllText(fileName, "before\n");

            // With true, the log appends: the existing "before" line must survive.
            var log = new Library.Log(fileName, true);
            log.WriteLine("[{0}]", "値");
            log.ElapsedWriteLine("lap {0}", 1);
            // Dispose comes before reading so the written lines are in the file.
            log.Dispose();

            var lines = File.ReadAllLines(fileName);
            Assert.Equal("before", lines[0]);
            Assert.Equal("[値]", lines[1]);
            // ElapsedWriteLine puts two time values in "<< >>" before the formatted text.
            Assert.Matches(@"^<< \d\d:\d\d:\d\d\.\d+ \d\d:\d\d:\d\d\.\d+ >> lap 1$", lines[2]);
        }
    }
}
