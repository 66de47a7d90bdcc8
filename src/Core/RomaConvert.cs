using System.Collections.Generic;
using System.Text;

namespace Yukarinette.Distribution.Plugin.Core
{
    /// <summary>
    /// ローマ字→ひらがな変換（ヘボン式・訓令式）。読めない文字はそのまま残す。
    /// </summary>
    public static class RomaConvert
    {
        private const string Vowels = "aiueo";

        private static readonly Dictionary<string, string> Syllables = CreateSyllables();

        private static Dictionary<string, string> CreateSyllables()
        {
            var syllables = new Dictionary<string, string>();
            // 子音=あいうえお段のかな
            foreach (var row in new[] { "=あいうえお", "k=かきくけこ", "s=さしすせそ", "t=たちつてと", "n=なにぬねの", "h=はひふへほ", "m=まみむめも", "r=らりるれろ", "g=がぎぐげご", "z=ざじずぜぞ", "d=だぢづでど", "b=ばびぶべぼ", "p=ぱぴぷぺぽ", "x=ぁぃぅぇぉ", "l=ぁぃぅぇぉ" })
            {
                var parts = row.Split('=');
                for (var i = 0; i < Vowels.Length; i++)
                {
                    syllables[parts[0] + Vowels[i]] = parts[1][i].ToString();
                }
            }
            // 拗音（子音=い段のかな）: kya きゃ, sha しゃ, cha ちゃ, ja じゃ ...
            foreach (var row in new[] { "ky=き", "gy=ぎ", "sy=し", "sh=し", "zy=じ", "jy=じ", "j=じ", "ty=ち", "cy=ち", "ch=ち", "dy=ぢ", "ny=に", "hy=ひ", "by=び", "py=ぴ", "my=み", "ry=り" })
            {
                var parts = row.Split('=');
                syllables[parts[0] + "a"] = parts[1] + "ゃ";
                syllables[parts[0] + "u"] = parts[1] + "ゅ";
                syllables[parts[0] + "e"] = parts[1] + "ぇ";
                syllables[parts[0] + "o"] = parts[1] + "ょ";
            }
            foreach (var pair in ("ya=や yu=ゆ yo=よ wa=わ wo=を shi=し chi=ち tsu=つ fu=ふ ji=じ fa=ふぁ fi=ふぃ fe=ふぇ fo=ふぉ " +
                "xya=ゃ xyu=ゅ xyo=ょ lya=ゃ lyu=ゅ lyo=ょ xtu=っ ltu=っ xtsu=っ ltsu=っ xwa=ゎ lwa=ゎ").Split(' '))
            {
                var parts = pair.Split('=');
                syllables[parts[0]] = parts[1];
            }
            return syllables;
        }

        public static string RomaToHira(string text)
        {
            var result = new StringBuilder();
            var lower = text.ToLowerInvariant();
            var converted = false;
            var i = 0;
            while (i < text.Length)
            {
                var length = MatchLength(lower, i);
                var next = i + 1 < lower.Length ? lower[i + 1] : '\0';
                if (length > 0)
                {
                    result.Append(Syllables[lower.Substring(i, length)]);
                    i += length;
                }
                else if (lower[i] == 'n' && next == '\'')
                {
                    result.Append('ん');
                    i += 2;
                }
                else if (lower[i] == 'n' && next == 'n')
                {
                    // nn: 母音かyが続けば2つ目のnは次の音節
                    var third = i + 2 < lower.Length ? lower[i + 2] : '\0';
                    result.Append('ん');
                    i += Vowels.IndexOf(third) >= 0 || third == 'y' ? 1 : 2;
                }
                else if (lower[i] == 'n' && Vowels.IndexOf(next) < 0 && next != 'y')
                {
                    result.Append('ん');
                    i++;
                }
                else if (IsConsonant(lower[i]) && (next == lower[i] || lower[i] == 't' && next == 'c') && MatchLength(lower, i + 1) > 0)
                {
                    result.Append('っ');
                    i++;
                }
                else if (text[i] == '-' && converted)
                {
                    result.Append('ー');
                    i++;
                }
                else
                {
                    result.Append(text[i]);
                    converted = false;
                    i++;
                    continue;
                }
                converted = true;
            }
            return result.ToString();
        }

        /// <summary>
        /// 位置から始まる最も長い音節の長さ（なければ0）
        /// </summary>
        private static int MatchLength(string lower, int start)
        {
            for (var length = 4; length > 0; length--)
            {
                if (start + length <= lower.Length && Syllables.ContainsKey(lower.Substring(start, length)))
                {
                    return length;
                }
            }
            return 0;
        }

        private static bool IsConsonant(char c)
        {
            return c >= 'a' && c <= 'z' && Vowels.IndexOf(c) < 0 && c != 'n';
        }
    }
}
