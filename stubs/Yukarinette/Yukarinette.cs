// Stand-in for the host program Yukarinette: the plug-in API that the host exports and a short
// Main that does the host's part (load a plug-in DLL, pass typed phrases to Speech).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace Yukarinette
{
    /// <summary>ホストが呼び出すプラグインの基底クラス</summary>
    public abstract class IYukarinetteInterface
    {
        public abstract string Name { get; }
        public abstract string GUID { get; }
        public abstract void Loaded();
        public abstract void Closed();
        public abstract void Setting();
        public abstract void SpeechRecognitionStart();
        public abstract void SpeechRecognitionStop();
        public abstract void Speech(string text);
    }

    /// <summary>ログ出力（標準エラーへ書く）</summary>
    public class YukarinetteLogger
    {
        public static YukarinetteLogger Instance { get; } = new YukarinetteLogger();

        private readonly TextWriter mWriter = TextWriter.Synchronized(new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true });

        public void Debug(string message, [CallerFilePath] string file = "", [CallerMemberName] string member = "")
        {
            mWriter.WriteLine("[DEBUG] {0}.{1}: {2}", Path.GetFileNameWithoutExtension(file.Replace('\\', '/')), member, message);
        }
    }

    public static class Program
    {
        /// <summary>Yukarinette.exe プラグインDLL [Name ...]</summary>
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Yukarinette.exe <plug-in DLL> [Name ...]");
                return 2;
            }
            var plugins = Assembly.LoadFrom(args[0]).GetTypes()
                .Where(type => type.IsSubclassOf(typeof(IYukarinetteInterface)) && !type.IsAbstract)
                .Select(type => (IYukarinetteInterface)Activator.CreateInstance(type))
                .Where(plugin => args.Length == 1 || args.Skip(1).Contains(plugin.Name))
                .ToList();
            foreach (var plugin in plugins)
            {
                plugin.Loaded();
                plugin.SpeechRecognitionStart();
            }
            var input = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8);
            string line;
            while ((line = input.ReadLine()) != null)
            {
                foreach (var plugin in plugins)
                {
                    if (line.Trim() == "/setting")
                    {
                        plugin.Setting();
                    }
                    else if (line.Trim().Length > 0)
                    {
                        plugin.Speech(line);
                    }
                }
            }
            foreach (var plugin in plugins)
            {
                plugin.SpeechRecognitionStop();
                plugin.Closed();
            }
            return 0;
        }
    }
}
