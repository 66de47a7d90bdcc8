/*
 * Connects the host's plugin callbacks to a ConfigManager and a GyMikotoManager. Loaded creates
 * both, Speech forwards each recognized phrase with the current settings, and Closed saves the
 * settings and disposes the manager. Loaded must run first, because the other callbacks use the
 * fields it sets.
 */
using Yukarinette.Distribution.Plugin.Core;

namespace Yukarinette.Distribution.Plugin
{
    /// <summary>
    /// VOICEROID2制御クラス
    /// </summary>
    public class GyMikotoPlugin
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
            // This value is also passed as the manager's name, so it must keep the slash that
            // splits it into Engine2 and Engine1.
            get { return "GynoidTalk/鳴花ミコト"; }
        }

        /// <summary>
        /// プラグインを識別する固有のGUID
        /// </summary>
        public override string GUID
        {
            get { return "B60E7D8C-27BE-43D9-B9AA-9EFB4FC72755"; }
        }

        /// <summary>
        /// プラグインが読み込まれた時に実行されるイベント
        /// </summary>
        public override void Loaded()
        {
            YukarinetteLogger.Instance.Debug("start.");

            // Settings are loaded from this file for this plugin's name, and Closed saves them
            // back under the same name.
            this.mConfigManager = new ConfigManager("GyMikoto.dll.config");
            this.mConfigManager.Load(Name);

            this.mVoiceroidManager = new GyMikotoManager(Name);

            YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// プラグインが閉じられた時に実行されるイベント
        /// </summary>
        public override void Closed()
        {
            YukarinetteLogger.Instance.Debug("start.");

            // Settings are saved first. The manager is then disposed through IDisposable, because
            // the field is typed as the base Voiceroid2Manager.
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

            // The option window edits the same ConfigManager whose Data the next Speech call
            // reads.
            OptionWindow.Show(this.mConfigManager, Name, Name);

            YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// 音声認識が開始された時に実行されるイベント
        /// </summary>
        public override void SpeechRecognitionStart()
        {
            YukarinetteLogger.Instance.Debug("start.");

            // Create is inherited from Voiceroid2Manager, and stopping recognition does nothing to
            // undo it.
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

            // The current settings object is passed, so changes made in the options take effect
            // from the next phrase.
            this.mVoiceroidManager.Speech(text, this.mConfigManager.Data);

            YukarinetteLogger.Instance.Debug("end.");
        }
    }
}
