namespace Yukarinette.Distribution.Plugin.Core
{
    /// <summary>
    /// プラグインの設定データ
    /// </summary>
    public class ConfigData
    {
        /// <summary>キーワード判断用CSVファイル</summary>
        public string CSVFile = "";

        /// <summary>読み辞書ファイル</summary>
        public string DicFile = "";

        /// <summary>ボイスプリセット名（空ならプラグイン名のライブラリ）</summary>
        public string VoicePreset = "";

        /// <summary>語尾に付ける文字列</summary>
        public string FixLastword = "";

        public float Pitch = 1.0f;
        public float Speed = 1.0f;
        public float Accent = 1.0f;
        public float Volume = 1.0f;

        /// <summary>エンジン側の設定を使う</summary>
        public bool NoSettings;

        /// <summary>ローマ字をひらがなにする</summary>
        public bool FixEnglish;

        /// <summary>プレイエンジンを表示して起動する</summary>
        public bool DebugMode;
    }
}
