using System.IO;
using System.Xml.Serialization;

namespace Evmeto.Surveyor.Library.Configuration
{
    /// <summary>
    /// Saves and loads the settings as XML
    /// </summary>
    public static class ConfigurationSerializer
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ConfigurationData));

        /// <summary>
        /// Writes every setting to the file, replacing what it held
        /// </summary>
        public static void Serialize(ConfigurationData data, string fileName)
        {
            using (var stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                Serializer.Serialize(stream, data);
            }
        }

        /// <summary>
        /// Reads the settings back from the file
        /// </summary>
        public static ConfigurationData Deserialize(string fileName)
        {
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                return (ConfigurationData)Serializer.Deserialize(stream);
            }
        }
    }
}
