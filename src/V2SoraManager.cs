/*
 * Turns recognized text into a play request for a local helper process. On each call it checks the
 * write times of a keyword CSV and a word dictionary and rereads a file that changed. It takes
 * voice settings from the first CSV rule that matches the text, rewrites the text with the
 * dictionary, and posts it as JSON over HTTP to the helper, starting the helper first when no
 * process of its name is running. The constructor fetches the installed engine list and builds the
 * one HttpClient that every post uses and Dispose releases. The rules, dictionary and engine list
 * are static and shared by all instances of this class, while the loaded flags and stored write
 * times belong to each instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Speech;
using Yukarinette.Distribution.Plugin.Core;
namespace Yukarinette.Distribution.Plugin
{
    /// <summary>
    /// Only SpeechControl is overridden; it receives the text and settings of one utterance and
    /// does all the work synchronously.
    /// </summary>
    public class V2SoraManager : Voiceroid2Manager, IDisposable
    {
        /// <summary>
        /// Rules from the CSV in file order; matching stops at the first hit, so an earlier rule
        /// wins over a later one.
        /// </summary>
        private static List<CSVDataList> judgeDataList = new List<CSVDataList>();

        /// <summary>
        /// Word-to-reading pairs from the dictionary file, applied to the text by plain string
        /// replacement.
        /// </summary>
        private static Dictionary<string, string> DicDataList = new Dictionary<string, string>();

        /// <summary>
        /// Installed engines and their libraries, used only to decide whether the 64-bit helper is
        /// needed; each constructor call replaces it.
        /// </summary>
        private static SpeechEngineInfo[] LibraryNames = null;

        /// <summary>
        /// Set by the constructor, so each instance keeps the engine and library of its own name.
        /// </summary>
        private string _VoiceroidName = "";

        private HttpClient netclient;

        /// <summary>
        /// Makes the first call read the CSV whatever the stored time is; it is set after any read
        /// attempt, even a failed one.
        /// </summary>
        private bool CSVloaded = false;

        private bool Dicloaded = false;

        /// <summary>
        /// Write time of the CSV as of the last complete read; a different current write time
        /// triggers a reload.
        /// </summary>
        private DateTime dtUpdate = new DateTime(0);

        private DateTime dtDicUpdate = new DateTime(0);

        public V2SoraManager(string voiceroidName)
            : base(voiceroidName)
        {
            _VoiceroidName = voiceroidName;
            YukarinetteLogger.Instance.Debug("start.");
            try
            {
                // A failure is swallowed and leaves LibraryNames at its earlier value.
                LibraryNames = SpeechController.GetAllSpeechEngine(new SpeechEngineInfo(), true);
            }
            catch
            {
            }
            try
            {
                // ServicePointManager and AppContext settings act on the whole process, not on
                // this instance; TLS 1.2 is added to the allowed protocols rather than replacing
                // them.
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                ServicePointManager.DefaultConnectionLimit = 50;
                ServicePointManager.MaxServicePoints = 50;
                AppContext.SetSwitch("System.Net.Http.UseSocketsHttpHandler", isEnabled: true);
                AppContext.SetSwitch("System.Net.Http.SocketsHttpHandler.Http2Support", isEnabled: true);
            }
            catch
            {
            }
            try
            {
                HttpClientHandler clientHandler = new HttpClientHandler();
                clientHandler.UseProxy = false;
                netclient = new HttpClient(clientHandler);
                netclient.DefaultRequestHeaders.ExpectContinue = false;
                // No connection is kept open between utterances, and the 10 second timeout bounds
                // how long one post can block SpeechControl.
                netclient.DefaultRequestHeaders.ConnectionClose = true;
                netclient.Timeout = TimeSpan.FromSeconds(10.0);
            }
            catch
            {
            }
            YukarinetteLogger.Instance.Debug("end.");
        }

        public void Dispose()
        {
            try
            {
                // Errors while disposing are swallowed so the plugin can finish closing.
                netclient?.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// 読み上げ
        /// </summary>
        /// <param name="text">読み上げテキスト</param>
        /// <param name="Data">設定データ</param>
        protected override void SpeechControl(string text, ConfigData Data)
        {
            YukarinetteLogger.Instance.Debug("start. text=" + text);
            // The stored times are copied before being overwritten below, so a change can be seen
            // and the old value put back if reading fails.
            DateTime dtOld = dtUpdate;
            DateTime dtOldDic = dtDicUpdate;
            try
            {
                FileInfo fileInfo = new FileInfo(Data.CSVFile);
                try
                {
                    // If the write time can't be read, the creation time is compared instead.
                    dtUpdate = fileInfo.LastWriteTime;
                }
                catch (Exception)
                {
                    dtUpdate = fileInfo.CreationTime;
                }
                // Reload when nothing was loaded yet or the times differ at file-time precision; a
                // file saved again after the last read has a new LastWriteTime and is reread on
                // the next utterance.
                if (!CSVloaded || dtOld.ToFileTime() != dtUpdate.ToFileTime())
                {
                    // The list is emptied before reading, so a read that fails partway keeps only
                    // the rules parsed up to the failure.
                    judgeDataList.Clear();
                    StreamReader readFile = null;
                    try
                    {
                        // The stored time is put back here and advanced only after the whole file
                        // is read, so a failed read doesn't record the new time.
                        dtUpdate = dtOld;
                        readFile = new StreamReader(Data.CSVFile, Encoding.GetEncoding("Shift_JIS"));
                        while (!readFile.EndOfStream)
                        {
                            // All double quotes are dropped and the line is split at every comma,
                            // so no field can hold a comma; padding to nine fields keeps indexes
                            // up to 6 valid on short lines.
                            List<string> datalist = readFile.ReadLine().Replace("\"", "").Split(',').ToList();
                            while (datalist.Count < 9)
                            {
                                datalist.Add("");
                            }
                            CSVDataList csvData = new CSVDataList();
                            // Lines without a mode or a keyword are skipped. For the line
                            // 完全,ABC,,1.2 the rule gets RunMode 1, keyword ABC, the configured
                            // preset because column 2 is empty, pitch 1.2, and speed, accent and
                            // volume from the settings.
                            if (!string.IsNullOrEmpty(datalist[0]) && !string.IsNullOrEmpty(datalist[1]))
                            {
                                // A mode word other than the two below leaves RunMode 0; such
                                // rules stay in the list but are passed over when matching.
                                csvData.RunMode = 0;
                                if (datalist[0].Trim() == "完全")
                                {
                                    csvData.RunMode = 1;
                                }
                                if (datalist[0].Trim() == "一部")
                                {
                                    csvData.RunMode = 2;
                                }
                                // Only ASCII spaces are removed, the same as from the text before
                                // comparison.
                                datalist[1] = datalist[1].Replace(" ", "");
                                csvData.Keyword = datalist[1];
                                csvData.Preset = (string.IsNullOrEmpty(datalist[2]) ? Data.VoicePreset : datalist[2]);
                                csvData.Pitch = Data.Pitch;
                                csvData.Speed = Data.Speed;
                                csvData.Accent = Data.Accent;
                                csvData.Volume = Data.Volume;
                                float value;
                                // Columns 3 to 6 override pitch, speed, accent and volume only
                                // when they parse as floats in the current culture; columns 7 and
                                // 8 are not read.
                                if (float.TryParse(datalist[3], out value)) csvData.Pitch = value;
                                if (float.TryParse(datalist[4], out value)) csvData.Speed = value;
                                if (float.TryParse(datalist[5], out value)) csvData.Accent = value;
                                if (float.TryParse(datalist[6], out value)) csvData.Volume = value;
                                judgeDataList.Add(csvData);
                            }
                        }
                        YukarinetteLogger.Instance.Debug("[info]ファイルを読み込みました" + text);
                        dtUpdate = fileInfo.LastWriteTime;
                    }
                    catch (Exception e)
                    {
                        YukarinetteLogger.Instance.Debug("[ERROR] ファイル読み込み失敗 " + e.Message);
                    }
                    finally
                    {
                        readFile?.Close();
                    }
                    // Set even when the read failed, so from now on only a time difference causes
                    // a reload.
                    CSVloaded = true;
                }
            }
            catch (Exception e)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] CSV更新確認or読込失敗:" + e.Message);
            }
            try
            {
                FileInfo fileInfo2 = new FileInfo(Data.DicFile);
                try
                {
                    dtDicUpdate = fileInfo2.LastWriteTime;
                }
                catch (Exception)
                {
                    dtDicUpdate = fileInfo2.CreationTime;
                }
                // Same reload rule as the CSV, using the dictionary's own flag and stored time.
                if (!Dicloaded || dtOldDic.ToFileTime() != dtDicUpdate.ToFileTime())
                {
                    DicDataList.Clear();
                    StreamReader readFile2 = null;
                    try
                    {
                        dtDicUpdate = dtOldDic;
                        readFile2 = new StreamReader(Data.DicFile, Encoding.GetEncoding("Shift_JIS"));
                        while (!readFile2.EndOfStream)
                        {
                            // Column 0 is the word and column 1 its reading; a line with no comma
                            // gets an empty reading, so that word is deleted from the text.
                            List<string> datalist2 = readFile2.ReadLine().Replace("\"", "").Split(',').ToList();
                            while (datalist2.Count < 2)
                            {
                                datalist2.Add("");
                            }
                            // A repeated word keeps its first reading; the rows after it are still read.
                            if (datalist2[0] != "" && !DicDataList.ContainsKey(datalist2[0]))
                            {
                                DicDataList.Add(datalist2[0], datalist2[1]);
                            }
                        }
                        YukarinetteLogger.Instance.Debug("[info]ファイルを読み込みました" + text);
                        dtDicUpdate = fileInfo2.LastWriteTime;
                    }
                    catch (Exception e)
                    {
                        YukarinetteLogger.Instance.Debug("[ERROR] ファイル読み込み失敗 " + e.Message);
                    }
                    finally
                    {
                        readFile2?.Close();
                    }
                    Dicloaded = true;
                }
            }
            catch (Exception e)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] CSV更新確認or読込失敗:" + e.Message);
            }
            // Defaults from the settings; a matching rule replaces them.
            String preset = Data.VoicePreset;
            float speed = Data.Speed;
            float pitch = Data.Pitch;
            float accent = Data.Accent;
            float volume = Data.Volume;
            // The name must contain a '/': the part before it is sent as the engine name, the part
            // after as the library name and as the prefix a rule's preset must have. For A/B,
            // Engine2 is A and Engine1 is B.
            string[] nameParts = _VoiceroidName.Split('/');
            bool NoSetting = Data.NoSettings;
            string comparestring = text;
            // Spaces are removed so matching ignores them; rules are matched against the text
            // before the dictionary and romaji changes.
            comparestring = comparestring?.Replace(" ", "");
            // Counts entries of the parsed list for the log, not file lines, since skipped lines
            // never enter the list.
            int row = 0;
            try
            {
                lock (judgeDataList)
                {
                    foreach (CSVDataList item in judgeDataList)
                    {
                        row++;
                        if (item.RunMode == 0)
                        {
                            continue;
                        }
                        // && binds tighter than ||, so mode 1 needs the whole text to equal the
                        // keyword and mode 2 needs the keyword anywhere in it. For the text ABCD,
                        // a mode 2 rule ABC matches and a mode 1 rule ABC doesn't.
                        if (item.RunMode == 1 && (comparestring == item.Keyword.TrimStart().TrimEnd()) || item.RunMode == 2 && comparestring.IndexOf(item.Keyword) >= 0)
                        {
                            // A rule's preset is used only if it starts with the library name;
                            // otherwise the default preset stays, while the rule's speed, pitch,
                            // accent and volume still apply.
                            if (!string.IsNullOrEmpty(item.Preset) && item.Preset.IndexOf(nameParts[1]) == 0)
                            {
                                preset = item.Preset;
                            }
                            speed = item.Speed;
                            pitch = item.Pitch;
                            accent = item.Accent;
                            volume = item.Volume;
                            YukarinetteLogger.Instance.Debug("[INFO] 最終判断(" + row + "行): 認識文字＝" + text);
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] 条件判断失敗(" + row + "行):" + e.Message);
                comparestring = text;
            }
            // Each pair is applied to the whole text in turn, so a later pair can also rewrite
            // what an earlier one produced.
            foreach (KeyValuePair<string, string> keyValuePair in DicDataList)
            {
                text = text.Replace(keyValuePair.Key, keyValuePair.Value);
            }
            // Runs after the dictionary, so it sees the replaced text.
            if (Data.FixEnglish)
            {
                text = RomaConvert.RomaToHira(text);
            }
            // Added last, so neither the dictionary nor the romaji conversion touches it.
            text += Data.FixLastword;
            try
            {
                var dic = new Dictionary<string, object>();
                dic["Speed"] = speed;
                dic["Pitch"] = pitch;
                dic["Accent"] = accent;
                dic["Volume"] = volume;
                dic["NoSettings"] = NoSetting;
                dic["Text"] = text;
                dic["Engine1"] = nameParts[1];
                dic["Engine2"] = nameParts[0];

                // A non-empty preset, configured or from a matching rule, replaces the library
                // name as Engine1.
                if (!string.IsNullOrEmpty(preset))
                {
                    dic["Engine1"] = preset;
                }

                string platform = "PE";
                string playexe = "PlayEngine.exe";
                // Read as (A && B) || C: the 64-bit helper is picked when the engine list has an
                // entry for this engine and library with Is64BitProcess set, or whenever this
                // process is 64-bit. The Count check keeps First from throwing when no entry
                // matches.
                if (LibraryNames.Where(item => item.EngineName == (string)dic["Engine2"] && item.LibraryName == (string)dic["Engine1"]).Select(item => item.Is64BitProcess).Count() > 0 &&
                    LibraryNames.Where(item => item.EngineName == (string)dic["Engine2"] && item.LibraryName == (string)dic["Engine1"]).Select(item => item.Is64BitProcess).First() ||
                    Environment.Is64BitProcess)
                {
                    platform = "PE64";
                    playexe = "PlayEngine64.exe";
                }
                // The running check looks for the helper chosen above.
                if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(playexe)).Length == 0)
                {
                    ProcessStartInfo psi = new ProcessStartInfo();
                    // The helper is taken from the PE or PE64 folder beside this assembly and runs
                    // with the assembly's folder as its working directory.
                    psi.FileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), platform, playexe);
                    psi.CreateNoWindow = true;
                    psi.UseShellExecute = true;
                    psi.WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    // The helper's window is shown only in debug mode.
                    psi.WindowStyle = (Data.DebugMode ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden);
                    Process.Start(psi);
                    // The new process gets three seconds before the request is posted.
                    System.Threading.Thread.Sleep(3000);
                }

                // The port is the chosen helper's: 35741 for PlayEngine64, 35740 otherwise.
                int APIport = platform == "PE64" ? 35741 : 35740;
                string playUrl = String.Format("http://127.0.0.1:{0}/api/play", APIport);
                // A StringContent given only an encoding is sent as text/plain in UTF-8.
                HttpContent content = new StringContent(JsonConvert.SerializeObject(dic), Encoding.UTF8);
                // Blocks the calling thread until the response arrives or the timeout fires; the
                // response body is read and not used.
                var response = netclient.PostAsync(playUrl, content).ConfigureAwait(false).GetAwaiter().GetResult();
                response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                // Any failure in choosing, starting or posting is only logged, and SpeechControl
                // returns normally.
                YukarinetteLogger.Instance.Debug("[ERROR] 実行失敗2：" + e.Message);
            }

            YukarinetteLogger.Instance.Debug("end.");
        }
    }
}
