namespace Yukarinette.Distribution.Plugin.Core
{
    /// <summary>
    /// キーワード判断用CSVの1行
    /// </summary>
    public class CSVDataList
    {
        /// <summary>0:無効 1:完全一致 2:一部一致</summary>
        public int RunMode;
        public string Keyword;
        public string Preset;
        public float Pitch;
        public float Speed;
        public float Accent;
        public float Volume;
    }
}
