/*
 * Turns XML or JSON text back into objects of type T, using XmlSerializer for XML and Json.NET for
 * JSON.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Plugin.Sdk.Extensions
{
    public static class StringExtensions
    {
        public static T? GetObjectFromXml<T>(this string? source) where T : class
        {
            var xmlSerializer = new XmlSerializer(typeof(T));

            using var stringReader = new StringReader(source!);
            // DTDs are skipped and no resolver is set, so no external document is fetched while
            // reading; a null source throws from StringReader.
            var readerSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null
            };

            using var xmlTextReader = XmlReader.Create(stringReader, readerSettings);
            return (T)xmlSerializer.Deserialize(xmlTextReader)!;
        }

        public static T? GetObjectFromJson<T>(this string source) where T : class
        {
            return JsonConvert.DeserializeObject<T>(source!);
        }
    }
}
