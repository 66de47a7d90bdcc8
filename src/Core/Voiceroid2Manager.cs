namespace Yukarinette.Distribution.Plugin.Core
{
    /// <summary>
    /// 読み上げ制御の基底クラス
    /// </summary>
    public abstract class Voiceroid2Manager
    {
        protected Voiceroid2Manager(string voiceroidName)
        {
        }

        /// <summary>
        /// 接続処理（各マネージャーは読み上げ時にプレイエンジンを起動するので、ここでは何もしない）
        /// </summary>
        public void Create()
        {
        }

        /// <summary>
        /// 読み上げ（呼び出し元のスレッドで実行する）
        /// </summary>
        public void Speech(string text, ConfigData data)
        {
            SpeechControl(text, data);
        }

        protected abstract void SpeechControl(string text, ConfigData data);
    }
}
