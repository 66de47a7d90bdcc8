using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Yukarinette.Distribution.Plugin.Core
{
    /// <summary>
    /// 設定ファイル管理（プラグインDLLと同じフォルダのファイルに、プラグイン名ごとに保存する）
    /// </summary>
    public class ConfigManager
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ConfigData));

        private readonly string mFilePath;

        public ConfigData Data { get; private set; } = new ConfigData();

        public ConfigManager(string fileName)
        {
            mFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), fileName);
        }

        /// <summary>
        /// 読込（ファイルか項目がなければ初期値）
        /// </summary>
        public void Load(string name)
        {
            Data = new ConfigData();
            if (!File.Exists(mFilePath))
            {
                return;
            }
            var entry = FindEntry(XDocument.Load(mFilePath), name);
            if (entry != null)
            {
                Data = (ConfigData)Serializer.Deserialize(entry.Elements().First().CreateReader());
            }
        }

        /// <summary>
        /// 保存（ほかのプラグイン名の項目はそのまま残す）
        /// </summary>
        public void Save(string name)
        {
            var document = File.Exists(mFilePath) ? XDocument.Load(mFilePath) : new XDocument(new XElement("configuration"));
            FindEntry(document, name)?.Remove();
            var data = new XDocument();
            using (var writer = data.CreateWriter())
            {
                Serializer.Serialize(writer, Data);
            }
            document.Root.Add(new XElement("plugin", new XAttribute("name", name), data.Root));
            document.Save(mFilePath);
        }

        private static XElement FindEntry(XDocument document, string name)
        {
            return document.Root.Elements("plugin").FirstOrDefault(entry => (string)entry.Attribute("name") == name);
        }
    }
}
