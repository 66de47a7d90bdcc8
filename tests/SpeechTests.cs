using System;
using System.IO;
using Xunit;
using Yukarinette.Distribution.Plugin;
using Yukarinette.Distribution.Plugin.Core;

namespace Yukarinette.Tests
{
    public class SpeechTests
    {
        [Theory]
        [InlineData(typeof(VoiceroidYukariPlugin), "PlayEngine64", "VOICEROID2", "結月 ゆかり")]
        [InlineData(typeof(Voiceroid2SoraPlugin), "PlayEngine64", "VOICEROID2", "桜乃 そら")]
        [InlineData(typeof(Voiceroid2TsuinaPlugin), "PlayEngine64", "VOICEROID2", "ついなちゃん")]
        [InlineData(typeof(VoiceroidItakoPlugin), "PlayEngine64", "VOICEROID2", "東北 イタコ")]
        [InlineData(typeof(GyHimePlugin), "PlayEngine", "GynoidTalk", "鳴花ヒメ")]
        [InlineData(typeof(GyMikotoPlugin), "PlayEngine", "GynoidTalk", "鳴花ミコト")]
        public void SpeechStartsTheHelperAndPostsThePhrase(Type pluginType, string helper, string engine2, string engine1)
        {
            using (var run = new PluginRun(pluginType))
            {
                // The first phrase starts the helper: PlayEngine64 for the VOICEROID2 plug-ins and
                // PlayEngine for the GynoidTalk ones.
                var posted = run.Speak("こんにちは");

                Assert.NotEmpty(PluginRun.HelperIds(helper));
                Assert.Equal("こんにちは", (string)posted["Text"]);
                Assert.Equal(engine1, (string)posted["Engine1"]);
                Assert.Equal(engine2, (string)posted["Engine2"]);
                // Data is untouched, so all four numbers are their default of 1.0.
                Assert.Equal(new[] { 1.0f, 1.0f, 1.0f, 1.0f }, new[] { (float)posted["Speed"], (float)posted["Pitch"], (float)posted["Accent"], (float)posted["Volume"] });
                Assert.False((bool)posted["NoSettings"]);
            }
        }

        [Fact]
        public void ClosedSavesSettingsThatLoadedReadsBackAndKeepsOtherNames()
        {
            var path = Path.Combine(PluginRun.Folder, "VOICEROID2Plugin_Akane.dll.config");
            // The file is removed first so the plug-in starts from defaults; it is removed again
            // in finally.
            File.Delete(path);
            try
            {
                // This entry is saved under another name, and Itako's Save must keep it.
                var akane = new ConfigManager("VOICEROID2Plugin_Akane.dll.config");
                akane.Data.Pitch = 1.5f;
                akane.Save("VOICEROID2/琴葉 茜");

                var plugin = new VoiceroidItakoPlugin();
                plugin.Loaded();
                var data = PluginRun.ConfigOf(plugin).Data;
                // Itako gets 1.0 although 1.5 was saved for 琴葉 茜, because values are kept per
                // name.
                Assert.Equal(1.0f, data.Pitch);
                data.Speed = 2.5f;
                data.FixLastword = "です";
                data.FixEnglish = true;
                // Closed saves the edited values, and a new instance's Loaded reads them back.
                plugin.Closed();

                var again = new VoiceroidItakoPlugin();
                again.Loaded();
                data = PluginRun.ConfigOf(again).Data;
                Assert.Equal(2.5f, data.Speed);
                Assert.Equal("です", data.FixLastword);
                Assert.True(data.FixEnglish);
                // Reloading 琴葉 茜 after Itako's save shows that the other name's entry survived.
                akane.Load("VOICEROID2/琴葉 茜");
                Assert.Equal(1.5f, akane.Data.Pitch);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void FixEnglishSpeaksRomajiAsHiragana()
        {
            using (var run = new PluginRun(typeof(Voiceroid2SoraPlugin)))
            {
                run.Data.FixEnglish = true;
                Assert.Equal("こんにちは せかい", (string)run.Speak("konnichiha sekai")["Text"]);
                // Full-width letters are left as they are; only the ASCII romaji is converted.
                Assert.Equal("ＯＫ です", (string)run.Speak("ＯＫ desu")["Text"]);
            }
        }

        [Fact]
        public void RomaToHiraRules()
        {
            // 拗音・ヘボン式と訓令式・大文字・小書き
            Assert.Equal("きゃしゃしゃちゃちゃちゃじゃじゃじゃ", RomaConvert.RomaToHira("kyashasyachatyacyajajyazya"));
            Assert.Equal("ししちちつつふふじじぁっゃ", RomaConvert.RomaToHira("shisichitItsutufuhujizixaltuxya"));
            // 促音
            Assert.Equal("きって まっちゃ", RomaConvert.RomaToHira("kitte matcha"));
            // ん
            Assert.Equal("かんい ほん かんじ おんな こんにちは せんせい", RomaConvert.RomaToHira("kan'i hon kannji onna konnichiha sensei"));
            // 長音
            Assert.Equal("らーめん q- 1-", RomaConvert.RomaToHira("ra-men q- 1-"));
            // 読めない文字はそのまま
            Assert.Equal("漢字 123、カナ ＯＫ qx!", RomaConvert.RomaToHira("漢字 123、カナ ＯＫ qx!"));
        }
    }
}
