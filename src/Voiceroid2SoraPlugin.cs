/*
 * Plugin entry point for one voice, driven by the host through the overridden members. Loaded must
 * run first: it loads the settings stored under Name and creates a V2SoraManager for that name,
 * and every later call uses those two fields. Speech hands each recognized text, with the current
 * settings, to the manager, and Closed saves the settings and then disposes the manager.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Newtonsoft.Json;
using Speech;
using Yukarinette.Distribution.Plugin.Core;

namespace Yukarinette.Distribution.Plugin
{
    public class Voiceroid2SoraPlugin : IYukarinetteInterface
    {
        /// <summary>
        /// プラグイン名
        /// </summary>
        public override string Name
        {
            get
            {
                // Also the key for the settings and the name given to the manager, which splits it
                // at '/' into engine and library names, so the slash must stay.
                return "VOICEROID2/桜乃 そら";
            }
        }

        /// <summary>
        /// GUID
        /// </summary>
        public override string GUID
        {
            get
            {
                return "F18BBBBC-82D2-4DD6-928D-528F23121F9E";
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
            // Load here and Save in Closed are both keyed by Name.
            mConfigManager = new ConfigManager("VOICEROID2Plugin_Sora.dll.config");
            mConfigManager.Load(this.Name);
            // Created only here, so the other members need Loaded to have run.
            mVoiceroidManager = new V2SoraManager(Name);

            YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// 終了処理
        /// </summary>
        public override void Closed()
        {
            YukarinetteLogger.Instance.Debug("start.");
            // Settings are saved before the manager is disposed; the cast finds IDisposable
            // because V2SoraManager implements it.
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
            // The window gets the same ConfigManager that Speech takes its settings from.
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
            // Settings are taken from the config manager on each call, not kept here.
            YukarinetteLogger.Instance.Debug("start.");
            //VOICEROIDに読み上げ依頼
            mVoiceroidManager.Speech(text, mConfigManager.Data);
            YukarinetteLogger.Instance.Debug("end.");
        }
    }
}
