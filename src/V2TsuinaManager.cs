/*
 * Turns a recognized phrase into a play request for one of two external play engines. On every
 * SpeechControl call, a keyword CSV and a reading dictionary are reloaded when their file
 * timestamps change; both live in static collections shared by all instances. The first matching
 * keyword row supplies the voice settings, after which the text is rewritten through the
 * dictionary, optionally converted by RomaConvert.RomaToHira, and given a suffix. A 32-bit or
 * 64-bit engine is then chosen from the engine list and process bitness, started if not already
 * running, and sent the data as JSON over local HTTP. The constructor creates the HTTP client and
 * Dispose releases it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;

using Newtonsoft.Json;

using Yukarinette.Distribution.Plugin.Core;

using Speech;
using System.Net;

namespace Yukarinette.Distribution.Plugin
{
    /// <summary>
    /// The keyword rows, dictionary and engine list are static and shared across instances; the
    /// timestamps, loaded flags and HTTP client belong to each instance.
    /// </summary>
    public class V2TsuinaManager : Voiceroid2Manager, IDisposable
    {
        /// <summary>
        /// Keyword rows in file order; the scan stops at the first hit, so row order sets priority.
        /// </summary>
        private static List<CSVDataList> judgeDataList = new List<CSVDataList>();
        /// <summary>
        /// Maps a written word to its replacement text; later rows with the same word are skipped.
        /// </summary>
        private static Dictionary<string, string> DicDataList = new Dictionary<string, string>();

        /// <summary>
        /// The engine list used to choose between the 32-bit and 64-bit engines; it stays null if
        /// the constructor's call throws before any value was stored.
        /// </summary>
        private static SpeechEngineInfo[] LibraryNames = null;
        /// <summary>
        /// Must contain a slash: the text before it becomes Engine2, which is compared with
        /// EngineName, and the text after it becomes Engine1, which is compared with LibraryName.
        /// </summary>
        private string _VoiceroidName = "";

        private HttpClient netclient;

        /// <summary>
        /// Becomes true after the first load attempt whether it succeeded or not; retrying a failed
        /// read relies on dtUpdate keeping its old value.
        /// </summary>
        private bool CSVloaded = false;
        private bool Dicloaded = false;
        /// <summary>
        /// Write time of the CSV that was last read completely; DateTime(0) means none yet.
        /// </summary>
        DateTime dtUpdate = new DateTime(0);
        DateTime dtDicUpdate = new DateTime(0);

        public V2TsuinaManager(string voiceroidName)
            : base(voiceroidName)
        {
            _VoiceroidName = voiceroidName;
            YukarinetteLogger.Instance.Debug("start.");

            try
            {
                // Asks SpeechController for every installed engine; any exception is swallowed.
                LibraryNames = SpeechController.GetAllSpeechEngine(new SpeechEngineInfo(), true);
            }
            catch
            {
            }
            try
            {
                // These ServicePointManager and AppContext settings are process-wide and so affect
                // all HTTP use in the host.
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; // .NET 4.5以降
                ServicePointManager.DefaultConnectionLimit = 50;
                ServicePointManager.MaxServicePoints = 50;
                AppContext.SetSwitch("System.Net.Http.UseSocketsHttpHandler", true);
                AppContext.SetSwitch("System.Net.Http.SocketsHttpHandler.Http2Support", true);
            }
            catch
            {
            }
            try
            {
                // Requests bypass any proxy and give up after 10 seconds, which bounds how long
                // SpeechControl can block.
                netclient = new HttpClient(new HttpClientHandler { UseProxy = false });
                netclient.DefaultRequestHeaders.ExpectContinue = false; // 100-continueの無効化
                netclient.DefaultRequestHeaders.ConnectionClose = true; // 都度Close（バックグラウンドで維持したい場合はfalse）
                netclient.Timeout = TimeSpan.FromSeconds(10);
            }
            catch
            {
            }

            YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// 破棄
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Frees only the HTTP client; the shared lists and any launched engine are left
                // untouched.
                netclient?.Dispose();
            }
            catch
            {
            }
        }

        #region Voiceroidコントロール関連

        /// <summary>
        /// Blocks the caller throughout: file reads, a possible 3 second start-up wait and a
        /// synchronous HTTP call of up to 10 seconds.
        /// </summary>
        protected override void SpeechControl(String text, ConfigData Data)
        {
            YukarinetteLogger.Instance.Debug("start. text=" + text);


            // Both old timestamps are saved before the checks below overwrite the fields;
            // comparing the old and new values is what detects a file change.
            var oldCSVUpdate = dtUpdate;
            var oldDicUpdate = dtDicUpdate;

            #region キーワード判断処理

            #region 一行ずつリストに格納（一回だけ）
            try
            {
                FileInfo fi = new FileInfo(Data.CSVFile);

                try
                {
                    // If the write time cannot be read, the creation time is used as the change
                    // marker instead.
                    dtUpdate = fi.LastWriteTime;
                }
                catch (Exception)
                {
                    dtUpdate = fi.CreationTime; // 更新日がとれないときは作成日
                }

                // The values are compared as file times, so any change, even to an earlier time,
                // triggers a reload. An unchanged file is not reopened.
                if (!CSVloaded || (oldCSVUpdate.ToFileTime() != dtUpdate.ToFileTime())) // ファイルに更新があれば再読み込み
                {
                    // Emptied up front, so a read that throws partway leaves only the rows parsed
                    // so far.
                    judgeDataList.Clear();    // リスト初期化

                    StreamReader sr = null;
                    try
                    {
                        var newCSVUpdate = dtUpdate;
                        // Until the whole file has been read, dtUpdate holds the old time, so an
                        // exception leaves a mismatch that makes the next call read again.
                        dtUpdate = oldCSVUpdate; // ファイル操作を完了できたら更新日を更新する

                        sr = new StreamReader(Data.CSVFile, Encoding.GetEncoding("Shift_JIS"));

                        while (!sr.EndOfStream)    // 1行ずつ取り出していく
                        {
                            // Removing every quote before splitting means quoted commas still
                            // split. For example, "一部,hi,preset" becomes [一部, hi, preset] and is
                            // padded with empty strings to 9 fields.
                            var csvHead = sr.ReadLine().Replace("\"", "").Split(',').ToList(); // 行を「,」で分割してリストに格納しています
                            while (csvHead.Count < 9)
                            {
                                csvHead.Add("");
                            }

                            CSVDataList judgeData = new CSVDataList();
                            // A row needs both a mode and a keyword; 完全 gives exact match (1), 一部
                            // gives partial match (2), and anything else gives 0, which is never
                            // matched.
                            if (!String.IsNullOrEmpty(csvHead[0]) && !String.IsNullOrEmpty(csvHead[1]))
                            {
                                judgeData.RunMode = 0;
                                if (csvHead[0].Trim() == "完全")
                                {
                                    judgeData.RunMode = 1;
                                }
                                if (csvHead[0].Trim() == "一部")
                                {
                                    judgeData.RunMode = 2;
                                }
                                // Keywords are stored without spaces, matching the space-free
                                // phrase built before the scan.
                                csvHead[1] = csvHead[1].Replace(" ", ""); // 空白文字を消して格納
                                judgeData.Keyword = csvHead[1];

                                // プリセット名（空欄ならフォーム指定のプリセット名が入る）
                                judgeData.Preset = String.IsNullOrEmpty(csvHead[2]) ? Data.VoicePreset : csvHead[2];

                                // フォーム指定値がデフォルト値。
                                judgeData.Pitch = Data.Pitch;
                                judgeData.Speed = Data.Speed;
                                judgeData.Accent = Data.Accent;
                                judgeData.Volume = Data.Volume;

                                // CSV内に設定があれば変更
                                float parsed;
                                // Each number cell overrides its form value only if it parses in
                                // the current culture; blank cells keep the form value.
                                if (float.TryParse(csvHead[3], out parsed)) judgeData.Pitch = parsed;
                                if (float.TryParse(csvHead[4], out parsed)) judgeData.Speed = parsed;
                                if (float.TryParse(csvHead[5], out parsed)) judgeData.Accent = parsed;
                                if (float.TryParse(csvHead[6], out parsed)) judgeData.Volume = parsed;

                                // リスト（配列）に読み込んで格納
                                judgeDataList.Add(judgeData);
                            }
                        }

                        //ファイルに更新があった際の動作はこの下に
                        YukarinetteLogger.Instance.Debug("[info]ファイルを読み込みました" + text);
                        dtUpdate = newCSVUpdate;
                    }
                    catch (Exception ex)
                    {
                        YukarinetteLogger.Instance.Debug("[ERROR] ファイル読み込み失敗 " + ex.Message);
                    }
                    finally
                    {
                        if (sr != null)
                        {
                            sr.Close();
                        }
                    }

                    CSVloaded = true;
                }
            }
            catch (Exception ex)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] CSV更新確認or読込失敗:" + ex.Message);
            }
            #endregion

            #region 辞書の一括変換（一行ずつリストに格納）
            try
            {
                FileInfo fi = new FileInfo(Data.DicFile);

                try
                {
                    dtDicUpdate = fi.LastWriteTime;
                }
                catch (Exception)
                {
                    dtDicUpdate = fi.CreationTime; // 更新日がとれないときは作成日
                }

                if (!Dicloaded || (oldDicUpdate.ToFileTime() != dtDicUpdate.ToFileTime())) // ファイルに更新があれば再読み込み
                {
                    // Rebuilt like the CSV above, using the same rollback of dtDicUpdate and the
                    // same retry on the next call after a failed read.
                    DicDataList.Clear();    // リスト初期化

                    StreamReader sr = null;
                    try
                    {
                        var newDicUpdate = dtDicUpdate;
                        dtDicUpdate = oldDicUpdate; // ファイル操作を完了できたら更新日を更新する

                        sr = new StreamReader(Data.DicFile, Encoding.GetEncoding("Shift_JIS"));

                        while (!sr.EndOfStream)    // 1行ずつ取り出していく
                        {
                            var csvHead = sr.ReadLine().Replace("\"", "").Split(',').ToList(); // 行を「,」で分割してリストに格納しています
                            while (csvHead.Count < 2)
                            {
                                csvHead.Add("");
                            }
                            // A repeated word keeps its first reading; the rows after it are still read.
                            if (csvHead[0] != "" && !DicDataList.ContainsKey(csvHead[0]))
                            {
                                DicDataList.Add(csvHead[0], csvHead[1]); // リスト（配列）に読み込んで格納
                            }
                        }

                        //ファイルに更新があった際の動作はこの下に
                        YukarinetteLogger.Instance.Debug("[info]ファイルを読み込みました" + text);
                        dtDicUpdate = newDicUpdate;
                    }
                    catch (Exception ex)
                    {
                        YukarinetteLogger.Instance.Debug("[ERROR] ファイル読み込み失敗 " + ex.Message);
                    }
                    finally
                    {
                        if (sr != null)
                        {
                            sr.Close();
                        }
                    }

                    Dicloaded = true;
                }
            }
            catch (Exception ex)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] CSV更新確認or読込失敗:" + ex.Message);
            }
            #endregion

            // Start from the form settings; a matching keyword row replaces them below.
            var Preset = Data.VoicePreset;
            var Speed = Data.Speed;
            var Pitch = Data.Pitch;
            var Accent = Data.Accent;
            var Volume = Data.Volume;

            // Example: "A/B" splits into ["A", "B"], so Engine2 is "A" and Engine1 is "B".
            var nameParts = _VoiceroidName.Split('/');
            var NoSettings = Data.NoSettings;

            var tmpCheck = text;
            tmpCheck = tmpCheck?.Replace(" ", ""); // スペースを消す

            // 一行ずつ読み込んでキーワード検索
            int i = 0;
            try
            {
                lock (judgeDataList)
                {
                    foreach (CSVDataList judgeData in judgeDataList)
                    {
                        i += 1;

                        if (judgeData.RunMode != 0)
                        {
                            // Mode 1 requires the whole space-free phrase to equal the keyword;
                            // mode 2 only needs the keyword inside it. For example, "hi" matches
                            // "ohhithere" in mode 2 but not in mode 1.
                            if ((judgeData.RunMode == 1 && tmpCheck == judgeData.Keyword.TrimStart().TrimEnd())
                              || (judgeData.RunMode == 2 && tmpCheck.IndexOf(judgeData.Keyword) >= 0))
                            {
                                // The row's preset is used only if it starts with nameParts[1];
                                // the row's speed, pitch, accent and volume apply either way.
                                if (!String.IsNullOrEmpty(judgeData.Preset) && judgeData.Preset.IndexOf(nameParts[1]) == 0) // 先頭がEngine1名と一致のみ。
                                {
                                    Preset = judgeData.Preset;
                                }

                                Speed = judgeData.Speed;
                                Pitch = judgeData.Pitch;
                                Accent = judgeData.Accent;
                                Volume = judgeData.Volume;

                                YukarinetteLogger.Instance.Debug("[INFO] 最終判断(" + i + "行): 認識文字＝" + text);
                                // Stops at the first matching row; later rows are not consulted.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] 条件判断失敗(" + i + "行):" + ex.Message);
                tmpCheck = text;
            }
            #endregion

            #region 辞書の一括変換（読みのひらかな変換）
            // Keys are replaced one after another over the changing text, so the output of one
            // entry can be rewritten by a later one.
            foreach (var item in DicDataList)
            {
                text = text.Replace(item.Key, item.Value);
            }
            #endregion

            #region 英字ひらかな変換

            if (Data.FixEnglish)
            {
                text = RomaConvert.RomaToHira(text);
            }

            #endregion

            // Added last, so the suffix is not converted by the dictionary or the romaji step.
            text = text + Data.FixLastword;

            // 最終的な音声化処理
            try
            {
                // These entries are serialized as the JSON request body.
                var ProcessData = new Dictionary<string, object>
                {
                    // config
                    ["Speed"] = Speed,
                    ["Pitch"] = Pitch,
                    ["Accent"] = Accent,
                    ["Volume"] = Volume,
                    ["NoSettings"] = NoSettings,

                    ["Text"] = text,
                    ["Engine1"] = nameParts[1],
                    ["Engine2"] = nameParts[0],
                };

                // プリセット指定ならプリセット名にして返す（空はここには来ないはず）
                if (!String.IsNullOrEmpty(Preset))
                {
                    // When a preset is set, it is sent as Engine1 instead of the name part, and
                    // the engine lookup below also uses it.
                    ProcessData["Engine1"] = Preset;
                }

                var platform = "PE";
                var playEngine = "PlayEngine.exe";
                // PE64 is chosen when the engine list has an entry whose EngineName equals
                // Engine2, whose LibraryName equals Engine1, and which is 64-bit, or whenever this
                // process is itself 64-bit. Example: a 32-bit host with a matching 64-bit entry
                // uses PE64; with no matching entry it stays on PE.
                if (LibraryNames.Where(item => { return item.EngineName == (string)ProcessData["Engine2"] && item.LibraryName == (string)ProcessData["Engine1"]; }).Select(item => item.Is64BitProcess).Count() > 0 && LibraryNames.Where(item => { return item.EngineName == (string)ProcessData["Engine2"] && item.LibraryName == (string)ProcessData["Engine1"]; }).Select(item => item.Is64BitProcess).First() || Environment.Is64BitProcess)
                {
                    platform = "PE64";
                    playEngine = "PlayEngine64.exe";
                }

                // プレイエンジンが起動していなければプレイエンジンを起動する
                if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(playEngine)).Length == 0)
                {
                    // The running-process check uses the chosen executable's name without .exe, so
                    // a running 32-bit engine does not prevent the 64-bit one from being launched,
                    // and the reverse also holds. The window is hidden unless DebugMode is set.
                    Process.Start(
                        new ProcessStartInfo
                        {
                            FileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), platform, playEngine),
                            CreateNoWindow = true,
                            UseShellExecute = true,
                            WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                            WindowStyle = Data.DebugMode ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden
                        }
                    );
                    // プレイエンジンが立ち上がる時間を確保する
                    Thread.Sleep(3000);
                }

                // プレイエンジンのAPIポート番号を決める
                var apiPort = platform == "PE64"
                    ? 35741
                    : 35740;
                // The port is the chosen engine's (35741 for PlayEngine64, 35740 for
                // PlayEngine), matching which engine process is checked for above.
                var uri = string.Format("http://127.0.0.1:{0}/api/play", apiPort);
                // json文字列をHttpリクエストに乗せる
                var content = new StringContent(JsonConvert.SerializeObject(ProcessData), Encoding.UTF8);
                // プレイエンジンにリクエストを送信する
                var response = netclient.PostAsync(uri, content).ConfigureAwait(false).GetAwaiter().GetResult();
                // プレイエンジンのレスポンスをデコードする
                response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();

            }
            catch (Exception ex)
            {
                // A launch error, a connection error or a timeout is logged here, and the phrase
                // is not played or retried.
                YukarinetteLogger.Instance.Debug("[ERROR] 実行失敗2：" + ex.Message);
            }

            YukarinetteLogger.Instance.Debug("end.");
        }

        #endregion
    }
}
