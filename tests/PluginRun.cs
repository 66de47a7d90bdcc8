using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using Yukarinette.Distribution.Plugin;
using Yukarinette.Distribution.Plugin.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Yukarinette.Tests
{
    /// <summary>
    /// Runs plug-ins as the host does and reads what the helper wrote to PlayEngine.log; ends the
    /// helpers that appeared while it ran.
    /// </summary>
    internal sealed class PluginRun : IDisposable
    {
        public static readonly string Folder = Path.GetDirectoryName(typeof(GyHimePlugin).Assembly.Location);
        private static readonly string LogPath = Path.Combine(Folder, "PlayEngine.log");

        public static readonly Type[] Plugins =
        {
            typeof(VoiceroidYukariPlugin), typeof(Voiceroid2SoraPlugin), typeof(Voiceroid2TsuinaPlugin),
            typeof(VoiceroidItakoPlugin), typeof(GyHimePlugin), typeof(GyMikotoPlugin),
        };

        public static IEnumerable<object[]> AllPlugins => Plugins.Select(type => new object[] { type });

        private int mLogLines = File.Exists(LogPath) ? File.ReadAllLines(LogPath).Length : 0;
        private readonly List<string> mFiles = new List<string>();

        public IYukarinetteInterface Plugin { get; private set; }

        public PluginRun(Type pluginType)
        {
            Assert.True(HelperIds().Length == 0, "A helper is already running: stop it first.");
            Plugin = (IYukarinetteInterface)Activator.CreateInstance(pluginType);
            Plugin.Loaded();
            Plugin.SpeechRecognitionStart();
            // The managers keep their rows in static lists: empty files of its own make the first
            // phrase read both lists afresh, whatever an earlier run left in them.
            Data.CSVFile = WriteFile("empty_rules.csv");
            Data.DicFile = WriteFile("empty_dic.csv");
        }

        public string Library => Plugin.Name.Split('/')[1];

        public ConfigData Data => ConfigOf(Plugin).Data;

        public static ConfigManager ConfigOf(IYukarinetteInterface plugin)
        {
            return (ConfigManager)plugin.GetType().GetField("mConfigManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin);
        }

        public static int[] HelperIds(params string[] names)
        {
            return (names.Length == 0 ? new[] { "PlayEngine", "PlayEngine64" } : names)
                .SelectMany(Process.GetProcessesByName).Select(process => process.Id).ToArray();
        }

        /// <summary>Writes a Shift_JIS file that the test removes at its end.</summary>
        public string WriteFile(string name, params string[] lines)
        {
            var path = Path.Combine(Path.GetTempPath(), Plugin.GetType().Name + "_" + name);
            File.WriteAllLines(path, lines, Encoding.GetEncoding("Shift_JIS"));
            mFiles.Add(path);
            return path;
        }

        /// <summary>Speaks the phrase and returns the one JSON object that reached the helper.</summary>
        public JObject Speak(string text)
        {
            Plugin.Speech(text);
            var lines = File.ReadAllLines(LogPath);
            Assert.Equal(mLogLines + 1, lines.Length);
            mLogLines = lines.Length;
            return JObject.Parse(lines.Last());
        }

        public void Dispose()
        {
            // None ran before this run, so every helper now running was started by it.
            foreach (var id in HelperIds())
            {
                var helper = Process.GetProcessById(id);
                helper.Kill();
                helper.WaitForExit();
            }
            mFiles.ForEach(File.Delete);
        }
    }
}
