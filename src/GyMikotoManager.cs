/*
 * Turns a recognized phrase into a play request for an external play engine. Each SpeechControl
 * call first reloads a keyword CSV and a reading dictionary when their file timestamps change, and
 * keeps both in static collections shared by every instance. It then takes voice settings from the
 * first keyword row that matches the phrase, replaces words through the dictionary, optionally
 * runs RomaConvert.RomaToHira, and appends a suffix. Finally it starts the engine process if none
 * is running and posts the settings and text as JSON to a local HTTP endpoint. The constructor
 * builds the HTTP client that SpeechControl uses, and Dispose releases it.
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
    /// The keyword rows and dictionary entries are static, so every instance reads and reloads the
    /// same data, while the timestamps and loaded flags belong to each instance.
    /// </summary>
    public class GyMikotoManager : Voiceroid2Manager, IDisposable
    {
        /// <summary>
        /// Keyword rows kept in file order; matching stops at the first hit, so earlier rows take
        /// priority.
        /// </summary>
        private static List<CSVDataList> judgeDataList = new List<CSVDataList>();
        /// <summary>
        /// Maps a written word to the text that replaces it; when a word appears more than once,
        /// only its first row is kept.
        /// </summary>
        private static Dictionary<string, string> DicDataList = new Dictionary<string, string>();

        /// <summary>
        /// Filled by the constructor from SpeechController; a failing call leaves the previous
        /// value, which is null on first use.
        /// </summary>
        private static SpeechEngineInfo[] LibraryNames = null;
        /// <summary>
        /// Expected to have the form "part0/part1": part0 becomes Engine2 and part1 becomes
        /// Engine1, and a name without a slash makes nameParts[1] throw before any request is
        /// built.
        /// </summary>
        private string _VoiceroidName = "";

        private HttpClient netclient;

        /// <summary>
        /// Set after the first load attempt even when it fails; the failed read is still retried,
        /// because dtUpdate keeps the old timestamp and the next comparison sees a change.
        /// </summary>
        private bool CSVloaded = false;
        private bool Dicloaded = false;
        /// <summary>
        /// Timestamp of the last fully read CSV; DateTime(0) means nothing has been read yet.
        /// </summary>
        DateTime dtUpdate = new DateTime(0);
        DateTime dtDicUpdate = new DateTime(0);

        public GyMikotoManager(string voiceroidName)
            : base(voiceroidName)
        {
            _VoiceroidName = voiceroidName;
            YukarinetteLogger.Instance.Debug("start.");

            try
            {
                // Fills the shared engine list; any exception is swallowed.
                LibraryNames = SpeechController.GetAllSpeechEngine(new SpeechEngineInfo(), true);
            }
            catch
            {
            }
            try
            {
                // These ServicePointManager and AppContext settings are process-wide, so they also
                // apply to every other HTTP user in the host process.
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
                // No proxy is used for the loopback call, and the 10 second timeout caps how long
                // SpeechControl can block waiting for the engine.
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
                // Only the HTTP client is released; the static lists and any engine process that
                // was started stay as they are.
                netclient?.Dispose();
            }
            catch
            {
            }
        }

        #region Voiceroidコントロール関連

        /// <summary>
        /// Runs synchronously on the caller's thread: besides the file reads, it may sleep 3
        /// seconds while the engine starts and then block for up to the HTTP timeout.
        /// </summary>
        protected override void SpeechControl(String text, ConfigData Data)
        {
            YukarinetteLogger.Instance.Debug("start. text=" + text);


            // The previous timestamps are captured before the checks below overwrite dtUpdate and
            // dtDicUpdate, so a change can be detected by comparing the two.
            var oldCSVUpdate = dtUpdate;
            var oldDicUpdate = dtDicUpdate;

            #region キーワード判断処理

            #region 一行ずつリストに格納（一回だけ）
            try
            {
                FileInfo fi = new FileInfo(Data.CSVFile);

                try
                {
                    dtUpdate = fi.LastWriteTime;
                }
                catch (Exception)
                {
                    dtUpdate = fi.CreationTime; // 更新日がとれないときは作成日
                }

                // Example: the CSV is read when its last write time is 10:00 and later saved at
                // 10:05; the file times differ, so the list is rebuilt. If the file is unchanged,
                // the read is skipped.
                if (!CSVloaded || (oldCSVUpdate.ToFileTime() != dtUpdate.ToFileTime())) // ファイルに更新があれば再読み込み
                {
                    // The list is emptied before reading, so if a read fails partway, it holds
                    // only the rows parsed before the failure.
                    judgeDataList.Clear();    // リスト初期化

                    StreamReader sr = null;
                    try
                    {
                        var newCSVUpdate = dtUpdate;
                        // dtUpdate is rolled back until the whole file has been read; if reading
                        // throws, it keeps the old value and the next call retries.
                        dtUpdate = oldCSVUpdate; // ファイル操作を完了できたら更新日を更新する

                        sr = new StreamReader(Data.CSVFile, Encoding.GetEncoding("Shift_JIS"));

                        while (!sr.EndOfStream)    // 1行ずつ取り出していく
                        {
                            // Double quotes are removed before splitting, so a comma inside quotes
                            // still splits the field. For example, "完全,hello,,1.2" yields [完全,
                            // hello, "", 1.2], which is then padded to 9 fields so indexes 0 to 6
                            // are always present.
                            var csvHead = sr.ReadLine().Replace("\"", "").Split(',').ToList(); // 行を「,」で分割してリストに格納しています
                            while (csvHead.Count < 9)
                            {
                                csvHead.Add("");
                            }

                            CSVDataList judgeData = new CSVDataList();
                            // Rows with an empty mode or keyword are skipped; any mode text other
                            // than 完全 or 一部 gives RunMode 0, which the matcher ignores.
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
                                // Spaces are removed here and from the recognized text before
                                // matching, so a CSV keyword "good morning" matches the spoken
                                // "goodmorning".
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
                                // float.TryParse follows the current culture; an empty or
                                // unparsable cell keeps the form value.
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
                    // The dictionary load follows the CSV load above, with the same timestamp
                    // rollback and retry, Shift_JIS decoding and quote stripping; only the first
                    // two fields are used.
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

            // The form values are the defaults, and a matching keyword row overrides them below.
            var Preset = Data.VoicePreset;
            var Speed = Data.Speed;
            var Pitch = Data.Pitch;
            var Accent = Data.Accent;
            var Volume = Data.Volume;

            // Example: the name "A/B" gives nameParts ["A", "B"].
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
                            // Exact mode requires the space-free phrase to equal the keyword;
                            // partial mode accepts the keyword anywhere in the phrase. For
                            // example, the keyword "hello" matches "sayhellothere".
                            if ((judgeData.RunMode == 1 && tmpCheck == judgeData.Keyword.TrimStart().TrimEnd())
                              || (judgeData.RunMode == 2 && tmpCheck.IndexOf(judgeData.Keyword) >= 0))
                            {
                                // A row's preset is used only when it begins with nameParts[1];
                                // otherwise the form preset stays, but the row's numbers still
                                // apply. Example: with part "B", preset "B_soft" is used and
                                // "C_soft" is ignored.
                                if (!String.IsNullOrEmpty(judgeData.Preset) && judgeData.Preset.IndexOf(nameParts[1]) == 0) // 先頭がEngine1名と一致のみ。
                                {
                                    Preset = judgeData.Preset;
                                }

                                Speed = judgeData.Speed;
                                Pitch = judgeData.Pitch;
                                Accent = judgeData.Accent;
                                Volume = judgeData.Volume;

                                YukarinetteLogger.Instance.Debug("[INFO] 最終判断(" + i + "行): 認識文字＝" + text);
                                // The first match wins, so more specific rows must come above more
                                // general ones.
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
            // Entries are applied one by one to the text as it changes, so a reading inserted by
            // one entry can itself be matched by a later key. The original text is used here, not
            // the space-free copy.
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

            // The suffix is added after both conversions, so it is neither replaced through the
            // dictionary nor converted.
            text = text + Data.FixLastword;

            // 最終的な音声化処理
            try
            {
                // These keys and values make up the JSON body sent to the engine.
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
                    // A non-empty preset replaces the name part as Engine1.
                    ProcessData["Engine1"] = Preset;
                }

                var platform = "PE";
                var playEngine = "PlayEngine.exe";
                
                // プレイエンジンが起動していなければプレイエンジンを起動する
                if (Process.GetProcessesByName("PlayEngine").Length == 0)
                {
                    // Runs only when no process named PlayEngine exists anywhere. It launches
                    // PE\PlayEngine.exe from the folder of this assembly, hidden unless DebugMode
                    // is set, and waits a fixed 3 seconds before the request.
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
                var apiPort = 35740;
                // The request goes only to the loopback address on port 35740; the response body
                // is read and not used.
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
                // Failures from launching, connecting or timing out all end here; the phrase is
                // logged and dropped without a retry.
                YukarinetteLogger.Instance.Debug("[ERROR] 実行失敗2：" + ex.Message);
            }

            YukarinetteLogger.Instance.Debug("end.");
        }

        #endregion
    }
}
