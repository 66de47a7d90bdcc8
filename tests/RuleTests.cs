using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Yukarinette.Tests
{
    public class RuleTests
    {
        private static float[] Numbers(JObject posted)
        {
            // The order is Pitch, Speed, Accent, Volume, the same order as the number columns of a
            // rule row.
            return new[] { (float)posted["Pitch"], (float)posted["Speed"], (float)posted["Accent"], (float)posted["Volume"] };
        }

        [Theory]
        [MemberData(nameof(PluginRun.AllPlugins), MemberType = typeof(PluginRun))]
        public void KeywordRulesPickTheVoiceSettings(Type pluginType)
        {
            using (var run = new PluginRun(pluginType))
            {
                // These values fill the number columns a rule leaves empty. Pitch stays at its
                // default of 1.0.
                run.Data.Speed = 1.25f;
                run.Data.Accent = 0.75f;
                run.Data.Volume = 1.5f;
                run.Data.CSVFile = run.WriteFile("rules.csv",
                    "完全,おはよう,,1.1,1.2,1.3,1.4",
                    "一部,こんにちは," + run.Library + "（喜び）,0.9",
                    "一部,こんばんは,琴葉 茜（怒り）,1.5,1.6,1.7,1.8",
                    "一部,おはよう,,0.7,0.7,0.7,0.7");

                // "おはよう" matches the first and the last rows, and the first row's numbers are
                // used.
                var whole = run.Speak("おはよう");
                Assert.Equal(new[] { 1.1f, 1.2f, 1.3f, 1.4f }, Numbers(whole));
                Assert.Equal(run.Library, (string)whole["Engine1"]);
                // 完全 needs the whole phrase, so "おはよう ございます" falls through to the last, 一部 row.
                Assert.Equal(new[] { 0.7f, 0.7f, 0.7f, 0.7f }, Numbers(run.Speak("おはよう ございます")));

                var ownPreset = run.Speak("みなさん こんにちは");
                // The row gives only Pitch 0.9; the other three come from Data.
                Assert.Equal(new[] { 0.9f, 1.25f, 0.75f, 1.5f }, Numbers(ownPreset));
                // A preset of the plug-in's own voice is passed on as Engine1.
                Assert.Equal(run.Library + "（喜び）", (string)ownPreset["Engine1"]);

                var otherPreset = run.Speak("こんばんは");
                Assert.Equal(new[] { 1.5f, 1.6f, 1.7f, 1.8f }, Numbers(otherPreset));
                // A preset of another voice leaves Engine1 as the plug-in's own, but its numbers
                // still apply.
                Assert.Equal(run.Library, (string)otherPreset["Engine1"]);

                // When no row matches, Data is used unchanged.
                Assert.Equal(new[] { 1.0f, 1.25f, 0.75f, 1.5f }, Numbers(run.Speak("さようなら")));
            }
        }

        [Theory]
        [MemberData(nameof(PluginRun.AllPlugins), MemberType = typeof(PluginRun))]
        public void DictionaryAndEndingTextRewriteThePhrase(Type pluginType)
        {
            using (var run = new PluginRun(pluginType))
            {
                run.Data.DicFile = run.WriteFile("dic.csv", "今日,きょう", "世界,せかい");
                run.Data.FixLastword = "にゃ";

                // Dictionary words are replaced inside the phrase, and FixLastword is appended at
                // the end: "今日の 世界" gives "きょうの せかい" plus "にゃ".
                Assert.Equal("きょうの せかいにゃ", (string)run.Speak("今日の 世界")["Text"]);
            }
        }

        [Theory]
        [MemberData(nameof(PluginRun.AllPlugins), MemberType = typeof(PluginRun))]
        public void ChangedRuleAndDictionaryFilesAreUsedForTheNextPhrase(Type pluginType)
        {
            using (var run = new PluginRun(pluginType))
            {
                run.Data.CSVFile = run.WriteFile("rules.csv", "完全,テスト,,1.5");
                run.Data.DicFile = run.WriteFile("dic.csv", "テスト,てすと");
                var first = run.Speak("テスト");
                Assert.Equal(1.5f, (float)first["Pitch"]);
                Assert.Equal("てすと", (string)first["Text"]);

                // These overwrite the same files that Data already names.
                run.WriteFile("rules.csv", "完全,テスト,,0.5");
                run.WriteFile("dic.csv", "テスト,しけん");
                // Moving the write time a minute ahead makes it differ from the first write's
                // time, even when both writes fall within the same timestamp tick.
                File.SetLastWriteTime(run.Data.CSVFile, DateTime.Now.AddMinutes(1));
                File.SetLastWriteTime(run.Data.DicFile, DateTime.Now.AddMinutes(1));
                var second = run.Speak("テスト");
                Assert.Equal(0.5f, (float)second["Pitch"]);
                Assert.Equal("しけん", (string)second["Text"]);
            }
        }
    }
}
