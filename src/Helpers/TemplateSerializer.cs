/*
 * Converts print templates to and from JSON text with DataContractJsonSerializer in UTF-8.
 * FromJson turns empty input or any read failure into null instead of an exception.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace AltaVo.Helpers
{
    /// <summary>
    /// 打印模板的 JSON 读写：单行文本（设置文件一行一个值）；读不出时返回 null，不抛异常。
    /// </summary>
    public static class TemplateSerializer
    {
        public static string ToJson(object value)
        {
            // Uses the runtime type of value, so value must not be null.
            var serializer = new DataContractJsonSerializer(value.GetType());
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static T FromJson<T>(string json) where T : class
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    // as T also yields null when the JSON reads back as some other type.
                    return serializer.ReadObject(stream) as T;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
