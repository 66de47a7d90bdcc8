/*
 * Connects host plugin events to a ConfigManager and a V2TsuinaManager. Loaded builds both
 * objects; Speech passes each recognized phrase to the manager together with the current settings;
 * Closed saves the settings and disposes the manager. The other callbacks use fields that only
 * Loaded sets, so Loaded has to come first.
 */
using Yukarinette.Distribution.Plugin.Core;

namespace Yukarinette.Distribution.Plugin
{
    /// <summary>
    /// VOICEROID2制御クラス
    /// </summary>
    public class Voiceroid2TsuinaPlugin
                    : IYukarinetteInterface
    {
        /// <summary>
        /// 設定データ管理クラス
        /// </summary>
        private ConfigManager mConfigManager = null;

        /// <summary>
        /// VOICEROID制御クラス
        /// </summary>
        private Voiceroid2Manager mVoiceroidManager = null;

        /// <summary>
        /// プラグインを識別する名前(20文字程度)
        /// </summary>
        public override string Name
        {
            // The manager receives this same string and splits it at the slash into Engine2 and
            // Engine1, so the slash must stay.
            get { return "VOICEROID2/ついなちゃん"; }
        }

        /// <summary>
        /// プラグインを識別する固有のGUID
        /// </summary>
        public override string GUID
        {
            get { return "A0B124A5-6BD1-4948-A21C-FEE1629F11D6"; }
        }

        /// <summary>
        /// プラグインが読み込まれた時に実行されるイベント
        /// </summary>
        public override void Loaded()
        {
            YukarinetteLogger.Instance.Debug("start.");

            // Reads this plugin's settings from this config file; Closed writes them back under
            // the same name.
            this.mConfigManager = new ConfigManager("VOICEROID2Plugin_Tsuina.dll.config");
            this.mConfigManager.Load(Name);

            this.mVoiceroidManager = new V2TsuinaManager(Name);

            YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// プラグインが閉じられた時に実行されるイベント
        /// </summary>
        public override void Closed()
        {
            YukarinetteLogger.Instance.Debug("start.");

            // Settings are written before the manager is disposed; the IDisposable cast is needed
            // because the field's type is Voiceroid2Manager.
            this.mConfigManager.Save(Name);
            (this.mVoiceroidManager as System.IDisposable)?.Dispose();

            YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// 設定を行う時に実行されるイベント
        /// </summary>
        public override void Setting()
        {
            YukarinetteLogger.Instance.Debug("start.");

            // Edits the same ConfigManager that Speech reads, so saved changes apply to the next
            // phrase.
            OptionWindow.Show(this.mConfigManager, Name, Name);

            YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// 音声認識が開始された時に実行されるイベント
        /// </summary>
        public override void SpeechRecognitionStart()
        {
            YukarinetteLogger.Instance.Debug("start.");

            // Calls the inherited Create on the manager; stopping recognition does not reverse it.
            this.mVoiceroidManager.Create();

            YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// 音声認識が終了された時に実行されるイベント
        /// </summary>
        public override void SpeechRecognitionStop()
        {
            YukarinetteLogger.Instance.Debug("start.");



            YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// 音声認識に成功した(確定した)時に実行されるイベント
        /// </summary>
        /// <param name="text">音声認識した文字列</param>
        public override void Speech(string text)
        {
            YukarinetteLogger.Instance.Debug("start.");

            // The live Data object is passed through, so the manager always sees the current
            // option values.
            this.mVoiceroidManager.Speech(text, this.mConfigManager.Data);

            YukarinetteLogger.Instance.Debug("end.");
        }
    }
}
