/*
 * Plugin entry point for a second voice, with the same life cycle as the other plugin class but
 * its own config file and a YukariManager. The host must call Loaded before anything else, since
 * it creates the settings and the manager that the other members use. Speech forwards each
 * recognized text with the settings of that moment, and Closed saves the settings before disposing
 * the manager.
 */
using Yukarinette.Distribution.Plugin.Core;

namespace Yukarinette.Distribution.Plugin
{
    /// <summary>
    /// 結月ゆか
    /// </summary>
    public class VoiceroidYukariPlugin : IYukarinetteInterface
    {
        /// <summary>
        /// プラグイン名
        /// </summary>
        public override string Name
        {
            get
            {
                // Used as the settings key and as the manager's name; the manager splits it at '/'
                // into the engine and library names it sends, so the slash must stay.
                return "VOICEROID2/結月 ゆかり";
            }
        }

        /// <summary>
        /// GUID
        /// </summary>
        public override string GUID
        {
            get
            {
                return "B742727D-9A37-4CF0-8F37-A8B33D38354D";
            }
        }

        /// <summary>
        /// 設定読込
        /// </summary>
        private ConfigManager mConfigManager;

        //VOICEROID2制御用アプリケーションのインスタンス
        private Voiceroid2Manager mVoiceroidManager;

        /// <summary>
        /// 初期化処理
        /// </summary>
        public override void Loaded()
        {
            YukarinetteLogger.Instance.Debug("start.");
            // This plugin has its own config file; Load here and Save in Closed both use Name.
            mConfigManager = new ConfigManager("VOICEROID2Plugin_Yukari.dll.config");
            mConfigManager.Load(this.Name);
            // The only place the manager is created, so calls before Loaded find it unset.
            mVoiceroidManager = new YukariManager(Name);

            YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// 終了処理
        /// </summary>
        public override void Closed()
        {
            YukarinetteLogger.Instance.Debug("start.");
            // Saving comes first, then the manager is disposed through IDisposable, which
            // YukariManager implements.
            mConfigManager.Save(this.Name);
            (mVoiceroidManager as System.IDisposable)?.Dispose();
            YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// 設定画面表示
        /// </summary>
        public override void Setting()
        {
            YukarinetteLogger.Instance.Debug("start.");
            // The window is given the ConfigManager whose Data Speech passes on.
            OptionWindow.Show(mConfigManager, Name, Name, null);
            YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// しゃべり開始
        /// </summary>
        public override void SpeechRecognitionStart()
        {
            YukarinetteLogger.Instance.Debug("start.");
            //VOICEROIDのアプリケーションを接続
            mVoiceroidManager.Create();
            YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// 「しゃべり開始」から「しゃべり停止」まで
        /// </summary>
        public override void SpeechRecognitionStop()
        {
            YukarinetteLogger.Instance.Debug("start.");
            //No Command
            YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// 読み上げ
        /// </summary>
        /// <param name="text">読み上げテキスト</param>
        public override void Speech(string text)
        {
            // The settings are read again on every call rather than cached in this class.
            YukarinetteLogger.Instance.Debug("start.");
            //VOICEROIDに読み上げ依頼
            mVoiceroidManager.Speech(text, mConfigManager.Data);
            YukarinetteLogger.Instance.Debug("end.");
        }
    }
}
