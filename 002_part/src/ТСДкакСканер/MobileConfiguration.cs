using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Xml;

namespace ТСДкакСканер
{
    public static class MobileConfiguration
    {
        public static NameValueCollection Settings;

        /// <summary>
        /// Reads appSettings entries from the file named after the executable with ".config"
        /// appended; a missing file throws, so the first use of Settings fails.
        /// </summary>
        static MobileConfiguration()
        {
            string ERROR_MESSAGE = "Application configuration file '{0}' not found.";
            string APP_SETTINGS_KEY_NAME = "key";
            string APP_SETTINGS_VALUE_NAME = "value";

            string filenameOfConfig = Assembly.GetExecutingAssembly().Location + ".config";
            
            // Проверить, существует ли файл конфигурации
            if (!File.Exists(filenameOfConfig))
                throw new FileNotFoundException(string.Format(ERROR_MESSAGE, filenameOfConfig));

            // Загрузить файл конфигурации в XML
            XmlDocument doc = new XmlDocument();
            // No resolver is set, so the config file is parsed without fetching external DTDs or
            // entities.
            doc.XmlResolver = null;
            doc.Load(filenameOfConfig);

            XmlNodeList nodes = doc.GetElementsByTagName("appSettings");

            // получить коллекцию (NameValueCollection) из файла конфигурации
            Settings = new NameValueCollection();

            // пройтись по всем узлам и записать настройки в коллекцию
            foreach (XmlNode node in nodes)
            {
                foreach (XmlNode oneNode in node.ChildNodes)
                {
                    // Comments and other non-element nodes have no attributes and are skipped.
                    if (oneNode.NodeType != XmlNodeType.Element) continue;
                    // Every child element needs both "key" and "value" attributes, otherwise this
                    // throws; a repeated key is added again rather than replacing the earlier
                    // value.
                    Settings.Add(oneNode.Attributes[APP_SETTINGS_KEY_NAME].Value, oneNode.Attributes[APP_SETTINGS_VALUE_NAME].Value);
                }
            }
        }

    }
}
