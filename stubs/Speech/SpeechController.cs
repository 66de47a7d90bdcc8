// Stand-in for the speech-engine library: no speech engine is installed on these machines,
// so it lists none.
namespace Speech
{
    /// <summary>インストールされている音声エンジンの情報</summary>
    public class SpeechEngineInfo
    {
        public string EngineName { get; set; }
        public string LibraryName { get; set; }
        public bool Is64BitProcess { get; set; }
    }

    public static class SpeechController
    {
        /// <summary>インストールされている音声エンジンの一覧（ここでは常に空）</summary>
        public static SpeechEngineInfo[] GetAllSpeechEngine(SpeechEngineInfo info, bool all)
        {
            return new SpeechEngineInfo[0];
        }
    }
}
