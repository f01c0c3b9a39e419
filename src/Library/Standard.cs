/*
 * Sorts command-line arguments into lists keyed by switch name and expands file-pattern arguments
 * into file names. ParseArgs tracks the current switch and how many values it may still take.
 * EnumerateFiles lazily yields the matches for each directory and pattern, and GetFiles collects
 * them into a list.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using OpenCvSharp;
using OpenCvSharp.Extensions;

/// <summary>
/// 各プロジェクトの Standard.cs に共通する処理を集約するためのへことこ。
/// プロジェクト固有の事情があるバージョンが出てきたら、
/// プロジェクトのルートフォルダに同階層の Standard.cs を作って再定義してくだされ。
/// </summary>
namespace Library
{
    /// <summary>
    /// 汎用的に広く使われる定数値や、
    /// 初期化処理など。
    /// プロジェクト固有の事情があるバージョンが出てきたら、
    /// プロジェクトのルートフォルダに同階層の Standard.cs を作って再定義してくだされ。
    /// </summary>
    public static class Standard
    {
        public static Dictionary<string, List<string>> ParseArgs(string[] args, Dictionary<string, int> switchSpecification = null)
        {
            const int MAX = int.MaxValue;
            const string NON_SWITCH = "";
            const string DOUBLE_HYPHEN = "--";
            bool doubleHyphenised = false;

            string currentSW = NON_SWITCH;
            int remainedArgsCountOfCurrentSW = 0;

            var result = new Dictionary<string, List<string>>()
            {
                [NON_SWITCH] = new List<string>()
            };

            for (int i = 0; i < args.Length; i++)
            {
                if (doubleHyphenised)
                {
                    result[NON_SWITCH].Add(args[i]);
                    continue;
                }

                // A switch with a count takes exactly that many following arguments, even ones
                // that start with a hyphen or are "--". For example, with spec {"o":1}, "-o -x"
                // gives o = ["-x"].
                if (0 < remainedArgsCountOfCurrentSW && remainedArgsCountOfCurrentSW < MAX)
                {
                    result[currentSW].Add(args[i]);
                    remainedArgsCountOfCurrentSW--;
                    if (remainedArgsCountOfCurrentSW <= 0)
                    {
                        currentSW = NON_SWITCH;
                    }

                    continue;
                }

                if (args[i] == DOUBLE_HYPHEN)
                {
                    doubleHyphenised = true;
                    continue;
                }

                bool isSWorNot = args[i].StartsWith("-");
                if (isSWorNot)
                {
                    // Only the first hyphen is removed and the name is lowercased, so "-Out" and
                    // "-out" share the key "out" and specification keys must be lowercase.
                    string swModified = (args[i])
                        .Substring(1)
                        .ToLower()   // Copilot 曰く
                    ;
                    // SW 仕様が指定されていないなら、
                    // 値が "" で " " をエスケープすることもできなくなっちゃうけど、文句言うなよ
                    if (switchSpecification == null)
                    {
                        // Without a specification, every later argument joins this switch until
                        // the next switch. For example, "-i a b" gives i = ["a","b"], and only
                        // "--" sends later arguments back to the empty key.
                        currentSW = swModified;
                        remainedArgsCountOfCurrentSW = MAX;
                    } else
                    {
                        // SW 仕様が指定されているなら、名前指定の SW かどうかの個別のチェックをする。
                        if (switchSpecification.ContainsKey(swModified))
                        {
                            currentSW = swModified;
                            remainedArgsCountOfCurrentSW = switchSpecification[currentSW];
                        } else
                        {
                            // An unknown name becomes a plain value of the current key.
                            isSWorNot = false;
                        }
                    }
                }

                // The entry is created here so a switch that takes no values still appears: spec
                // {"v":0} with "-v a" gives v = [] and "" = ["a"].
                if (!result.ContainsKey(currentSW))
                {
                    result[currentSW] = new List<string>();
                }
                
                if (isSWorNot)
                {
                    if (remainedArgsCountOfCurrentSW == 0)
                    {
                        currentSW = NON_SWITCH;
                    }
                } else
                {
                    result[currentSW].Add(args[i]);
                }
            }

            // The empty key is dropped when there were no plain arguments, so ContainsKey tells
            // whether any exist.
            if (result.ContainsKey(NON_SWITCH) && result[NON_SWITCH].Count == 0)
            {
                result.Remove(NON_SWITCH);
            }
            return result;
        }

        public static IEnumerable<string> EnumerateFiles(string[] args)
        {
            args = args ?? new string[] { };

            // Results from Directory.EnumerateFiles start with the directory they were searched
            // in, so current-directory matches keep only the file name.
            var delegateFullPathCurrent = new Func<string, string>(fileName => Path.GetFileName(fileName));
            var delegateFullPathOther = new Func<string, string>(fileName => fileName);
            foreach (var arg in args)
            {
                if (arg.Length == 0)
                {
                    continue;
                }
                var dir = Path.GetDirectoryName(arg);
                var file = Path.GetFileName(arg);
                if (dir == "")
                {
                    dir = ".";
                }
                var delegateFullPath = dir == "." ? delegateFullPathCurrent : delegateFullPathOther;
                int wildcardCount = 0;
                foreach (var fileName in Directory.EnumerateFiles(dir, file, SearchOption.TopDirectoryOnly))
                {
                    yield return delegateFullPath(fileName);
                    wildcardCount++;
                }
                // Matches for earlier arguments have already been yielded before an unmatched
                // argument raises an exception whose message is that argument.
                if (wildcardCount == 0)
                {
                    throw new Exception(arg);
                }
            }
        }

        public static List<string> GetFiles(string[] args)
        {
            // ToList runs the whole enumeration, so a no-match exception is raised by this call.
            return EnumerateFiles(args).ToList();
        }
    }
}
