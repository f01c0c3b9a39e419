/*
 * Loads a possibly multi-page source image and runs OpenCV normalized correlation-coefficient
 * template matching against one or more template images, printing the best match per page. Main
 * validates switches one after another, and every outcome goes through Result. Result prints to
 * the console, can write a Shift_JIS result file, and sets Environment.ExitCode; once that code is
 * nonzero, later calls change nothing. For each selected frame, template indexes are taken from a
 * shared queue by parallel tasks, and the task limit shrinks on allocation failures. Tasks store
 * scores and formatted strings in per-frame, per-template slots, and Main picks the best slot per
 * frame after all frames finish.
 */
using System;

namespace matchTemplate
{
  class Program
  {
    /// <summary>
    /// Default upper bound on matching tasks running at once for a frame. It is lowered to the
    /// template count when there are fewer templates.
    /// </summary>
    private const int THREAD_COUNT_DEFAULT   = 8;  // 並列処理最大スレッド数デフォルト
    /// <summary>
    /// Milliseconds slept before each retry of opening an image file that failed with a plain
    /// IOException. The first attempt is not delayed.
    /// </summary>
    private const int RETRY_WAIT             = 200; // 応答なし時の待機時間
    /// <summary>
    /// The retry loops allow attempts while retries &lt;= RETRY_COUNT, so at most 16 attempts, and
    /// they also stop when the elapsed-time limit below is reached.
    /// </summary>
    private const int RETRY_COUNT            = 15;  // 応答なし時のリトライ回数 RETRY_WAIT * RETRY_COUNT = 3秒間
    /// <summary>
    /// 200 * 15 = 3000 ms wall-clock limit, checked by a Stopwatch before each attempt. With 200 ms
    /// sleeps, this limit can end the loop before all 16 attempts have run.
    /// </summary>
    private const int RETRY_TIMEOUT          = RETRY_WAIT * RETRY_COUNT;  // 応答なし時のリトライ時間 3秒間

    /// <summary>
    /// Applied to inch values (pixels divided by the source frame's DPI) to give the millimetre
    /// coordinates and sizes in the result.
    /// </summary>
    private const double INCH_TO_MM          = 25.4;   // インチ→ミリメートル
    private const double MM_TO_INCH            = 0.03937; // ミリメートル→インチ
    
    /// <summary>
    /// Used when -u is absent. Its lower-cased enum name is also spliced into the help text.
    /// </summary>
    private const UnitType UNIT_DEFAULT      = UnitType.Pixel; // 単位デフォルト

    /// <summary>
    /// Used when -d is absent. Like the unit default, its lower-cased name appears in the help
    /// text.
    /// </summary>
    private const DelimiterType DELIMITER_DEFAULT = DelimiterType.Comma; // 区切り文字デフォルト

    /// <summary>
    /// Chosen by -u. It decides whether X, Y, width and height are printed as raw pixels or
    /// converted using the source frame's resolution.
    /// </summary>
    private enum UnitType
    {
      Pixel,      // pixel(画素)
      Millimeter, // millimeter(固定5文字)
      Inch,       // inch(固定4文字)
    }

    /// <summary>
    /// Chosen by -d. It is turned into the separator string through mDelimiter.
    /// </summary>
    private enum DelimiterType
    {
      Comma,      // ,
      Tab,        // \t
      Space,      // スペース
    }

    /// <summary>
    /// Separator string for each DelimiterType. Every enum member has an entry, so indexing with
    /// the parsed delimiter always finds a value. The separator goes between result values and
    /// after the template index column.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<DelimiterType, string> mDelimiter = new System.Collections.Generic.Dictionary<DelimiterType, string>()
    {
      {DelimiterType.Comma, ","},
      {DelimiterType.Tab,   "\t"},
      {DelimiterType.Space, " "},
    };

    /// <summary>
    /// Result file path from -z; while it is empty, Result writes only to the console. It is
    /// assigned before the later switches are validated, so their errors also reach the file. The
    /// -z errors themselves (codes 7 and 8) occur while it is still empty, so they appear only on
    /// the console.
    /// </summary>
    private static string mResultFileName = "";

    /// <summary>
    /// The whole body sits in one try, so any exception not handled further in becomes exit code 99
    /// through Result.
    /// </summary>
    private static void Main(string[] args)
    {
      // debugLog and its lock object stay null unless -debug is given, and every use of them is
      // guarded by this flag.
      var debug = false;
      Library.Log debugLog = null;
      object debugLogForLock = null;

      try
      {
        // Starts at 0 because Result treats a nonzero ExitCode as "an error was already reported"
        // and ignores later calls.
        Environment.ExitCode = 0;

        // Assembly version, shown in the banners printed for -help and -ec.
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

        // Maps each switch name to how many values it takes. The returned dictionary is keyed by
        // switch name and holds a list of strings per switch, which the code reads through
        // ContainsKey, Count and [0].
        var argparse = Library.Standard.ParseArgs(
          args,
          new System.Collections.Generic.Dictionary<string, int>()
          {
            {"t", 1},                     // template image file name
            {"tl", 1},                    // template list file name
            {"s", 1},                     // source image file name
            {"u", 1},                     // length unit
            {"d", 1},                     // delimiter
            {"p", 1},                     // page
            {"ds", 1},                    // deemed similarity
            {"tcm", 1},                   // thread count max
            {"rtf", 0},                   // replace template file name
            {"z", 1},                     // result file name
            {"zmf", 0},                   // make result folder
            {"?", 0},                     // help
            {"help", 0},                  // help
            {"ec", 0},                    // error code
            {"debug", Int32.MaxValue},    // debug
          }
        );

        // Holds the switch name handled by the current block, so each block indexes argparse with
        // one variable.
        var arg = "";

        debug = argparse.ContainsKey("debug");
        if (debug)
        {
          debugLog = new Library.Log(true);
          debugLogForLock = new object();
        }


        // Help is shown when no switch was given at all, or for -? or -help. It returns with
        // ExitCode still 0 and writes no result file, because -z has not been read yet.
        if (argparse.Keys.Count == 0 || argparse.ContainsKey("?") || argparse.ContainsKey("help"))
        {
          // {0} receives the assembly version. The default unit, delimiter and thread count are
          // concatenated from the constants so the help text matches them.
          Console.WriteLine("" +
            "============================================================================\r\n" +
            "テンプレートマッチング                                          {0}\r\n" +
            "============================================================================\r\n" +
            "\r\n" +
            "テンプレート画像が被探索画像に含まれるかマッチングを行い、最も類似度の高い結果を1つ出力します。\r\n" +
            "\r\n" +
            "テンプレート画像を複数指定すると、指定されたテンプレート画像の中で最も類似度の高い結果を1つ出力します。\r\n" +
            "\r\n" +
            "" +
            "----------------------------------------------------------------------------\r\n" +
            "使い方\r\n" +
            "----------------------------------------------------------------------------\r\n" +
            "\r\n" +
            "matchTemplate.exe -t テンプレート画像ファイル名 -tl テンプレート画像リストファイル名 -s 被探索画像ファイル名 [-u 長さの単位] [-d 区切り文字] [-p ページNo] [-ds マッチしたとみなす類似度] [-tcm 最大スレッド数] [-rtf] [-z 結果ファイル名] [-zmf] [-ec]\r\n" +
            "\r\n" +
            "" +
            "----------------------------------------------------------------------------\r\n" +
            "スイッチ\r\n" +
            "----------------------------------------------------------------------------\r\n" +
            "\r\n" +
            "-t テンプレート画像ファイル名\r\n" +
            "  指定できる画像ファイル形式は以下の何れかです。\r\n" +
            "    jpeg, png, bmp, tiff, gif\r\n" +
            "  << テンプレート画像ファイル複数指定 >>\r\n" +
            "  以下のように -t テンプレート画像ファイル名 の組み合わせで複数指定します。\r\n" +
            "    -t テンプレート画像ファイル名1 -t テンプレート画像ファイル名2 -t テンプレート画像ファイル名3 ...\r\n" +
            "\r\n" +
            "-tl テンプレート画像リストファイル名\r\n" +
            "  テンプレート画像ファイル名を1行1ファイル名で記述したファイルを指定します。\r\n" +
            "  -tlを指定した場合は、-tで指定したテンプレート画像ファイル名は無視されます。\r\n" +
            "  << テンプレート画像リストファイルの例 >>\r\n" +
            "    C:\\template\\請求書.tif\r\n" +
            "    C:\\template\\納品書.tif\r\n" +
            "\r\n" +
            "-s 被探索画像ファイル名\r\n" +
            "  指定できる画像ファイル形式は以下の何れかです。\r\n" +
            "    jpeg, png, bmp, tiff, gif\r\n" +
            "\r\n" +
            "-u 長さの単位\r\n" +
            "  マッチング結果の座標の長さの単位を指定します。\r\n" +
            "  指定できる長さの単位は以下の何れかです。\r\n" +
            "    pixel, mm, inch\r\n" +
            "  -uを指定しない時のデフォルト値: " + UNIT_DEFAULT.ToString().ToLower() + "\r\n" +
            "\r\n" +
            "-d 区切り文字\r\n" +
            "  マッチング結果の値の区切り文字を指定します。\r\n" +
            "  指定できる区切り文字は以下の何れかです。\r\n" +
            "    comma, tab, space\r\n" +
            "  -dを指定しない時のデフォルト値: " + DELIMITER_DEFAULT.ToString().ToLower() + "\r\n" +
            "\r\n" +
            "-p ページNo\r\n" +
            "  マッチングを行う被探索画像のページNoを指定します。カンマ区切りで複数指定できます。\r\n" +
            "  被探索画像がマルチページ対応フォーマットの時に有効です。\r\n" +
            "  -pを指定しない時は全てのページに対してマッチングを行います。\r\n" +
            "\r\n" +
            "-ds マッチしたとみなす類似度\r\n" +
            "  類似度が指定された値以上の時にマッチング処理を終了します。\r\n" +
            "  -dsを指定しない時は、全てのテンプレート画像ファイルのマッチングを行い、最も類似度が高いマッチング結果を出力します。\r\n" +
            "\r\n" +
            "-tcm 最大スレッド数\r\n" +
            "  マッチングを並列処理するスレッド数の上限を指定します。1以上の数値を指定します。\r\n" +
            "  テンプレート画像を複数指定した時に有効です。\r\n" +
            "  -tcmを指定しない時のデフォルト値: " + THREAD_COUNT_DEFAULT.ToString().ToLower() + "\r\n" +
            "\r\n" +
            "-rtf\r\n" +
            "  マッチング結果のテンプレート画像ファイル名のインデックスをテンプレート画像ファイル名に置き換えます。\r\n" +
            "  テンプレート画像ファイル名はフォルダーを取り除いたファイル名となります。\r\n" +
            "  -rtfはテンプレート画像ファイルが複数指定された時のみ有効となります。\r\n" +
            "  -rtfを指定しない時は、結果のテンプレート画像ファイルを表す値はインデックスとなります。\r\n" +
            "\r\n" +
            "-z 結果ファイル名\r\n" +
            "  処理結果をファイルに出力します。\r\n" +
            "  結果ファイルが存在していた時は上書きします。\r\n" +
            "\r\n" +
            "-zmf\r\n" +
            "  処理結果を出力するフォルダーが存在しない時にフォルダーを作成します。\r\n" +
            "\r\n" +
            "-ec\r\n" +
            "  終了コードと結果ファイルに出力されるエラーメッセージの一覧を出力します。\r\n" +
            "\r\n" +
            "" +
            "----------------------------------------------------------------------------\r\n" +
            "マッチング結果\r\n" +
            "----------------------------------------------------------------------------\r\n" +
            "\r\n" +
            "指定したテンプレート画像ファイル名の数で出力結果が異なります。\r\n" +
            "\r\n" +
            "テンプレート画像ファイル名を1つ指定した時\r\n" +
            "  以下の5つの値を出力します。値の区切り文字は、カンマ(comma)もしくは、指定された区切り文字となります。\r\n" +
            "    類似度, X座標, Y座標, 幅, 高さ\r\n" +
            "\r\n" +
            "テンプレート画像ファイル名を2つ以上指定した時\r\n" +
            "  指定された複数のテンプレート画像のマッチング結果の中で最も高い類似度のマッチング結果を出力します。\r\n" +
            "  以下の6つの値を出力します。値の区切り文字は、カンマ(comma)もしくは、指定された区切り文字となります。\r\n" +
            "    テンプレート画像ファイル名のインデックス, 類似度, X座標, Y座標, 幅, 高さ\r\n" +
            "  ※ テンプレート画像ファイル名のインデックスは、引数に指定した複数のテンプレート画像ファイル名の順番(1から始まる数値)です。\r\n" +
            "     -rtfを指定した時は、テンプレート画像ファイル名のインデックスはテンプレート画像ファイル名に置き換わります。\r\n" +
            "\r\n" +
            "被探索画像がマルチページ対応フォーマットの時は、1ページにつき1つの結果を出力します。\r\n" +
            "ページNoを指定した時は、指定したページのみマッチングを行います。\r\n" +
            "\r\n" +
            "マッチしたとみなせる類似度は、おおよそ0.7～0.8以上です。\r\n" +
            "判定の際の類似度の閾値は、扱う画像の状態で異なります。運用に際しては、実際に使用するテンプレート画像にて複数回テストを行い、閾値の確認・調整を行ってください。\r\n" +
            "\r\n" +
            "" +
            "----------------------------------------------------------------------------\r\n" +
            "注意点など\r\n" +
            "----------------------------------------------------------------------------\r\n" +
            "\r\n" +
            "画像ファイル名やオプション値にスペースが含まれる場合はダブルクォートで括ってください。\r\n" +
            "\r\n" +
            "テンプレートマッチングは「ある座標に○○%似ている領域が存在する」と言う結果を出力するものです。「テンプレート画像が存在するかしないか」は判定しません。\r\n" +
            "\r\n" +
            "「テンプレート画像が存在するかしないか」の判定は、類似度の閾値を設定して、類似度が閾値以上なら存在する、類似度が閾値を下回ったら存在しない。と言った判定となります。\r\n" +
            "\r\n" +
            "長さの単位がpixel以外の時は、被探索画像の解像度を元に単位変換を行います。\r\n" +
            "\r\n" +
            "テンプレート画像と被探索画像のピクセルフォーマット(色深度や透過情報など)が異なる時は、テンプレート画像のピクセルフォーマットを被探索画像のピクセルフォーマットに変換してからマッチング処理を行います。テンプレート画像のサイズ(ピクセル数)が大きい程、変換処理時間が長くなります。\r\n" +
            "\r\n" +
            "テンプレート画像と被探索画像のDPIが異なる時は、被探索画像のDPIを基準にテンプレート画像をリサイズしてからマッチング処理を行います。テンプレート画像のサイズ(ピクセル数)が大きい程、リサイズ処理時間が長くなります。\r\n" +
            "\r\n" +
            "テンプレート画像と被探索画像のサイズ(ピクセル数)が大きい程、マッチング処理時間が長くなります。マッチングの精度と処理時間のバランスが取れた画像サイズに調整してください。\r\n" +
            "\r\n" +
            "" +
            "----------------------------------------------------------------------------\r\n" +
            "オープンソースライブラリー\r\n" +
            "----------------------------------------------------------------------------\r\n" +
            "\r\n" +
            "OpenCvSharp 4.2.0を使用しています。\r\n" +
            "\r\n" +
            "" +
            "----------------------------------------------------------------------------\r\n" +
            "例\r\n" +
            "----------------------------------------------------------------------------\r\n" +
            "\r\n" +
            "テンプレート画像ファイルtemplate.jpgが被探索画像search.jpgに含まれるかマッチングを行い、長さの単位をmmで結果ファイルresult.txtに出力\r\n" +
            "> matchTemplate.exe -t template.jpg -s search.jpg -u mm -z result.txt\r\n" +
            "\r\n" +
            "テンプレート画像ファイルtemplate1.jpgとtemplate2.jpgが被探索画像search.jpgに含まれるかマッチングを行い、長さの単位をmmで最も類似度の高いマッチング結果を結果ファイルresult.txtに出力\r\n" +
            "> matchTemplate.exe -t template1.jpg -t template2.jpg -s search.jpg -u mm -z result.txt\r\n" +
            "\r\n" +
            "テンプレート画像ファイルtemplate.tifがマルチページの被探索画像search.tifの1ページ目と2ページ目に含まれるかマッチングを行い、長さの単位をmmで結果ファイルresult.txtに出力\r\n" +
            "> matchTemplate.exe -t template.tif -s search.tif -u mm -p 1,2 -z result.txt\r\n" +
            "\r\n" +
            "テンプレート画像リストファイルtemplateList.txtに記述されたテンプレート画像ファイルが被探索画像search.tifに含まれるかマッチングを行い、長さの単位をmmで、マッチング結果のテンプレート画像ファイル名のインデックスをテンプレート画像ファイル名にして、結果ファイルresult.txtに出力\r\n" +
            "> matchTemplate.exe -tl templateList.txt -s search.tif -u mm -rtf -z result.txt\r\n" +
            "", version.ToString());

          return;
        }



        // The codes printed here are the first arguments passed to Result elsewhere in this class:
        // 0 to 20 and 99. This branch returns before -z is read, so nothing is written to a file.
        if (argparse.ContainsKey("ec"))
        {
          // 終了コードと結果ファイルに出力されるエラーメッセージの一覧を表示して終了します

          Console.WriteLine("============================================================================");
          Console.WriteLine("テンプレートマッチング                                          {0}", version.ToString());
          Console.WriteLine("============================================================================");
          Console.WriteLine();
          Console.WriteLine("終了コードと結果ファイルに出力されるエラーメッセージ");
          Console.WriteLine();
          Console.WriteLine(" 0");
          Console.WriteLine("正常終了");
          Console.WriteLine();
          Console.WriteLine(" 1");
          Console.WriteLine("テンプレート画像ファイル名を指定してください。");
          Console.WriteLine();
          Console.WriteLine(" 2");
          Console.WriteLine("テンプレート画像ファイルが存在しません。 'テンプレート画像ファイル名'");
          Console.WriteLine();
          Console.WriteLine(" 3");
          Console.WriteLine("テンプレート画像リストファイル名を指定してください。");
          Console.WriteLine();
          Console.WriteLine(" 4");
          Console.WriteLine("テンプレート画像リストファイルが存在しません。 'テンプレート画像リストファイル名'");
          Console.WriteLine();
          Console.WriteLine(" 5");
          Console.WriteLine("被探索画像ファイル名を指定してください。");
          Console.WriteLine();
          Console.WriteLine(" 6");
          Console.WriteLine("被探索画像ファイルが存在しません。 '被探索画像ファイル名'");
          Console.WriteLine();
          Console.WriteLine(" 7");
          Console.WriteLine("結果ファイル名を指定してください。");
          Console.WriteLine();
          Console.WriteLine(" 8");
          Console.WriteLine("処理結果を出力するフォルダーが存在しません。 '結果ファイル名'");
          Console.WriteLine();
          Console.WriteLine(" 9");
          Console.WriteLine("長さの単位は pixel, mm, inch の何れかを指定してください。 '長さの単位'");
          Console.WriteLine();
          Console.WriteLine("10");
          Console.WriteLine("区切り文字は comma, tab, space の何れかを指定してください。 '区切り文字'");
          Console.WriteLine();
          Console.WriteLine("11");
          Console.WriteLine("ページNoは数値を指定してください。 'ページNo'");
          Console.WriteLine();
          Console.WriteLine("12");
          Console.WriteLine("マッチしたとみなす類似度は0～1の範囲の数値を指定してください。 'マッチしたとみなす類似度'");
          Console.WriteLine();
          Console.WriteLine("13");
          Console.WriteLine("最大スレッド数は1以上の数値を指定してください。 '最大スレッド数'");
          Console.WriteLine();
          Console.WriteLine("14");
          Console.WriteLine("読み込みリトライ回数を超えました。指定されたテンプレート画像ファイルは読み込めませんでした。 'テンプレート画像ファイル名'");
          Console.WriteLine();
          Console.WriteLine("15");
          Console.WriteLine("指定されたテンプレート画像ファイルは画像として認識できません。 (対応していない画像フォーマット、画像ファイルではない、画像ファイルが壊れている、など) 'テンプレート画像ファイル名'");
          Console.WriteLine();
          Console.WriteLine("16");
          Console.WriteLine("テンプレート画像の解像度の取得に失敗しました。");
          Console.WriteLine();
          Console.WriteLine("17");
          Console.WriteLine("読み込みリトライ回数を超えました。指定された被探索画像ファイルは読み込めませんでした。 '被探索画像ファイル名'");
          Console.WriteLine();
          Console.WriteLine("18");
          Console.WriteLine("指定された被探索画像ファイルは画像として認識できません。 (対応していない画像フォーマット、画像ファイルではない、画像ファイルが壊れている、など) '被探索画像ファイル名'");
          Console.WriteLine();
          Console.WriteLine("19");
          Console.WriteLine("被探索画像の解像度の取得に失敗しました。");
          Console.WriteLine();
          Console.WriteLine("20");
          Console.WriteLine("テンプレートマッチング処理に必要なメモリーを確保する事ができません。");
          Console.WriteLine();
          Console.WriteLine("99");
          Console.WriteLine("例外が発生しました。 'エラーメッセージ'");
          Console.WriteLine();

          return;
        }


        // -z is handled before all other validation so that mResultFileName is set in time for
        // later error messages to reach the result file.
        arg = "z";
        if (argparse.ContainsKey(arg))
        {
          // A -z switch present with no value falls through to code 7.
          if (0 < argparse[arg].Count)
          {
            var fileName = argparse[arg][0];
            // GetDirectoryName gives an empty string for a bare name such as result.txt. That
            // skips the folder check, and the file is written relative to the current directory.
            var foldername = System.IO.Path.GetDirectoryName(fileName);
            // A missing folder is an error only without -zmf; with -zmf, Result creates the folder
            // just before it writes.
            if (!String.IsNullOrWhiteSpace(foldername) && System.IO.Directory.Exists(foldername) == false)
            {
              if (argparse.ContainsKey("zmf") == false)
              {
                Result(8, "処理結果を出力するフォルダーが存在しません。 '{0}'", fileName);
                return;
              }
            }
            mResultFileName = fileName;
          }
          else
          {
            Result(7, "結果ファイル名を指定してください。");
            return;
          }

          if (debug)
          {
            debugLog.WriteLine("パラメーター 結果ファイル");
            debugLog.WriteLine("");
            debugLog.WriteLine("[{0}]", mResultFileName);
            debugLog.WriteLine("");
          }
        }


        var templateFileNames = new System.Collections.Generic.List<string>();

        arg = "tl";
        if (argparse.ContainsKey(arg))
        {
          if (0 < argparse[arg].Count)
          {
            var baseFiles = new System.Collections.Generic.List<string>();

            try
            {
              // All values given for -tl are resolved together. Any exception from GetFiles is
              // reported as code 4, with the exception message in the place of the file name.
              baseFiles = Library.Standard.GetFiles(argparse[arg].ToArray());
            }
            catch (Exception e)
            {
              Result(4, "テンプレート画像リストファイルが存在しません。 '{0}'", e.Message);
              return;
            }

            foreach (var baseFile in baseFiles)
            {
              // Each list file is read as Shift_JIS text, one template path per line.
              using (System.IO.StreamReader sr = new System.IO.StreamReader(
                baseFile,
                System.Text.Encoding.GetEncoding("Shift_JIS")
              ))
              {
                // テンプレート画像ファイル名リストを文字列に読み込み
                while (0 <= sr.Peek())
                {
                  // Trim removes surrounding whitespace, so indented or padded entries still
                  // resolve.
                  var file = sr.ReadLine().Trim();

                  // A blank or whitespace-only line anywhere in a list aborts with code 2, and the
                  // quoted name in the message is then empty.
                  if (file.Length == 0)
                  {
                    // ファイル名が空であった時は処理を中止する
                    Result(2, "テンプレート画像ファイルが存在しません。 '{0}'", file);
                    return;
                  }

                  templateFileNames.Add(file);
                }
              }
            }

            // The list files existed but yielded no lines, which is reported below as code 1.
            if (0 < templateFileNames.Count)
            {
              // ディレクトリーと、ディレクトリーが含まれるファイル名をフルパスに変換します
              // ファイルの存在確認もここで行います
              try
              {
                // The collected names go through GetFiles a second time; any exception there
                // becomes code 2 with the exception message.
                templateFileNames = Library.Standard.GetFiles(templateFileNames.ToArray());
              }
              catch (Exception e)
              {
                Result(2, "テンプレート画像ファイルが存在しません。 '{0}'", e.Message);
                return;
              }
            }
            else
            {
              Result(1, "テンプレート画像ファイル名を指定してください。");
              return;
            }
          }
          else
          {
            // -tl given with no value.
            Result(3, "テンプレート画像リストファイル名を指定してください。");
            return;
          }
        }


        arg = "t";
        // -t is consulted only when -tl produced nothing, so -t values are ignored whenever -tl
        // succeeds. All values gathered for -t are resolved in one call.
        if (templateFileNames.Count == 0 && argparse.ContainsKey(arg) && 0 < argparse[arg].Count)
        {
          // ディレクトリーと、ディレクトリーが含まれるファイル名をフルパスに変換します
          // ファイルの存在確認もここで行います
          try
          {
            templateFileNames = Library.Standard.GetFiles(argparse[arg].ToArray());
          }
          catch (Exception e)
          {
            Result(2, "テンプレート画像ファイルが存在しません。 '{0}'", e.Message);
            return;
          }
        }

        // Neither -tl nor -t gave any template.
        if (templateFileNames.Count == 0)
        {
          Result(1, "テンプレート画像ファイル名を指定してください。");
          return;
        }

        if (debug)
        {
          debugLog.WriteLine("パラメーター テンプレート画像ファイル");
          debugLog.WriteLine("");
          foreach (var templateFileName in templateFileNames)
          {
            debugLog.WriteLine("[{0}]", templateFileName);
          }
          debugLog.WriteLine("");
        }


        var sourceFileName = "";

        arg = "s";
        // Only the first -s value is used, and an empty string counts as missing (code 5).
        if (argparse.ContainsKey(arg) && 0 < argparse[arg].Count && 0 < argparse[arg][0].Length)
        {
          // The existence check happens here, but the file is opened only later, inside a retry
          // loop.
          if (System.IO.File.Exists(argparse[arg][0]) == false)
          {
            Result(6, "被探索画像ファイルが存在しません。 '{0}'", argparse[arg][0]);
            return;
          }

          sourceFileName = argparse[arg][0];
        }
        else
        {
          Result(5, "被探索画像ファイル名を指定してください。");
          return;
        }

        if (debug)
        {
          debugLog.WriteLine("パラメーター 被探索画像ファイル");
          debugLog.WriteLine("");
          debugLog.WriteLine("[{0}]", sourceFileName);
          debugLog.WriteLine("");
        }


        // Stays Pixel unless -u is given with a recognized value.
        var unit = UNIT_DEFAULT;

        arg = "u";
        if (argparse.ContainsKey(arg))
        {
          if (0 < argparse[arg].Count)
          {
            // Matching ignores case through ToLower, and Japanese aliases are accepted; for
            // example "MM" becomes "mm", which gives Millimeter. Anything else is code 9, with the
            // raw value quoted.
            switch (argparse[arg][0].ToLower())
            {
              case "mm":
              case "millimeter":
              case "ミリ":
              case "ミリメートル":
                unit = UnitType.Millimeter;
                break;

              case "inch":
              case "インチ":
                unit = UnitType.Inch;
                break;

              case "pixel":
              case "ピクセル":
                unit = UnitType.Pixel;
                break;

              default:
                Result(9, "長さの単位は pixel, mm, inch の何れかを指定してください。 '{0}'", argparse[arg][0]);
                return;
            }

            if (debug)
            {
              debugLog.WriteLine("パラメーター 長さの単位");
              debugLog.WriteLine("");
              debugLog.WriteLine("[{0}]", unit.ToString().ToLower());
              debugLog.WriteLine("");
            }
          }
          else
          {
            // -u present without a value is code 9, with no value quoted.
            Result(9, "長さの単位は pixel, mm, inch の何れかを指定してください。");
            return;
          }
        }


        var delimiter = DELIMITER_DEFAULT;

        arg = "d";
        if (argparse.ContainsKey(arg))
        {
          if (0 < argparse[arg].Count)
          {
            // "\\t" matches the two characters backslash and t as typed on a command line; "\t"
            // matches a real tab character. Matching is case-insensitive as with -u.
            switch (argparse[arg][0].ToLower())
            {
              case "comma":
              case ",":
              case "カンマ":
              case "コンマ":
                delimiter = DelimiterType.Comma;
                break;

              case "tab":
              case "\t":
              case "\\t":
              case "タブ":
                delimiter = DelimiterType.Tab;
                break;

              case "space":
              case " ":
              case "スペース":
                delimiter = DelimiterType.Space;
                break;

              default:
                Result(10, "区切り文字は comma, tab, space の何れかを指定してください。 '{0}'", argparse[arg][0]);
                return;
            }

            if (debug)
            {
              debugLog.WriteLine("パラメーター 区切り文字");
              debugLog.WriteLine("");
              debugLog.WriteLine("[{0}]", delimiter.ToString().ToLower());
              debugLog.WriteLine("");
            }
          }
          else
          {
            // -d present without a value is code 10.
            Result(10, "区切り文字は comma, tab, space の何れかを指定してください。");
            return;
          }
        }


        // Stays empty when -p is absent, which means every frame of a multi-page source is
        // matched.
        var pages = new System.Collections.Generic.List<int>();

        arg = "p";
        if (argparse.ContainsKey(arg) && 0 < argparse[arg].Count)
        {
          if (0 < argparse[arg].Count)
          {
            // Splits on commas with any surrounding whitespace, so "1, 2,3" gives ["1","2","3"]
            // and pages [1,2,3]. Page numbers are 1-based and are later compared with frame index
            // + 1.
            var strPages = System.Text.RegularExpressions.Regex.Split(argparse[arg][0], @"\s*,\s*");

            foreach (var strPage in strPages)
            {
              // An empty piece, as in "1,,2", fails TryParse and gives code 11. Values such as 0
              // or negatives parse and simply never match a frame.
              if (Int32.TryParse(strPage, out var value))
              {
                pages.Add(value);
              }
              else
              {
                Result(11, "ページNoは数値を指定してください。 '{0}'", argparse[arg][0]);
                return;
              }
            }

            if (debug)
            {
              debugLog.WriteLine("パラメーター ページ");
              debugLog.WriteLine("");
              debugLog.WriteLine("[{0}]", String.Join(", ", pages));
              debugLog.WriteLine("");
            }
          }
          else
          {
            Result(11, "ページNoは数値を指定してください。");
            return;
          }
        }


        // 1.1 is above the largest possible normalized correlation score of 1.0. So without -ds
        // the early-stop test deemedSimilarity <= max never holds, and every template is matched.
        double deemedSimilarity = 1.1;

        arg = "ds";
        if (argparse.ContainsKey(arg))
        {
          if (0 < argparse[arg].Count)
          {
            // TryParse uses the current culture. The negated comparisons also reject NaN, because
            // NaN fails both 0.0 <= x and x <= 1.0. For example, "1.5" gives code 12, while "0.8"
            // is accepted.
            if (
              double.TryParse(argparse[arg][0], out deemedSimilarity) == false ||
              !(0.0 <= deemedSimilarity) || !(deemedSimilarity <= 1.0)
            )
            {
              Result(12, "マッチしたとみなす類似度は0～1の範囲の数値を指定してください。 '{0}'", argparse[arg][0]);
              return;
            }

            if (debug)
            {
              debugLog.WriteLine("パラメーター マッチしたとみなす類似度");
              debugLog.WriteLine("");
              debugLog.WriteLine("[{0}]", deemedSimilarity);
              debugLog.WriteLine("");
            }
          }
          else
          {
            Result(12, "マッチしたとみなす類似度は0～1の範囲の数値を指定してください。");
            return;
          }
        }


        // 並列動作スレッド数
        int threadCountMax = THREAD_COUNT_DEFAULT;

        arg = "tcm";
        if (argparse.ContainsKey(arg))
        {
          if (0 < argparse[arg].Count)
          {
            // Non-numeric values and values of 0 or less give code 13; for example "0" is rejected
            // and "4" is accepted.
            if (
              Int32.TryParse(argparse[arg][0], out threadCountMax) == false ||
              threadCountMax <= 0
            )
            {
              Result(13, "最大スレッド数は1以上の数値を指定してください。 '{0}'", argparse[arg][0]);
              return;
            }

            if (debug)
            {
              debugLog.WriteLine("パラメーター 最大スレッド数");
              debugLog.WriteLine("");
              debugLog.WriteLine("[{0}]", threadCountMax);
              debugLog.WriteLine("");
            }
          }
          else
          {
            Result(13, "最大スレッド数は1以上の数値を指定してください。");
            return;
          }
        }
        
        // 最大スレッド数がテンプレート数より多い時はテンプレート数に調整する
        if (templateFileNames.Count < threadCountMax)
        {
          // For example, 3 templates with the default of 8 gives a limit of 3. This adjusted value
          // is also the base for the allocation-failure limit used in the tasks.
          threadCountMax = templateFileNames.Count;
          if (debug)
          {
            debugLog.WriteLine("最大スレッド数調整");
            debugLog.WriteLine("");
            debugLog.WriteLine("[{0}]", threadCountMax);
            debugLog.WriteLine("");
          }
        }

        var replaceFileNames = false;

        // マッチング結果のテンプレート画像のインデックスをテンプレート画像ファイル名に置き換える
        arg = "rtf";
        if (argparse.ContainsKey(arg))
        {
          // This only changes output when more than one template is given, because single-template
          // lines carry no index column.
          replaceFileNames = true;

          if (debug)
          {
            debugLog.WriteLine("パラメーター 結果のテンプレート画像ファイル名のインデックスをテンプレート画像ファイル名に置き換え");
            debugLog.WriteLine("");
            debugLog.WriteLine("[{0}]", replaceFileNames);
            debugLog.WriteLine("");
          }
        }

        if (debug)
        {
          debugLog.ElapsedWriteLine("テンプレートマッチング処理開始");
        }

        // テンプレートマッチング

        object objectForLock = new object();
        
        // ページあたり テンプレート画像数個の値
        System.Collections.Generic.List<System.Collections.Generic.List<double>> allMaxValues = new System.Collections.Generic.List<System.Collections.Generic.List<double>>();
        // allResults holds, per frame and then per template, the delimiter-joined result string,
        // and allMaxValues (declared just above) holds the raw best score. Both are sized per
        // frame before matching, so each task writes its own [frame][template] cell in place.
        System.Collections.Generic.List<System.Collections.Generic.List<string>> allResults = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();
        // ページあたり 類似度が指定された値以上であった時のテンプレート画像インデックス
        System.Collections.Generic.List<int> deemedSimilarityResults = new System.Collections.Generic.List<int>();

        // 被探索画像ファイルを読み込む
        System.IO.FileStream searchedFileStream = null;
        // Times the open retries so that they stop after RETRY_TIMEOUT even if attempts remain.
        var retryWatch = System.Diagnostics.Stopwatch.StartNew();
        // The loop ends after the first successful open, after 16 attempts (retries 0 to 15), or
        // once 3000 ms have passed, whichever comes first.
        for (var retries = 0; retryWatch.ElapsedMilliseconds < RETRY_TIMEOUT && retries <= RETRY_COUNT; retries++)
        {
          // ファイルを連続で読み込むと、たまに読み込みに失敗するので、リトライ回数分繰り返す
          if (0 < retries)
          {
            System.Threading.Thread.Sleep(RETRY_WAIT);
          }

          try
          {
            // Only an exception of exactly type IOException is retried. Subclasses such as
            // FileNotFoundException, and any other exception, leave the loop and reach the outer
            // catch as code 99.
            searchedFileStream = new System.IO.FileStream(
              sourceFileName,
              System.IO.FileMode.Open,
              System.IO.FileAccess.Read
            );

            // 読み込みに成功した
            break;
          }
          catch (System.IO.IOException ioe) when (ioe.GetType() == typeof(System.IO.IOException))
          {
            // リトライ回数以内であれば、待機後にリトライする
          }
        }
        retryWatch.Stop();

        // The stream is still null only if every attempt failed with a plain IOException; this is
        // reported as code 17.
        if (searchedFileStream == null)
        {
          Result(17, "読み込みリトライ回数を超えました。指定された被探索画像ファイルは読み込めませんでした。 '{0}'", sourceFileName);
          if (debug)
          {
            debugLog.WriteLine("");
          }
          return;
        }

        // The bitmap's using is nested inside the stream's, so the stream stays open while the
        // Bitmap built from it is in use and is disposed after it.
        using (searchedFileStream)
        {
          System.Drawing.Bitmap sourceBitmap = null;

          try
          {
            // An ArgumentException here is taken to mean the data cannot be decoded as an image,
            // and is reported as code 18.
            sourceBitmap = new System.Drawing.Bitmap(searchedFileStream);
          }
          catch (ArgumentException)
          {
            // Bitmapクラスのコンストラクターで MSDN「パラメーターに有効な値がありません」のエラーはファイルが画像ではない時に起こるのでチェックを省略
            Result(18, "指定された被探索画像ファイルは画像として認識できません。 (対応していない画像フォーマット、画像ファイルではない、画像ファイルが壊れている、など) '{0}'", sourceFileName);
            if (debug)
            {
              debugLog.WriteLine("");
            }
            return;
          }

          using (sourceBitmap)
          {
            // 被探索画像のフレーム数(ページ数)を取得
            var frameDimension = new System.Drawing.Imaging.FrameDimension(sourceBitmap.FrameDimensionsList[0]);
            var frameCount = sourceBitmap.GetFrameCount(frameDimension);

            if (debug)
            {
              debugLog.ElapsedWriteLine("被探索画像のフレーム数 [{0}]", frameCount);
            }

            // 被探索画像のフレーム数(ページ数)分だけ用意
            for (var frameIndex = 0; frameIndex < frameCount; frameIndex++)
            {
              // Each frame gets per-template slots filled with score 0 and an empty string, so
              // tasks can assign by index. Frames skipped by -p also get slots, which keeps
              // indexes aligned with frame numbers.
              var maxValues = new System.Collections.Generic.List<double>();
              var results = new System.Collections.Generic.List<string>();

              for (var i = 0; i < templateFileNames.Count; i++)
              {
                maxValues.Add(0);
                results.Add("");
              }

              allMaxValues.Add(maxValues);
              allResults.Add(results);
              // -1 means no template reached the -ds threshold on this frame; a task replaces it
              // with the first template index that does.
              deemedSimilarityResults.Add(-1);
            }

            for (var searchedFrameIndex = 0; searchedFrameIndex < frameCount; searchedFrameIndex++)
            {
              // The page filter applies only to multi-frame sources, so -p 3 on a single-page
              // image still matches frame 0.
              if (1 < frameCount && 0 < pages.Count && pages.Contains(searchedFrameIndex + 1) == false)
              {
                // 被探査画像が複数フレーム(ページ)であり、ページ指定されていて、そのページでない時は処理を行わない

                if (debug)
                {
                  debugLog.ElapsedWriteLine("フレーム [{0}] テンプレートマッチング処理は行わない (ページ指定されていない)", searchedFrameIndex);
                }
              }
              else
              {
                if (debug)
                {
                  debugLog.ElapsedWriteLine("フレーム [{0}] テンプレートマッチング処理開始", searchedFrameIndex);
                }

                // The task limit and the early-stop flag are copied per frame, so a limit lowered
                // after allocation failures, or an early stop on -ds, affects only the current
                // page.
                var frameThreadCountMax = threadCountMax;
                var deemedSimilarityConfirmed = false;

                // 被探索画像のフレーム(ページ)を選択
                sourceBitmap.SelectActiveFrame(frameDimension, searchedFrameIndex);
                
                // 被探索画像の解像度
                var searchedHorizontalResolution = sourceBitmap.HorizontalResolution;
                var searchedVerticalResolution = sourceBitmap.VerticalResolution;
                // Resolution is read after SelectActiveFrame, so each page uses its own DPI. A
                // zero or negative value aborts the whole run with code 19, because it would break
                // the resizing and unit conversion.
                if (searchedHorizontalResolution <= 0 || searchedVerticalResolution <= 0)
                {
                  Result(19, "被探索画像の解像度の取得に失敗しました。");
                  if (debug)
                  {
                    debugLog.WriteLine("");
                  }
                  return;
                }

                // Every template is converted to this pixel format before matching, so both images
                // passed to OpenCV share one format.
                var searchedPixelFormat = sourceBitmap.PixelFormat;

                if (debug)
                {
                  debugLog.ElapsedWriteLine("フレーム [{0}] 被探索画像 ピクセルフォーマット [{1}] 解像度 [{2}, {3}]", searchedFrameIndex, searchedPixelFormat, searchedHorizontalResolution, searchedVerticalResolution);
                }

                // 被探索画像をMatに変換
                using (var searchedMat = OpenCvSharp.Extensions.BitmapConverter.ToMat(sourceBitmap))
                {
                  // 全てのスレッドをキャンセルをするためのトークンソース
                  // https://docs.microsoft.com/ja-jp/dotnet/api/system.threading.cancellationtokensource
                  using (var cancellationTokenSource = new System.Threading.CancellationTokenSource())
                  {
                    // searchedMat is shared read-only by all tasks of this frame. The
                    // CancellationTokenSource is created per frame, so cancelling here does not
                    // carry over to the next page's token.
                    try
                    {
                      // tasks holds the tasks still tracked. taskIndexes is a parallel list of
                      // template indexes used only for debug log lines, and it is filled and
                      // trimmed only when debug is on.
                      var tasks = new System.Collections.Generic.List<System.Threading.Tasks.Task>();
                      var taskIndexes = new System.Collections.Generic.List<int>();

                      // マッチング処理を実行するスレッドインデックスのキュー
                      // このキューからスレッドインデックスを取り出してマッチング処理を行います
                      var queueTemplateIndex = new System.Collections.Generic.List<int>();
                      for (var templateIndex = 0; templateIndex < templateFileNames.Count; templateIndex++)
                      {
                        // The queue starts as 0 to n-1 in order. New tasks take from the front,
                        // and a template whose matching failed to allocate memory is appended to
                        // the back.
                        queueTemplateIndex.Add(templateIndex);
                      }
                      // completedCount is incremented only by a task that finishes matching its
                      // template. Tasks that return early on cancellation or fail do not count
                      // toward it.
                      var completedCount = 0; // マッチング処理が完了したテンプレートの数
                      // Counts allocation failures that happen when the frame's task limit is
                      // already 1, because at that point the limit cannot be lowered further.
                      var failedToAllocateCount = 0; // Failed to allocate のエラー回数

                      // マッチング処理するスレッドを生成した時に付けるスリープ時間
                      // スリープを付けないとメモリーエラーが発生するので、メモリーの消費量の多い組み合わせの時は長めのスリープを付ける
                      var sleep = 0;

                      // 250dpi以上ならスリープ時間増
                      if (250 < searchedHorizontalResolution || 250 < searchedVerticalResolution)
                      {
                        // The delay before starting each task after the first is the sum of a DPI
                        // part and a colour-depth part. For example, 300 dpi with 32bppArgb gives
                        // 90+90 = 180 ms, 200 dpi with 24bpp gives 30+30 = 60 ms, and 96 dpi with
                        // 8bppIndexed gives 10+10 = 20 ms.
                        sleep += 90;
                      }
                      else if (150 < searchedHorizontalResolution || 150 < searchedVerticalResolution)
                      {
                        sleep += 30;
                      }
                      else
                      {
                        sleep += 10;
                      }

                      // 色深度が24より大きければスリープ時間増
                      var colorDepth = ColorDepth(searchedPixelFormat);
                      // Depths of 32, 48 and 64 add 90 ms, and so do the formats ColorDepth maps
                      // to Int32.MaxValue. A depth of 24 adds 30 ms, and 16 or below adds 10 ms.
                      if (28 < colorDepth)
                      {
                        sleep += 90;
                      }
                      else if (20 < colorDepth)
                      {
                        sleep += 30;
                      }
                      else
                      {
                        sleep += 10;
                      }

                      // 全てのテンプレートに対してマッチング処理が終了するまで繰り返し
                      while (completedCount < templateFileNames.Count)
                      {
                        // A new task is started only while fewer tasks than the frame's current
                        // limit are tracked and the queue is not empty. Otherwise the loop waits
                        // for a task to end.
                        if (tasks.Count < frameThreadCountMax && 0 < queueTemplateIndex.Count)
                        {
                          // 新しいスレッドを生成する条件
                          //  * -tcm で指定された並列処理数で動いているスレッドが少ない
                          //  * マッチング処理するスレッドインデックスのキューがからでない

                          var templateIndex = 0;
                          // The queue is locked because tasks append to it from other threads
                          // after allocation failures.
                          lock (objectForLock)
                          {
                            templateIndex = queueTemplateIndex[0];
                            queueTemplateIndex.RemoveAt(0);
                          }

                          // スリープ
                          if (0 < tasks.Count && 0 < sleep)
                          {
                            // 最初にスレッドを生成する時はスリープしない
                            System.Threading.Thread.Sleep(sleep);
                            if (debug)
                            {
                              lock (debugLogForLock)
                              {
                                debugLog.ElapsedWriteLine("フレーム [{0}] スリープ {1}ms", searchedFrameIndex, sleep);
                              }
                            }
                          }

                          // スレッド生成直前
                          if (debug)
                          {
                            lock (debugLogForLock)
                            {
                              debugLog.ElapsedWriteLine("フレーム [{0}] スレッド [{1}] 生成", searchedFrameIndex, templateIndex);
                            }
                            // Added only in debug mode, and removed only in debug mode below, so
                            // in that mode it stays aligned with tasks position by position.
                            taskIndexes.Add(templateIndex);
                          }

                          // スレッド生成
                          // 変数の値は、一度クロージャーに固定にするとスレッドが生成された時点での値で固定される
                          var _searchedFrameIndex = searchedFrameIndex;
                          // Copies taken for this iteration so that each lambda keeps the frame
                          // and template it was started for.
                          var _templateIndex = templateIndex;
                          // The token is passed to Task.Run, so a task not yet started when
                          // cancellation happens goes straight to the Canceled state without
                          // running its body.
                          tasks.Add(System.Threading.Tasks.Task.Run(() =>
                          {
                            try
                            {
                              // OpenCVのライブラリーがUnicode未対応のためにフルパスに変換して使う
                              var templateFile = templateFileNames[_templateIndex];

                              // テンプレートファイルを読み込み
                              System.IO.FileStream templateFileStream = null;
                              // Same open-retry scheme as for the source file, except that each
                              // pass first checks for cancellation, so a task still retrying stops
                              // once another task has cancelled.
                              var subRetryWatch = System.Diagnostics.Stopwatch.StartNew();
                              for (var retries = 0; subRetryWatch.ElapsedMilliseconds < RETRY_TIMEOUT && retries <= RETRY_COUNT; retries++)
                              {
                                // キャンセル
                                if (cancellationTokenSource.Token.IsCancellationRequested)
                                {
                                  return;
                                }

                                // ファイル読み込みリトライ
                                if (0 < retries)
                                {
                                  System.Threading.Thread.Sleep(RETRY_WAIT);
                                }

                                try
                                {
                                  templateFileStream = new System.IO.FileStream(
                                    templateFile,
                                    System.IO.FileMode.Open,
                                    System.IO.FileAccess.Read
                                  );

                                  // 読み込みに成功した
                                  break;
                                }
                                catch (System.IO.IOException ioe) when (ioe.GetType() == typeof(System.IO.IOException))
                                {
                                  // リトライ回数以内であれば、待機後にリトライする
                                }
                              }
                              subRetryWatch.Stop();

                              // After the retries the template file could not be opened; the task
                              // reports code 14 and cancels the other tasks.
                              if (templateFileStream == null)
                              {
                                // テンプレートの読み込みリトライ回数超過

                                Result(14, "読み込みリトライ回数を超えました。指定されたテンプレート画像ファイルは読み込めませんでした。 '{0}'", templateFile);
                                if (debug)
                                {
                                  lock (debugLogForLock)
                                  {
                                    debugLog.WriteLine("");
                                  }
                                }

                                // Cancelling makes the other tasks stop at their next check. The
                                // main loop also sees either the cancellation or the nonzero
                                // ExitCode and stops starting tasks.
                                cancellationTokenSource.Cancel();

                                return;
                              }

                              using (templateFileStream)
                              {
                                // キャンセル
                                if (cancellationTokenSource.Token.IsCancellationRequested)
                                {
                                  return;
                                }

                                System.Drawing.Bitmap templateBitmap = null;

                                try
                                {
                                  // As with the source image, an ArgumentException is treated as a
                                  // file that cannot be decoded (code 15), and the other tasks are
                                  // cancelled.
                                  templateBitmap = new System.Drawing.Bitmap(templateFileStream);
                                }
                                catch (ArgumentException)
                                {
                                  // Bitmapクラスのコンストラクターで MSDN「パラメーターに有効な値がありません」のエラーはファイルが画像ではない時に起こるのでチェックを省略
                                  Result(15, "指定されたテンプレート画像ファイルは画像として認識できません。 (対応していない画像フォーマット、画像ファイルではない、画像ファイルが壊れている、など) '{0}'", templateFile);
                                  if (debug)
                                  {
                                    lock (debugLogForLock)
                                    {
                                      debugLog.WriteLine("");
                                    }
                                  }

                                  cancellationTokenSource.Cancel();

                                  return;
                                }

                                using (templateBitmap)
                                {
                                  // キャンセル
                                  if (cancellationTokenSource.Token.IsCancellationRequested)
                                  {
                                    return;
                                  }

                                  var templateHorizontalResolution = templateBitmap.HorizontalResolution;
                                  var templateVerticalResolution = templateBitmap.VerticalResolution;
                                  // A template resolution of zero or less would make the scale
                                  // factors below meaningless, so the task reports code 16 and
                                  // cancels.
                                  if (templateHorizontalResolution <= 0 || templateVerticalResolution <= 0)
                                  {
                                    Result(16, "テンプレート画像の解像度の取得に失敗しました。");
                                    if (debug)
                                    {
                                      lock (debugLogForLock)
                                      {
                                        debugLog.WriteLine("");
                                      }
                                    }

                                    cancellationTokenSource.Cancel();

                                    return;
                                  }

                                  if (debug)
                                  {
                                    debugLog.ElapsedWriteLine("フレーム [{0}] スレッド [{1}] テンプレート画像 ピクセルフォーマット [{2}] 解像度 [{3}, {4}]", _searchedFrameIndex, _templateIndex, templateBitmap.PixelFormat, templateHorizontalResolution, templateVerticalResolution);
                                  }

                                  // ピクセルフォーマットや解像度が異なっていた時はテンプレートを調整する
                                  System.Drawing.Bitmap resizedTemplateBitmap = null;

                                  // 解像度が異なっていた時
                                  if (System.Math.Round(searchedHorizontalResolution) != System.Math.Round(templateHorizontalResolution) ||
                                    System.Math.Round(searchedVerticalResolution) != System.Math.Round(templateVerticalResolution))
                                  {
                                    // 解像度が異なっていた時は被探索画像の解像度に合わせてテンプレート画像のサイズを調整する
                                    double newTemplateWidth = (double)templateBitmap.Width * (searchedHorizontalResolution / templateHorizontalResolution); // 被探査画像の解像度が基準
                                    // Resolutions are compared after rounding, so 299.9 and 300
                                    // count as equal. For example, a 600x300 template at 300 dpi
                                    // against a 200 dpi source gives 600*200/300 = 400 by
                                    // 300*200/300 = 200.
                                    double newTemplateHeight = (double)templateBitmap.Height * (searchedVerticalResolution / templateVerticalResolution); // 被探査画像の解像度が基準

                                    // テンプレート画像と被探索画像のピクセルフォーマットを比較して、情報量が多い方に調整する
                                    var pixelFormat =
                                      ColorDepth(System.Drawing.Imaging.PixelFormat.Format24bppRgb) < ColorDepth(searchedPixelFormat) ? // 24bppRgb = 24bit = 8bit R + 8bit G + 8bit B
                                        searchedPixelFormat :
                                        System.Drawing.Imaging.PixelFormat.Format24bppRgb;

                                    // The target uses the source format when its ColorDepth
                                    // exceeds 24, and Format24bppRgb otherwise. Graphics.FromImage
                                    // cannot draw into an indexed bitmap, so a source such as
                                    // 8bppIndexed gets a 24bpp target, which the format step below
                                    // then converts to the source format.
                                    resizedTemplateBitmap = new System.Drawing.Bitmap(
                                      RoundToInt(newTemplateWidth),
                                      RoundToInt(newTemplateHeight),
                                      pixelFormat
                                    );

                                    // High-quality bicubic interpolation with high-quality pixel
                                    // offset and compositing, so the downscaled or upscaled
                                    // template stays close to the original for correlation.
                                    using (var g = System.Drawing.Graphics.FromImage(resizedTemplateBitmap))
                                    {
                                      g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                      g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                                      g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;

                                      g.DrawImage(templateBitmap, 0, 0, RoundToInt(newTemplateWidth), RoundToInt(newTemplateHeight));
                                    }

                                    if (debug)
                                    {
                                      lock (debugLogForLock)
                                      {
                                        if (searchedPixelFormat != templateBitmap.PixelFormat)
                                        {
                                          debugLog.ElapsedWriteLine("フレーム [{0}] スレッド [{1}] 被探索画像とテンプレート画像のパラメーターが異なる ピクセルフォーマット調整 [{2}] 解像度調整 [{3}, {4}]", _searchedFrameIndex, _templateIndex, pixelFormat, searchedHorizontalResolution, searchedVerticalResolution);
                                        }
                                        else
                                        {
                                          debugLog.ElapsedWriteLine("フレーム [{0}] スレッド [{1}] 被探索画像とテンプレート画像のパラメーターが異なる 解像度調整 [{2}, {3}]", _searchedFrameIndex, _templateIndex, searchedHorizontalResolution, searchedVerticalResolution);
                                        }
                                      }
                                    }
                                  }
                                  else
                                  {
                                    // When no resize is needed, a clone is used so that
                                    // resizedTemplateBitmap is always a separate bitmap, disposed
                                    // on its own apart from templateBitmap.
                                    resizedTemplateBitmap = (System.Drawing.Bitmap)templateBitmap.Clone();
                                  }

                                  // ピクセルフォーマットが異なっていた時
                                  if (searchedPixelFormat != resizedTemplateBitmap.PixelFormat)
                                  {
                                    // The clone converts to the source pixel format; the
                                    // intermediate bitmap is disposed by this using, and the
                                    // variable then refers to the new bitmap, which the later
                                    // using disposes.
                                    using (var originalBitmap = resizedTemplateBitmap)
                                    {
                                      resizedTemplateBitmap = originalBitmap.Clone(new System.Drawing.Rectangle(0, 0, originalBitmap.Width, originalBitmap.Height), searchedPixelFormat);
                                    }
                                    if (debug)
                                    {
                                      lock (debugLogForLock)
                                      {
                                        debugLog.ElapsedWriteLine("フレーム [{0}] スレッド [{1}] 被探索画像とテンプレート画像のパラメーターが異なる ピクセルフォーマット調整 [{2}]", _searchedFrameIndex, _templateIndex, searchedPixelFormat);
                                      }
                                    }
                                  }

                                  // マッチング処理
                                  using (resizedTemplateBitmap)
                                  {
                                    // Converting after all resizing and format changes means the
                                    // template Mat has the source's resolution and pixel format.
                                    using (var templateMat = OpenCvSharp.Extensions.BitmapConverter.ToMat(resizedTemplateBitmap))
                                    {
                                      // キャンセル
                                      if (cancellationTokenSource.Token.IsCancellationRequested)
                                      {
                                        return;
                                      }

                                      // CCoeffNormed gives a map of (W-w+1) x (H-h+1) scores in
                                      // the range -1 to 1, one for each top-left placement of the
                                      // template inside the source frame.
                                      using (var result = searchedMat.MatchTemplate(
                                        templateMat,
                                        OpenCvSharp.TemplateMatchModes.CCoeffNormed // 相互相関係数 正規化あり
                                      ))
                                      {
                                        // max is the best score, and maxLoc is the top-left pixel
                                        // of that placement in the source frame; min and minLoc
                                        // are not used.
                                        result.MinMaxLoc(out var min, out var max, out var minLoc, out var maxLoc);

                                        // マッチング結果の値を単位変換する
                                        var resultValues = new System.Collections.Generic.List<string>();
                                        // The similarity is rounded to 4 decimals. ToString uses
                                        // the current culture, so the decimal separator follows
                                        // the system settings.
                                        resultValues.Add(System.Math.Round(max, 4).ToString()); // 類似度

                                        switch (unit)
                                        {
                                          case UnitType.Millimeter:
                                            // maxLoc is in source pixels, so dividing by the
                                            // frame's DPI gives inches and multiplying by 25.4
                                            // gives millimetres; for example, X = 400 at 200 dpi
                                            // is 2 inches, or 50.8 mm. Width and height come from
                                            // the resized template, so they are also in source
                                            // pixels.
                                            resultValues.Add(System.Math.Round(maxLoc.X / searchedHorizontalResolution * INCH_TO_MM, 2).ToString()); // X座標
                                            resultValues.Add(System.Math.Round(maxLoc.Y / searchedVerticalResolution * INCH_TO_MM, 2).ToString()); // Y座標
                                            resultValues.Add(System.Math.Round(resizedTemplateBitmap.Width / searchedHorizontalResolution * INCH_TO_MM, 2).ToString()); // 幅
                                            resultValues.Add(System.Math.Round(resizedTemplateBitmap.Height / searchedVerticalResolution * INCH_TO_MM, 2).ToString()); // 高さ
                                            break;

                                          case UnitType.Inch:
                                            // Same conversion without the millimetre factor; for
                                            // example, 400 px at 200 dpi becomes 2 inches.
                                            resultValues.Add(System.Math.Round(maxLoc.X / searchedHorizontalResolution, 2).ToString()); // X座標
                                            resultValues.Add(System.Math.Round(maxLoc.Y / searchedVerticalResolution, 2).ToString()); // Y座標
                                            resultValues.Add(System.Math.Round(resizedTemplateBitmap.Width / searchedHorizontalResolution, 2).ToString()); // 幅
                                            resultValues.Add(System.Math.Round(resizedTemplateBitmap.Height / searchedVerticalResolution, 2).ToString()); // 高さ
                                            break;

                                          default: // UnitType.Pixel
                                            // Pixel output is written as raw integers, with no
                                            // rounding or conversion.
                                            resultValues.Add(maxLoc.X.ToString()); // X座標
                                            resultValues.Add(maxLoc.Y.ToString()); // Y座標
                                            resultValues.Add(resizedTemplateBitmap.Width.ToString()); // 幅
                                            resultValues.Add(resizedTemplateBitmap.Height.ToString()); // 高さ
                                            break;
                                        }

                                        // キャンセル
                                        if (cancellationTokenSource.Token.IsCancellationRequested)
                                        {
                                          return;
                                        }

                                        // このテンプレートの最大類似度と連結された結果を記録
                                        allMaxValues[_searchedFrameIndex][_templateIndex] = max;
                                        // For example, with mm units and a comma, a score of
                                        // 0.9234 and a 400x200 match at (400, 200) on a 200 dpi
                                        // page gives "0.9234,50.8,25.4,50.8,25.4".
                                        allResults[_searchedFrameIndex][_templateIndex] = String.Join(mDelimiter[delimiter], resultValues.ToArray());

                                        if (debug)
                                        {
                                          lock (debugLogForLock)
                                          {
                                            debugLog.ElapsedWriteLine("フレーム [{0}] スレッド [{1}] マッチング終了", _searchedFrameIndex, _templateIndex);
                                            debugLog.WriteLine("  類似度: {0}", resultValues[0]);
                                            debugLog.WriteLine("  X座標:  {0}", resultValues[1]);
                                            debugLog.WriteLine("  Y座標:  {0}", resultValues[2]);
                                            debugLog.WriteLine("  幅:     {0}", resultValues[3]);
                                            debugLog.WriteLine("  高さ:   {0}", resultValues[4]);
                                            debugLog.WriteLine("");
                                          }
                                        }

                                        // 指定された類似度以上になった時の処理
                                        if (deemedSimilarityConfirmed == false && deemedSimilarity <= max)
                                        {
                                          deemedSimilarityConfirmed = true;
                                          deemedSimilarityResults[_searchedFrameIndex] = _templateIndex;
                                          if (debug)
                                          {
                                            lock (debugLogForLock)
                                            {
                                              debugLog.ElapsedWriteLine("フレーム [{0}] スレッド [{1}] マッチング確定 → 全てのスレッドをキャンセル", _searchedFrameIndex, _templateIndex);
                                            }
                                          }

                                          // 全てのスレッドをキャンセルする
                                          cancellationTokenSource.Cancel();
                                        }
                                      }
                                    }
                                  }
                                }
                              }

                              // テンプレートマッチング終了
                              // チェック
                              completedCount++;
                            }
                            catch (AggregateException)
                            {
                              // Reached only if an AggregateException escapes the body. The task
                              // then returns without counting toward completedCount.
                              if (debug)
                              {
                                lock (debugLogForLock)
                                {
                                  debugLog.ElapsedWriteLine("フレーム [{0}] スレッド [{1}] スレッドがキャンセルされた", _searchedFrameIndex, _templateIndex);
                                }
                              }
                            }
                            catch (OpenCvSharp.OpenCVException openCvException)
                            {
                              // Allocation failure is recognized by finding the prefix,
                              // case-insensitively, in the exception's full text. Regex.Escape
                              // keeps the dot and colon in that prefix literal.
                              if (System.Text.RegularExpressions.Regex.IsMatch(openCvException.ToString(), "(?i)" + System.Text.RegularExpressions.Regex.Escape("OpenCvSharp.OpenCVException: Failed to allocate")))
                              {
                                // メモリー確保に失敗した時は最大スレッド数を減らしてリトライする
                                if (debug)
                                {
                                  lock (debugLogForLock)
                                  {
                                    debugLog.ElapsedWriteLine("フレーム [{0}] スレッド [{1}] メモリー確保失敗", _searchedFrameIndex, _templateIndex);
                                    debugLog.ElapsedWriteLine("フレーム [{0}] スレッド [{1}] 最大スレッド数 調整前 [{2}]", _searchedFrameIndex, _templateIndex, frameThreadCountMax);
                                  }
                                }

                                lock (objectForLock)
                                {
                                  // Each allocation failure lowers the frame's limit by one, for
                                  // example from 4 to 3, 2 and then 1. Once the limit is 1,
                                  // further failures increase failedToAllocateCount instead.
                                  if (1 < frameThreadCountMax)
                                  {
                                    frameThreadCountMax--;
                                  }
                                  else
                                  {
                                    failedToAllocateCount++;
                                  }
                                }

                                if (debug)
                                {
                                  lock (debugLogForLock)
                                  {
                                    debugLog.ElapsedWriteLine("フレーム [{0}] スレッド [{1}] 最大スレッド数 調整後 [{2}]", _searchedFrameIndex, _templateIndex, frameThreadCountMax);
                                  }
                                }

                                // The frame gives up with code 20 when failures at a limit of 1
                                // exceed ceil(threadCountMax / 2). For example, with
                                // threadCountMax 8 the limit is ceil(4.0) = 4, so a fifth such
                                // failure aborts; with threadCountMax 3 the limit is ceil(1.5) =
                                // 2, so a third failure aborts.
                                if (frameThreadCountMax <= 0 || System.Math.Ceiling(threadCountMax / 2.0) < failedToAllocateCount)
                                {
                                  Result(20, "テンプレートマッチング処理に必要なメモリーを確保する事ができません。");
                                  cancellationTokenSource.Cancel();
                                  return;
                                }

                                // マッチング処理するスレッドインデックスのキューに戻す
                                lock (objectForLock)
                                {
                                  // The template goes back to the end of the queue and is retried
                                  // later under the lowered limit, so its slot is filled by a
                                  // later attempt.
                                  queueTemplateIndex.Add(_templateIndex);
                                }
                              }
                              else
                              {
                                // Any other OpenCV error is reported as code 99 with the full
                                // exception text, and all tasks of the frame are cancelled.
                                Result(99, "例外が発生しました。\n{0}", openCvException.ToString());
                                cancellationTokenSource.Cancel();
                              }
                            }
                            catch (Exception exception)
                            {
                              // Any other exception inside a task is handled the same way: code
                              // 99, then cancellation.
                              Result(99, "例外が発生しました。\n{0}", exception.ToString());
                              cancellationTokenSource.Cancel();
                            }
                          }, cancellationTokenSource.Token));
                        }
                        else
                        {
                          // スレッドが最大数になっている
                          // または、スレッドインデックスのキューが空になっている
                          // → 何れかのスレッドが終了するのを待って終了したタスクを破棄する

                          if (debug)
                          {
                            lock (debugLogForLock)
                            {
                              debugLog.ElapsedWriteLine("フレーム [{0}] 最大スレッド数になった、または、テンプレート画像インデックスキューが空 → 何れかのスレッドが終了するまで待機", searchedFrameIndex);
                            }
                          }

                          // 何れかのタスクが終了してスレッドを解放されるのを待つ
                          if (0 < tasks.Count)
                          {
                            // The task returned by WhenAny completes normally even when the task
                            // that ended was cancelled, so this Wait does not throw for a
                            // cancelled task.
                            var waitAnyTask = System.Threading.Tasks.Task.WhenAny(tasks);
                            waitAnyTask.Wait();

                            if (debug)
                            {
                              lock (debugLogForLock)
                              {
                                debugLog.ElapsedWriteLine("フレーム [{0}] 何れかのスレッドが終了した", searchedFrameIndex);
                              }
                            }

                            // 終了したタスクを除外する
                            for (var i = tasks.Count - 1; 0 <= i; i--)
                            {
                              // The loop walks from the end so that RemoveAt does not shift
                              // indexes that have not been checked yet. Tasks in any final state
                              // are dropped.
                              var status = tasks[i].Status;

                              if (status == System.Threading.Tasks.TaskStatus.RanToCompletion ||
                                  status == System.Threading.Tasks.TaskStatus.Canceled ||
                                  status == System.Threading.Tasks.TaskStatus.Faulted)
                              {
                                tasks.RemoveAt(i);
                                if (debug)
                                {
                                  lock (debugLogForLock)
                                  {
                                    debugLog.ElapsedWriteLine("フレーム [{0}] スレッド [{1}] 破棄", searchedFrameIndex, taskIndexes[i]);
                                  }
                                  // Removed only in debug mode, matching how the list was filled,
                                  // so it stays aligned with tasks.
                                  taskIndexes.RemoveAt(i);
                                }
                              }
                            }
                          }

                          // キュー処理総数を超えていたらテンプレートマッチング終了
                          if (0 == tasks.Count && 0 == queueTemplateIndex.Count)
                          {
                            // Ends the loop when nothing is running or queued, even if
                            // completedCount is short, for example after tasks returned early
                            // without counting.
                            break;
                          }
                        }

                        // キャンセルされていたら終了
                        if (cancellationTokenSource.Token.IsCancellationRequested ||
                            Environment.ExitCode != 0)
                        {
                          // タスクが終了するまで待機する
                          break;
                        }

                        // テンプレート類似度が指定された値以上になった時はスレッドを生成しない
                        // タスクが終了するまで待機する
                        if (deemedSimilarityConfirmed) break;
                      } // while(カウンター < テンプレート画像の数)

                      // Besides the exit above, the loop is left on cancellation, on a nonzero
                      // ExitCode or once -ds is met. The tasks still running are awaited below
                      // before the next frame.
                      if (debug)
                      {
                        lock (debugLogForLock)
                        {
                          debugLog.ElapsedWriteLine("フレーム [{0}] 全てのテンプレートに対してスレッドを生成した、または、スレッドがキャンセルされた → 全てのスレッドが終了するまで待機", searchedFrameIndex);
                        }
                      }
                      // 全てのスレッドが終了するまで待つ
                      if (0 < tasks.Count)
                      {
                        // WhenAll also waits for tasks that return early after cancellation. If
                        // any task ended up Canceled before it started, the combined task is
                        // canceled, and Wait throws an AggregateException, which the catch below
                        // absorbs.
                        var waitAllTask = System.Threading.Tasks.Task.WhenAll(tasks);
                        waitAllTask.Wait();
                      }

                      if (debug)
                      {
                        lock (debugLogForLock)
                        {
                          debugLog.ElapsedWriteLine("フレーム [{0}] 全てのスレッドが終了した", searchedFrameIndex);
                        }
                      }
                    }
                    catch (AggregateException) // System.Threading.Tasks関連でエラーに含まれるので一応チェック
                    {
                      if (debug)
                      {
                        lock (debugLogForLock)
                        {
                          debugLog.ElapsedWriteLine("フレーム [{0}] !!例外!! スレッドがキャンセルされた", searchedFrameIndex);
                        }
                      }
                    }
                  }
                }
              }
            }
          }
        }

        if (debug)
        {
          debugLog.ElapsedWriteLine("全てのテンプレートマッチング処理が終了した (全てのフレーム x 全てのテンプレート)");
        }

        // A nonzero code means the error was already reported by Result, so no match lines are
        // produced.
        if (Environment.ExitCode != 0)
        {
          return;
        }

        // ページ(フレーム)あたりの最も高いマッチング結果のテンプレート画像インデックス
        var frameMaxValues = new System.Collections.Generic.List<double>();
        // Best score and its template index for each frame, filled in frame order below.
        var maxValueTemplateFileIndexes = new System.Collections.Generic.List<int>();

        for (var searchedFrameIndex = 0; searchedFrameIndex < allMaxValues.Count; searchedFrameIndex++)
        {
          // Both lists grow by one entry per frame and start at 0, so a frame skipped by -p keeps
          // template index 0 but produces no output line.
          if (frameMaxValues.Count < (searchedFrameIndex + 1))
          {
            frameMaxValues.Add(0);
          }
          if (maxValueTemplateFileIndexes.Count < (searchedFrameIndex + 1))
          {
            maxValueTemplateFileIndexes.Add(0);
          }

          if (debug)
          {
            debugLog.WriteLine("マッチング結果");
            debugLog.WriteLine("");
            for (var i = 0; i < allMaxValues[searchedFrameIndex].Count; i++)
            {
              debugLog.WriteLine("フレーム [{0}] テンプレート [{1}] {2}", searchedFrameIndex, i, allMaxValues[searchedFrameIndex][i]);
            }
            debugLog.WriteLine("");
            debugLog.WriteLine("フレーム [{0}] フレーム毎の最も高い類似度のテンプレートインデックス {1}", searchedFrameIndex, deemedSimilarityResults[searchedFrameIndex]);
            debugLog.WriteLine("");
          }

          // 指定されたページのみマッチング
          if (1 >= allMaxValues.Count || 0 >= pages.Count || pages.Contains(searchedFrameIndex + 1))
          {
            // 類似度が指定された値以上のテンプレートがあれば
            // それのみとマッチング結果とする
            if (0 <= deemedSimilarityResults[searchedFrameIndex])
            {
              // When -ds was met on this frame, that template's result is used, even if another
              // task finished with a higher score before the cancellation.
              frameMaxValues[searchedFrameIndex] = allMaxValues[searchedFrameIndex][deemedSimilarityResults[searchedFrameIndex]];
              maxValueTemplateFileIndexes[searchedFrameIndex] = deemedSimilarityResults[searchedFrameIndex];
            }
            else
            {
              // テンプレート画像数分のPageのマッチングした中で最も類似度が高いテンプレート画像を判定する
              for (var i = 0; i < allMaxValues[searchedFrameIndex].Count; i++)
              {
                // The strict less-than keeps the lowest index on ties. Because the running best
                // starts at 0, the index stays 0 if every score is 0 or below, and that includes
                // templates that were never matched.
                if (frameMaxValues[searchedFrameIndex] < allMaxValues[searchedFrameIndex][i])
                {
                  frameMaxValues[searchedFrameIndex] = allMaxValues[searchedFrameIndex][i];
                  maxValueTemplateFileIndexes[searchedFrameIndex] = i;
                }
              }
            }
          }
        }


        // マッチング結果(テンプレート画像のインデックスあり)
        var resultLines = new System.Collections.Generic.List<string>();
        for (var searchedFrameIndex = 0; searchedFrameIndex < maxValueTemplateFileIndexes.Count; searchedFrameIndex++)
        {
          // Uses the same page filter as matching, so a single-frame source always yields exactly
          // one line.
          if(1 >= maxValueTemplateFileIndexes.Count || 0 >= pages.Count || pages.Contains(searchedFrameIndex + 1))
          {
            // With a single template the line has five values; with several, an index or name
            // column and a delimiter come first.
            var templateIndex = ""; // テンプレートが1画像だけの時はテンプレートインデックスは出力しない
            if (1 < templateFileNames.Count)
            {
              // The index is 1-based, so a best template index of 2 gives "3" followed by the
              // delimiter. With -rtf, the index is replaced by the file name without its folder,
              // for example "b.tif".
              templateIndex = (replaceFileNames == false ?
                (maxValueTemplateFileIndexes[searchedFrameIndex] + 1).ToString() :
                System.IO.Path.GetFileName(templateFileNames[maxValueTemplateFileIndexes[searchedFrameIndex]])
              ) + mDelimiter[delimiter];
            }
            // Each line is the optional column followed by the string the task stored for that
            // frame's winning template.
            resultLines.Add(templateIndex + allResults[searchedFrameIndex][maxValueTemplateFileIndexes[searchedFrameIndex]]);
          }
        }

        // All lines are joined with "\n" into one message, so the result file holds "0", then the
        // match lines.
        Result(0, String.Join("\n", resultLines.ToArray()));
      }
      catch (Exception e)
      {
        // Code 99 is written only if no earlier Result already set a nonzero code.
        Result(99, "例外が発生しました。\n{0}", e.ToString());
      }
    }

    /// <summary>
    /// Math.Round with its default midpoint mode rounds halves to even, so 2.5 becomes 2 and 3.5
    /// becomes 4 when template sizes are computed.
    /// </summary>
    internal static int RoundToInt(double value)
    {
      return (int)System.Math.Round(value);
    }

    /// <summary>
    /// Reports an outcome and sets the exit code. If a nonzero code is already set, the call does
    /// nothing, so the first reported error wins and a later success call cannot overwrite it.
    /// </summary>
    private static void Result(int exitCode, string message, params object[] param)
    {
      if (Environment.ExitCode != 0)
      {
        return;
      }

      // The message is a composite format string filled with param; placeholders such as {0}
      // receive file names or exception text.
      message = string.Format(message, param);

      // 結果ファイルへ出力
      if (0 < mResultFileName.Length)
      {
        // 結果ファイルを出力するディレクトリを取得
        var foldername = System.IO.Path.GetDirectoryName(mResultFileName);

        // This is where -zmf takes effect: a missing folder is created here, because -z processing
        // only rejected it when -zmf was absent.
        if (!String.IsNullOrWhiteSpace(foldername) && System.IO.Directory.Exists(foldername) == false)
        {
          System.IO.Directory.CreateDirectory(foldername);
        }

        // 結果ファイルへ出力する文字列
        var result = exitCode.ToString() + "\r\n";

        if (0 < message.Length)
        {
          result = result + message + "\r\n";
        }

        try
        {
          // WriteAllText overwrites any existing file using Shift_JIS. A failed write is
          // swallowed, and the console output and exit code below still happen.
          System.IO.File.WriteAllText(
            mResultFileName,
            result,
            System.Text.Encoding.GetEncoding("shift_jis")
          );
        }
        catch
        {
          // 指定したファイル書き込みエラー(ファイルが使用中、など)
          // エラー処理はしない
        }
      }

      // コンソールへ出力
      if (0 < message.Length)
      {
        // Console output is printed even when a result file is written; a message with no text
        // prints nothing.
        Console.WriteLine(message);
      }

      // Set last, after the output, so that the check at the top affects only later calls.
      Environment.ExitCode = exitCode;
    }

    /// <summary>
    /// Returns true for the 1-, 4- and 8-bit indexed formats and for the Indexed flag value itself;
    /// every other format returns false.
    /// </summary>
    private static bool IsPixelFormatIndexed(System.Drawing.Imaging.PixelFormat pixelFormat)
    {
      switch (pixelFormat)
      {
        case System.Drawing.Imaging.PixelFormat.Format4bppIndexed:  return true; // 16色ビットマップ
        case System.Drawing.Imaging.PixelFormat.Indexed:            return true;
        case System.Drawing.Imaging.PixelFormat.Format1bppIndexed:  return true; // 白黒ビットマップ
        case System.Drawing.Imaging.PixelFormat.Format8bppIndexed:  return true; // 256色ビットマップ
      }
      return false;
    }

    /// <summary>
    /// Returns bits per pixel for each listed format. Indexed, Undefined, Alpha, PAlpha and any
    /// unlisted format return Int32.MaxValue, so they compare as deeper than every real format.
    /// That value both adds the longest task delay and makes the source format the resize target.
    /// </summary>
    private static int ColorDepth(System.Drawing.Imaging.PixelFormat pixelFormat)
    {
      switch (pixelFormat)
      {
        // 1bit/pixelモノクロ
        case System.Drawing.Imaging.PixelFormat.Format1bppIndexed:
          return 1;

        // 4bit/pixelグレイスケール 2の4乗=16で16色を表現 2の4乗=16で16種類の明るさを表現
        case System.Drawing.Imaging.PixelFormat.Format4bppIndexed:
          return 4;

        // 8bit/pixelグレイスケール 2の8乗=256で256色を表現 2の8乗=256で256種類の明るさを表現
        case System.Drawing.Imaging.PixelFormat.Format8bppIndexed:
          return 8;

        // 16bit/pixelカラー
        case System.Drawing.Imaging.PixelFormat.Format16bppRgb555:    
        case System.Drawing.Imaging.PixelFormat.Format16bppRgb565:    
        case System.Drawing.Imaging.PixelFormat.Format16bppArgb1555:  
        case System.Drawing.Imaging.PixelFormat.Format16bppGrayScale: 
          return 16;

        // 24bit/pixelカラー
        case System.Drawing.Imaging.PixelFormat.Format24bppRgb:
          return 24;

        // 32bit/pixelカラー
        case System.Drawing.Imaging.PixelFormat.Format32bppRgb:  
        case System.Drawing.Imaging.PixelFormat.Format32bppPArgb:
        case System.Drawing.Imaging.PixelFormat.Format32bppArgb: 
          return 32;

        // 48bit/pixelカラー
        case System.Drawing.Imaging.PixelFormat.Format48bppRgb: 
          return 48;

        // 64bit/pixelカラー
        case System.Drawing.Imaging.PixelFormat.Format64bppPArgb:
        case System.Drawing.Imaging.PixelFormat.Format64bppArgb: 
          return 64;

        // 全色
        case System.Drawing.Imaging.PixelFormat.Indexed:
        case System.Drawing.Imaging.PixelFormat.Undefined:

        // 全色(GDI+ ではサポート対象外)
        case System.Drawing.Imaging.PixelFormat.Alpha:
        case System.Drawing.Imaging.PixelFormat.PAlpha:
        default:
          return Int32.MaxValue;
      }
    }
  }
}
