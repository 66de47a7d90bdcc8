/*
 * Connects Yukarinette speech recognition to the VOICEROID2 voice 東北 イタコ by way of a separate
 * local helper program. VoiceroidItakoPlugin is the host-facing side. It loads the config and
 * creates V2ItakoManager, passes each recognized text with the current config data to the manager,
 * and saves and disposes on close. V2ItakoManager.SpeechControl reloads the keyword CSV and
 * dictionary when their timestamps change, then picks parameters from the first matching keyword
 * row and rewrites the text. It then chooses the 32-bit or 64-bit PlayEngine helper and its port,
 * starts that helper if no process of that name is running, and posts the request as JSON to it on
 * 127.0.0.1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Diagnostics;

using Yukarinette;
using Yukarinette.Distribution.Plugin.Core;

namespace Yukarinette.Distribution.Plugin
{
    /// <summary>
    /// プラグインベース.
    /// </summary>
    public class VoiceroidItakoPlugin : IYukarinetteInterface
    {

        /// <summary>Config管理クラス</summary>
        private ConfigManager mConfigManager;

        /// <summary>VoiceroidManager</summary>
        private Voiceroid2Manager mVoiceroidManager;

        /// <summary>プラグイン名取得</summary>
        public override string Name
        {
            // Split at '/', this gives the engine name "VOICEROID2" and the library name "東北 イタコ",
            // which the manager sends and also uses to look up the engine list.
            get { return "VOICEROID2/東北 イタコ"; }
        }

        /// <summary>プラグインGUID取得</summary>
        public override string GUID
        {
            get { return "FDC042BD-CE16-4313-86B7-F49B06757F35"; }
        }

        /// <summary>
        /// 初期化
        /// </summary>
        public override void Loaded()
        {
            Yukarinette.YukarinetteLogger.Instance.Debug("start.");
            // Config is loaded under the plugin name before the manager is created, because every
            // Speech call reads mConfigManager.Data.
            this.mConfigManager = new ConfigManager("VOICEROID2Plugin_Akane.dll.config");
            this.mConfigManager.Load(this.Name);
            // The manager is built with the same name, so its engine and library parts match this
            // plugin.
            this.mVoiceroidManager = new V2ItakoManager(this.Name);
            Yukarinette.YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// 終了処理
        /// </summary>
        public override void Closed()
        {
            Yukarinette.YukarinetteLogger.Instance.Debug("start.");
            // Saves under the key it loaded with, then releases the manager's HttpClient through
            // IDisposable.
            this.mConfigManager.Save(this.Name);
            (this.mVoiceroidManager as IDisposable)?.Dispose();
            Yukarinette.YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// 設定画面表示
        /// </summary>
        public override void Setting()
        {
            Yukarinette.YukarinetteLogger.Instance.Debug("start.");
            // Passes the same config manager instance that Speech reads from and Closed saves.
            OptionWindow.Show(this.mConfigManager, this.Name, this.Name);
            Yukarinette.YukarinetteLogger.Instance.Debug("end.");
        }

        public override void SpeechRecognitionStart()
        {
            Yukarinette.YukarinetteLogger.Instance.Debug("start.");
            // Calls the base manager's Create each time recognition starts.
            this.mVoiceroidManager.Create();
            Yukarinette.YukarinetteLogger.Instance.Debug("end.");
        }

        public override void SpeechRecognitionStop()
        {
            Yukarinette.YukarinetteLogger.Instance.Debug("start.");
            Yukarinette.YukarinetteLogger.Instance.Debug("end.");
        }

        public override void Speech(string text)
        {
            Yukarinette.YukarinetteLogger.Instance.Debug("start.");
            // The config data is fetched on every call, so each utterance uses the current
            // settings.
            this.mVoiceroidManager.Speech(text, this.mConfigManager.Data);
            Yukarinette.YukarinetteLogger.Instance.Debug("end.");
        }
    }

    /// <summary>
    /// Voice manager that owns the HTTP client and the cached keyword rows and dictionary, and
    /// picks which helper build to call.
    /// </summary>
    public class V2ItakoManager : Voiceroid2Manager, IDisposable
    {
        /// <summary>
        /// Static, so the rows are shared by every V2ItakoManager instance; file order matters
        /// because the first matching row wins.
        /// </summary>
        private static List<CSVDataList> judgeDataList = new List<CSVDataList>();
        private DateTime dtUpdate = new DateTime(0);
        private static Dictionary<string, string> DicDataList = new Dictionary<string, string>();
        private DateTime dtDicUpdate = new DateTime(0);
        /// <summary>
        /// Engine list filled once in the constructor; SpeechControl reads it to decide the
        /// helper's bitness, and it stays null if the query throws.
        /// </summary>
        private static Speech.SpeechEngineInfo[] LibraryNames = null;
        private string _VoiceroidName = "";
        private HttpClient netclient;
        /// <summary>
        /// While false, the file is read whatever the timestamps say; it is set after each attempt,
        /// successful or not.
        /// </summary>
        bool CSVloaded;
        bool Dicloaded;
        public V2ItakoManager(string voiceroidName) : base(voiceroidName)
        {
            _VoiceroidName = voiceroidName;
            Yukarinette.YukarinetteLogger.Instance.Debug("start.");
            // A failure to list the engines is swallowed here; it only shows up later, when the
            // bitness lookup needs LibraryNames.
            try { LibraryNames = global::Speech.SpeechController.GetAllSpeechEngine(new Speech.SpeechEngineInfo(), true); } catch { }
            try
            {
                // .NET Framework 4.8 SSL/TLS setup
                ServicePointManager.Expect100Continue = false;
                // The |= adds TLS 1.2 without removing other protocols; these settings and
                // switches apply to the whole process.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                ServicePointManager.DefaultConnectionLimit = 50;
                ServicePointManager.MaxServicePoints = 50;
                AppContext.SetSwitch("System.Net.Http.UseSocketsHttpHandler", true);
                AppContext.SetSwitch("System.Net.Http.SocketsHttpHandler.Http2Support", true);
            } catch { }
            try
            {
                this.netclient = new HttpClient(new HttpClientHandler { UseProxy = false });
                this.netclient.DefaultRequestHeaders.ExpectContinue = false;
                this.netclient.DefaultRequestHeaders.ConnectionClose = true;
                // A 10-second timeout caps how long each Speech call can wait for the helper.
                this.netclient.Timeout = new TimeSpan(0, 0, 10);
            } catch { }
            Yukarinette.YukarinetteLogger.Instance.Debug("end.");
        }

        public void Dispose()
        {
            // The null-conditional handles a client that was never created.
            try { this.netclient?.Dispose(); } catch { }
        }

        protected override void SpeechControl(string text, ConfigData Data)
        {
            Yukarinette.YukarinetteLogger.Instance.Debug("start. text=" + text);
            // The old timestamps are kept so the checks below can compare them with the current
            // file times.
            DateTime dtOld = this.dtUpdate;
            DateTime dtOldDic = this.dtDicUpdate;

            try
            {
                var fi = new FileInfo(Data.CSVFile);
                try { this.dtUpdate = fi.LastWriteTime; } catch (Exception) { this.dtUpdate = fi.CreationTime; }
                // The file is read on the first call, and after that only when its write time
                // differs from the last one stored; otherwise the cached rows are reused.
                if (!CSVloaded || (dtOld.ToFileTime() != this.dtUpdate.ToFileTime()))
                {
                    // Cleared first, so a failed read leaves no rows, or only those read before
                    // the error.
                    judgeDataList.Clear();
                    StreamReader sr = null;
                    try
                    {
                        // The stored timestamp is put back to the previous value until the read
                        // succeeds, so a failed read is tried again on the next call.
                        this.dtUpdate = dtOld;
                        sr = new StreamReader(Data.CSVFile, Encoding.GetEncoding("Shift_JIS"));
                        while (!sr.EndOfStream)
                        {
                            // Quotes are removed and every comma splits, so a quoted field that
                            // contains a comma becomes two columns.
                            var datalist = sr.ReadLine().Replace("\"", "").Split(',').ToList();
                            while (datalist.Count < 9) datalist.Add("");
                            CSVDataList newData = new CSVDataList();
                            // Rows missing a mode or keyword are dropped; column 0 is the mode, 1
                            // the keyword, 2 the preset, and 3 to 6 are pitch, speed, accent and
                            // volume.
                            if (!string.IsNullOrEmpty(datalist[0]) && !string.IsNullOrEmpty(datalist[1]))
                            {
                                newData.RunMode = 0;
                                // Only 完全 (exact, 1) and 一部 (partial, 2) set a mode; any other
                                // word leaves 0, and that row never matches.
                                if (datalist[0].Trim() == "完全") newData.RunMode = 1;
                                if (datalist[0].Trim() == "一部") newData.RunMode = 2;
                                datalist[1] = datalist[1].Replace(" ", "");
                                newData.Keyword = datalist[1];
                                // A blank preset column falls back to the config preset.
                                newData.Preset = string.IsNullOrEmpty(datalist[2]) ? Data.VoicePreset : datalist[2];
                                newData.Pitch = Data.Pitch; newData.Speed = Data.Speed; newData.Accent = Data.Accent; newData.Volume = Data.Volume;
                                // A blank or non-numeric value keeps the config default. For
                                // example, 完全,はい,,,1.5 sets Speed to 1.5 and leaves the other
                                // three at their config values.
                                float parsed; if (float.TryParse(datalist[3], out parsed)) newData.Pitch = parsed; if (float.TryParse(datalist[4], out parsed)) newData.Speed = parsed; if (float.TryParse(datalist[5], out parsed)) newData.Accent = parsed; if (float.TryParse(datalist[6], out parsed)) newData.Volume = parsed;
                                judgeDataList.Add(newData);
                            }
                        }
                        Yukarinette.YukarinetteLogger.Instance.Debug("[info]ファイルを読み込みました" + text);
                        // Only a complete read records the file's real write time.
                        this.dtUpdate = fi.LastWriteTime;
                    }
                    catch (Exception e) { Yukarinette.YukarinetteLogger.Instance.Debug("[ERROR] ファイル読み込み失敗 " + e.Message); }
                    finally { sr?.Close(); }
                    // Set even after a failed read; a retry then needs the file's time to differ
                    // from the restored one.
                    this.CSVloaded = true;
                }
            }
            catch (Exception e) { Yukarinette.YukarinetteLogger.Instance.Debug("[ERROR] CSV更新確認or読込失敗:" + e.Message); }

            try
            {
                var fi = new FileInfo(Data.DicFile);
                try { this.dtDicUpdate = fi.LastWriteTime; } catch (Exception) { this.dtDicUpdate = fi.CreationTime; }
                // The dictionary uses the same timestamp-based reload rule, with its own flag and
                // timestamp.
                if (!Dicloaded || (dtOldDic.ToFileTime() != this.dtDicUpdate.ToFileTime()))
                {
                    DicDataList.Clear();
                    StreamReader sr = null;
                    try
                    {
                        this.dtDicUpdate = dtOldDic;
                        sr = new StreamReader(Data.DicFile, Encoding.GetEncoding("Shift_JIS"));
                        while (!sr.EndOfStream)
                        {
                            var datalist = sr.ReadLine().Replace("\"", "").Split(',').ToList();
                            while (datalist.Count < 2) datalist.Add("");
                            // A repeated word keeps its first reading; the rows after it are still read.
                            if (datalist[0] != "" && !DicDataList.ContainsKey(datalist[0])) DicDataList.Add(datalist[0], datalist[1]);
                        }
                        Yukarinette.YukarinetteLogger.Instance.Debug("[info]ファイルを読み込みました" + text);
                        this.dtDicUpdate = fi.LastWriteTime;
                    }
                    catch (Exception e) { Yukarinette.YukarinetteLogger.Instance.Debug("[ERROR] ファイル読み込み失敗 " + e.Message); }
                    finally { sr?.Close(); }
                    this.Dicloaded = true;
                }
            }
            catch (Exception e) { Yukarinette.YukarinetteLogger.Instance.Debug("[ERROR] CSV更新確認or読込失敗:" + e.Message); }

            // These config defaults are sent unless a keyword row matches.
            var voicepreset = Data.VoicePreset;
            var pSpeed = Data.Speed; var pPitch = Data.Pitch; var pAccent = Data.Accent; var pVolume = Data.Volume;
            // Name is "VOICEROID2/東北 イタコ", so nameParts[0] is "VOICEROID2" and nameParts[1] is
            // "東北 イタコ".
            var nameParts = _VoiceroidName.Split('/');
            var NoSettings = Data.NoSettings;

            var work_text = text;
            // Matching uses this space-free copy, while the original text is what gets rewritten
            // and spoken.
            work_text = work_text?.Replace(" ", "");

            var idx = 0;
            try
            {
                lock (judgeDataList)
                {
                    foreach (CSVDataList crow in judgeDataList)
                    {
                        idx++;
                        if (crow.RunMode != 0)
                        {
                            // An exact row must equal the whole space-free text; a partial row
                            // needs only to appear somewhere in it. With null text, the exact
                            // check is false and the partial check throws into the catch below, so
                            // the defaults are kept.
                            if ((crow.RunMode == 1 && (work_text == crow.Keyword.TrimStart().TrimEnd())) || (crow.RunMode == 2 && work_text.IndexOf(crow.Keyword) >= 0))
                            {
                                // The preset is adopted only if it begins with "東北 イタコ"; the row's
                                // speed, pitch, accent and volume are used either way.
                                if (!string.IsNullOrEmpty(crow.Preset) && crow.Preset.IndexOf(nameParts[1]) == 0) voicepreset = crow.Preset;
                                pSpeed = crow.Speed; pPitch = crow.Pitch; pAccent = crow.Accent; pVolume = crow.Volume;
                                Yukarinette.YukarinetteLogger.Instance.Debug("[INFO] 最終判断(" + idx + "行): 認識文字＝" + text);
                                // The first match ends the search.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e) { Yukarinette.YukarinetteLogger.Instance.Debug("[ERROR] 条件判断失敗(" + idx + "行):" + e.Message); work_text = text; }

            // Each entry rewrites the output of the previous replacements, so the order of entries
            // can change the final text.
            foreach (KeyValuePair<string, string> item in DicDataList)
                text = text.Replace(item.Key, item.Value);
            // Romaji conversion sees the text after the dictionary has run; FixLastword is
            // appended after both steps.
            if (Data.FixEnglish) text = RomaConvert.RomaToHira(text);
            text += Data.FixLastword;

            try
            {
                var data = new Dictionary<string, object>();
                data["Speed"] = pSpeed; data["Pitch"] = pPitch; data["Accent"] = pAccent; data["Volume"] = pVolume;
                // Engine2 holds the engine part of the name, and Engine1 holds the library part
                // unless a non-empty preset replaces it.
                data["NoSettings"] = NoSettings; data["Text"] = text; data["Engine1"] = nameParts[1]; data["Engine2"] = nameParts[0];
                if (!string.IsNullOrEmpty(voicepreset)) data["Engine1"] = voicepreset;
                var prefix = "PE"; var playengine = "PlayEngine.exe";
                // The 64-bit helper is chosen when the current process is 64-bit, or when an
                // engine entry whose LibraryName equals Engine1 and whose EngineName equals
                // Engine2 reports Is64BitProcess. Because Engine1 may already hold a preset name,
                // only entries named after that preset match. If LibraryNames is null, Where
                // throws, and the request is abandoned and logged.
                if (LibraryNames.Where(item => (item.LibraryName == (string)data["Engine1"] && item.EngineName == (string)data["Engine2"])).Select(item => item.Is64BitProcess).Count() > 0 && LibraryNames.Where(item => (item.LibraryName == (string)data["Engine1"] && item.EngineName == (string)data["Engine2"])).Select(item => item.Is64BitProcess).First() || Environment.Is64BitProcess)
                {
                    prefix = "PE64";
                    playengine = "PlayEngine64.exe";
                }
                // The running check looks for the helper chosen above.
                if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(playengine)).Length == 0)
                {
                    // The helper is launched from the PE or PE64 folder beside the plugin
                    // assembly, hidden unless DebugMode is set.
                    ProcessStartInfo procstartinfo = new ProcessStartInfo
                    {
                        FileName = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), prefix, playengine),
                        CreateNoWindow = true,
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                        WindowStyle = Data.DebugMode ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden
                    };
                    Process.Start(procstartinfo);
                    // A fixed three-second wait gives the new helper time to start listening; if
                    // it takes longer, the POST fails and is logged.
                    Thread.Sleep(3000);
                }
                // The port is the chosen helper's: 35741 for PlayEngine64, 35740 otherwise.
                var port = prefix == "PE64" ? 35741 : 35740;
                var url = string.Format("http://127.0.0.1:{0}/api/play", port);
                var content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(data), Encoding.UTF8);
                // Blocks until the response body has been read, then discards it without looking
                // at the status code; connection errors and the 10-second timeout go to the catch,
                // and this text is not spoken.
                this.netclient.PostAsync(url, content).ConfigureAwait(false).GetAwaiter().GetResult().Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            }
            catch (Exception e) { Yukarinette.YukarinetteLogger.Instance.Debug("[ERROR] 実行失敗2：" + e.Message); }
            Yukarinette.YukarinetteLogger.Instance.Debug("end.");
        }
    }
}
