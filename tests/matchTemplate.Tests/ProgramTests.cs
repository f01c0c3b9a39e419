/*
 * Runs the built matchTemplate.exe as a separate process and checks its exit code and standard
 * output for each command-line case. Images is a class fixture: xUnit builds it once and gives it
 * to every ProgramTests test. Its constructor writes all the input images into one unique temp
 * folder. Run starts the program in that folder under mono and returns the exit code and trimmed
 * output. Tests that write files (list.txt, made/out.txt, error.txt) leave them in that shared
 * folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace matchTemplate.Tests
{
    /// <summary>
    /// テスト用の画像を作業フォルダーに作る。
    /// s.png: 200x150 のランダムな画像、t.png: その (50,40) から切り出した 30x20 のテンプレート
    /// </summary>
    public class Images
    {
        /// <summary>
        /// The GUID suffix gives each fixture its own folder, so separate test runs don't share
        /// files.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "matchTemplateTest" + Guid.NewGuid().ToString("N"));

        public Images()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "sub"));
            // Seed 1 makes the pixels the same on every run. With random noise, the template's
            // exact match is at (50,40) only.
            var random = new Random(1);
            using (var search = new Bitmap(200, 150, PixelFormat.Format24bppRgb))
            using (var other = new Bitmap(30, 20, PixelFormat.Format24bppRgb))
            {
                for (var y = 0; y < 150; y++)
                {
                    for (var x = 0; x < 200; x++)
                    {
                        search.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
                        // other.png's pixels are rewritten on every pass, so it holds unrelated
                        // noise and matches poorly against s.png.
                        other.SetPixel(x % 30, y % 20, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
                    }
                }
                search.Save(Path.Combine(Dir, "s.png"), ImageFormat.Png);
                // ImageErrors uses s.bmp where reading the image resolution is expected to fail
                // (codes 16 and 19).
                search.Save(Path.Combine(Dir, "s.bmp"), ImageFormat.Bmp);
                other.Save(Path.Combine(Dir, "other.png"), ImageFormat.Png);
                // The 30x20 crop at (50,40) gives the expected "50,40,30,20" position and size
                // fields.
                using (var template = search.Clone(new Rectangle(50, 40, 30, 20), PixelFormat.Format24bppRgb))
                {
                    template.Save(Path.Combine(Dir, "t.png"), ImageFormat.Png);
                    template.Save(Path.Combine(Dir, "sub", "t.png"), ImageFormat.Png);
                    // The Japanese name is what the Shift_JIS wildcard list in TemplateList must
                    // find.
                    template.Save(Path.Combine(Dir, "テンプレート.png"), ImageFormat.Png);
                    // GIF uses a palette, so t.gif's pixels change and its similarity falls below
                    // 1.
                    template.Save(Path.Combine(Dir, "t.gif"), ImageFormat.Gif);
                }
            }

            // pages.tif: 48x32 96dpi の2ページ、t192.png: 1ページ目の (20,12) の 16x12 を2倍にした 192dpi の画像
            foreach (var name in new[] { "pages.tif", "t192.png" })
            {
                // pages.tif and t192.png are ready-made files copied from the data folder next to
                // the test assembly.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name), Path.Combine(Dir, name));
            }
            using (var pages = new Bitmap(Path.Combine(Dir, "pages.tif")))
            {
                // Frame index 1 is the second page. The crop at (13,9) of size 16x12 is what Pages
                // expects to find on page 2.
                pages.SelectActiveFrame(FrameDimension.Page, 1);
                using (var template = pages.Clone(new Rectangle(13, 9, 16, 12), PixelFormat.Format24bppRgb))
                {
                    template.Save(Path.Combine(Dir, "p2.png"), ImageFormat.Png);
                }
            }
            // The .png extension with non-image content drives the exception case (code 99).
            File.WriteAllText(Path.Combine(Dir, "notimage.png"), "not an image");
        }

        /// <summary>matchTemplate.exe を mono で実行して、終了コードと標準出力を返す</summary>
        public Tuple<int, string> Run(params string[] args)
        {
            // UseShellExecute must be false for standard output to be redirected.
            var info = new ProcessStartInfo("mono")
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // Each argument is wrapped in double quotes, so an empty string still arrives as an
            // argument. For example, "-t","" becomes -t "", which yields error code 1.
            info.Arguments = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "matchTemplate.exe") + "\"" + string.Concat(args.Select(arg => " \"" + arg + "\""));
            // LANG is set to C.UTF-8 so the child writes UTF-8, which matches
            // StandardOutputEncoding. Otherwise the Japanese text would not compare equal.
            info.EnvironmentVariables["LANG"] = "C.UTF-8";
            using (var process = Process.Start(info))
            {
                // Output is read to the end before WaitForExit; waiting first could block once the
                // pipe buffer fills.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Trailing newlines are trimmed so single-line results compare exactly.
                return Tuple.Create(process.ExitCode, output.TrimEnd('\n'));
            }
        }
    }

    public class ProgramTests : IClassFixture<Images>
    {
        private readonly Images images;

        public ProgramTests(Images images)
        {
            this.images = images;
        }

        /// <summary>
        /// Success means exit code 0 and stdout exactly equal to expected.
        /// </summary>
        private void AssertRun(string expected, params string[] args)
        {
            var result = images.Run(args);
            Assert.Equal(Tuple.Create(0, expected), result);
        }

        [Theory]
        [InlineData("")]
        [InlineData("-?")]
        [InlineData("-help -t t.png -s s.png")]
        public void Usage(string args)
        {
            // The empty InlineData splits into no arguments, which also prints usage; "-help"
            // overrides the other switches.
            var result = images.Run(args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal(0, result.Item1);
            Assert.Contains("テンプレートマッチング                                          1.0.0.0", result.Item2);
            Assert.Contains("-tl テンプレート画像リストファイル名", result.Item2);
        }

        [Fact]
        public void ErrorCodeList()
        {
            // -ec lists each error code on its own line, followed by its message.
            var result = images.Run("-ec", "-t", "t.png", "-s", "s.png");
            Assert.Equal(0, result.Item1);
            Assert.Contains("13\n最大スレッド数は1以上の数値を指定してください。", result.Item2);
            Assert.EndsWith("99\n例外が発生しました。 'エラーメッセージ'", result.Item2);
        }

        [Fact]
        public void OneTemplate()
        {
            // With one template, the output is similarity,x,y,width,height.
            AssertRun("1,50,40,30,20", "-t", "t.png", "-s", "s.png");
        }

        [Fact]
        public void SeveralTemplates()
        {
            // With several templates, a 1-based index comes first. other.png scores lower, so the
            // second template, t.png, wins with "2".
            AssertRun("2,1,50,40,30,20", "-t", "other.png", "-t", "t.png", "-s", "s.png");
            // -rtf prints the file name instead of the index, and "sub/t.png" is shown without its
            // folder.
            AssertRun("t.png,1,50,40,30,20", "-t", "sub/t.png", "-t", "other.png", "-s", "s.png", "-rtf");
        }

        [Fact]
        public void TemplateList()
        {
            // Shift_JIS のリストでワイルドカードを使う、-tl があれば -t は無視される
            File.WriteAllText(Path.Combine(images.Dir, "list.txt"), "other.png\r\nテ*.png\r\n", Encoding.GetEncoding("shift_jis"));
            // The list holds other.png and a wildcard. missing.png is ignored; used, it would fail
            // with code 2.
            AssertRun("テンプレート.png,1,50,40,30,20", "-tl", "list.txt", "-t", "missing.png", "-s", "s.png", "-rtf");
        }

        [Theory]
        [InlineData("1,13.23,10.58,7.94,5.29", "mm", "comma")]
        [InlineData("1\t0.52\t0.42\t0.31\t0.21", "inch", "tab")]
        [InlineData("1 50 40 30 20", "pixel", "space")]
        public void UnitAndDelimiter(string expected, string unit, string delimiter)
        {
            // Traced: 50 px at 96 dpi is 50/96*25.4 = 13.23 mm, or 50/96 = 0.52 inch.
            AssertRun(expected, "-t", "t.png", "-s", "s.png", "-u", unit, "-d", delimiter);
        }

        [Fact]
        public void Pages()
        {
            var all = images.Run("-t", "p2.png", "-s", "pages.tif");
            Assert.Equal(0, all.Item1);
            // Without -p, there is one result line per page.
            var lines = all.Item2.Split('\n');
            Assert.Equal(2, lines.Length);
            Assert.Equal("1,13,9,16,12", lines[1]);
            // Page 1 has no exact copy, so its similarity is not 1.
            Assert.NotEqual("1", lines[0].Split(',')[0]);

            // -p 2 limits the search to the second page.
            AssertRun("1,13,9,16,12", "-t", "p2.png", "-s", "pages.tif", "-p", "2");
        }

        [Fact]
        public void DeemedSimilarityAndThreadCount()
        {
            // t.gif (類似度 1 未満) が先に 0.9 に達するので t.png は処理されない
            AssertRun("2,1,50,40,30,20", "-t", "t.gif", "-t", "t.png", "-s", "s.png");
            // Without -ds, t.png is also tried and wins with 2,1. With -ds 0.9, t.gif reaches 0.9
            // first and search stops, so only its result is printed. -tcm 1 means the thread [1]
            // creation message never appears.
            var result = images.Run("-t", "t.gif", "-t", "t.png", "-s", "s.png", "-ds", "0.9", "-tcm", "1", "-debug");
            Assert.Equal(0, result.Item1);
            Assert.Matches(@"\n1,0\.9\d*,50,40,30,20$", result.Item2);
            Assert.DoesNotContain("スレッド [1] 生成", result.Item2);
        }

        [Fact]
        public void ResultFile()
        {
            var shiftJis = Encoding.GetEncoding("shift_jis");

            // The -z file is Shift_JIS with CRLF line ends: the exit code first, then the result.
            // -zmf creates the missing "made" folder.
            var result = images.Run("-t", "t.png", "-s", "s.png", "-z", "made/out.txt", "-zmf");
            Assert.Equal(0, result.Item1);
            Assert.Equal("0\r\n1,50,40,30,20\r\n", shiftJis.GetString(File.ReadAllBytes(Path.Combine(images.Dir, "made", "out.txt"))));

            // Errors also go to the result file, as the code followed by the message.
            Assert.Equal(2, images.Run("-t", "missing.png", "-s", "s.png", "-z", "error.txt").Item1);
            Assert.Equal("2\r\nテンプレート画像ファイルが存在しません。 'missing.png'\r\n", shiftJis.GetString(File.ReadAllBytes(Path.Combine(images.Dir, "error.txt"))));

            // Without -zmf, a missing folder gives exit code 8, and the folder is not created.
            Assert.Equal(8, images.Run("-t", "t.png", "-s", "s.png", "-z", "none/out.txt").Item1);
            Assert.False(Directory.Exists(Path.Combine(images.Dir, "none")));
        }

        [Theory]
        [InlineData(1, "テンプレート画像ファイル名を指定してください。", new[] { "-s", "s.png", "-t", "" })]
        [InlineData(2, "テンプレート画像ファイルが存在しません。 'missing.png'", new[] { "-t", "missing.png", "-s", "s.png" })]
        [InlineData(3, "テンプレート画像リストファイル名を指定してください。", new[] { "-s", "s.png", "-tl" })]
        [InlineData(4, "テンプレート画像リストファイルが存在しません。 'missing.txt'", new[] { "-tl", "missing.txt", "-s", "s.png" })]
        [InlineData(5, "被探索画像ファイル名を指定してください。", new[] { "-t", "t.png", "-s", "" })]
        [InlineData(6, "被探索画像ファイルが存在しません。 'missing.png'", new[] { "-t", "t.png", "-s", "missing.png" })]
        [InlineData(7, "結果ファイル名を指定してください。", new[] { "-t", "t.png", "-s", "s.png", "-z" })]
        [InlineData(9, "長さの単位は pixel, mm, inch の何れかを指定してください。 'cm'", new[] { "-t", "t.png", "-s", "s.png", "-u", "cm" })]
        [InlineData(10, "区切り文字は comma, tab, space の何れかを指定してください。 ''", new[] { "-t", "t.png", "-s", "s.png", "-d", "" })]
        [InlineData(11, "ページNoは数値を指定してください。 '1,x'", new[] { "-t", "t.png", "-s", "s.png", "-p", "1,x" })]
        [InlineData(12, "マッチしたとみなす類似度は0～1の範囲の数値を指定してください。 '1.5'", new[] { "-t", "t.png", "-s", "s.png", "-ds", "1.5" })]
        [InlineData(13, "最大スレッド数は1以上の数値を指定してください。 '0'", new[] { "-t", "t.png", "-s", "s.png", "-tcm", "0" })]
        public void ArgumentErrors(int code, string message, string[] args)
        {
            // Each row gives the expected exit code and the full stdout message for its arguments.
            Assert.Equal(Tuple.Create(code, message), images.Run(args));
        }

        [Theory]
        [InlineData(16, "テンプレート画像の解像度の取得に失敗しました。", "s.bmp", "s.png")]
        [InlineData(19, "被探索画像の解像度の取得に失敗しました。", "t.png", "s.bmp")]
        [InlineData(99, "例外が発生しました。\nSystem.ArgumentException", "t.png", "notimage.png")]
        public void ImageErrors(int code, string message, string template, string search)
        {
            var result = images.Run("-t", template, "-s", search);
            Assert.Equal(code, result.Item1);
            Assert.StartsWith(message, result.Item2);
        }

        [Theory]
        [InlineData(",20,12,16,12", "t192.png", "pages.tif")]
        [InlineData(",50,40,30,20", "t.gif", "s.png")]
        public void TemplateAdaptation(string expected, string template, string search)
        {
            // 解像度が異なるテンプレートはリサイズ、ピクセルフォーマットが異なるテンプレートは変換してマッチする
            var result = images.Run("-t", template, "-s", search, "-p", "1");
            Assert.Equal(0, result.Item1);
            Assert.Matches(@"^0\.9\d*" + expected + "$", result.Item2);
        }

        [Fact]
        public void DebugLog()
        {
            var result = images.Run("-t", "t.png", "-s", "s.png", "-debug");
            Assert.Equal(0, result.Item1);
            // Debug output shows each parameter's name, then its values in brackets.
            Assert.Contains("パラメーター テンプレート画像ファイル\n\n[t.png]", result.Item2);
            Assert.Matches(@"<< \d\d:\d\d:\d\d\.\d+ \d\d:\d\d:\d\d\.\d+ >> テンプレートマッチング処理開始", result.Item2);
            // The result is still the last line after the log.
            Assert.EndsWith("\n1,50,40,30,20", result.Item2);
        }
    }
}
