/*
 * Wraps Newtonsoft.Json for this program. Serialize writes dates in the Microsoft format, then
 * turns certain escape sequences in the output back into literal characters. Each deserializing
 * method logs the full input text through WxLogger.Error when parsing fails. It then throws the
 * exception again, so callers still see the failure.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.IO;

namespace WxDocEditor
{
    public static class WxJson
    {
        /// <summary>
        /// 序列化obj为对象
        /// </summary>
        /// <param name="obj">要序列化的对象</param>
        /// <returns></returns>
        public static string Serialize(object obj)
        {
            var settings = new JsonSerializerSettings();
            // Dates come out as a "\/Date(...)\/" string instead of ISO 8601 text.
            settings.DateFormatHandling = DateFormatHandling.MicrosoftDateFormat;//use json with microsoft date format
            return ReplaceJson(JsonConvert.SerializeObject(obj, settings));
        }

        /// <summary>
        /// 替换json字符串变量\u000d、\u000a
        /// </summary>
        /// <param name="json">json字符串</param>
        /// <returns>返回被替换后的json字符串</returns>
        private static string ReplaceJson(string json)
        {
            return json.Replace("\\u000d", "\r").Replace("\\u000a", "\n").Replace("\\u003c", "<").Replace("\\u003d", "=").Replace("\\u003e", ">").Replace("\\u0027", "'");
        }

        /// <summary>
        /// 将指定的json字符串反序列化成指定的对象
        /// </summary>
        /// <typeparam name="T">将json序列化为此类型</typeparam>
        /// <param name="jsonString">将json字符串</param>
        /// <returns>返回泛型类指定的对象</returns>
        public static T Deserialize<T>(string jsonString) where T : class
        {
            // A null jsonString makes StringReader throw ArgumentNullException, which lands in the
            // catch below and is logged with nothing after the prefix.
            try
            {
                //实例化JsonSerializer对象
                JsonSerializer serializer = new JsonSerializer();

                //把得到的json字符串实例化成具体的数据
                using (StringReader sr = new StringReader(jsonString))
                {
                    // The using blocks dispose both readers even when deserialization throws.
                    using (JsonTextReader reader = new JsonTextReader(sr))
                    {
                        return serializer.Deserialize<T>(reader);
                    }
                }
            }
            catch (Exception ex)
            {
                WxLogger.Error("反序列化失败：" + jsonString);
                throw ex;
            }

        }

        /// <summary>
        /// 将指定的json字符串反序列化成Dictionary对象,用法
        /// Dictionary &lt;string, object&gt; jsToDic = Deserialize(json);  string jsontxt = jsToDic["jsontxt"].ToString();
        /// </summary>
        /// <param name="jsonString">json字符串</param>
        /// <returns>Dictionary对象</returns>
        public static Dictionary<string, object> Deserialize(string jsonString)
        {
            try
            {
                // Nested objects and arrays come back as Newtonsoft JObject and JArray values, and
                // whole numbers as long. Callers must convert values such as jsToDic["jsontxt"]
                // before use.
                return JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonString);
            }
            catch (Exception ex)
            {
                WxLogger.Error("反序列化失败：" + jsonString);
                throw ex;
            }

        }

        /// <summary>
        /// 将json字符串序列化为Json.List对象
        /// </summary>
        /// <typeparam name="T">将json序列化为的泛型类型</typeparam>
        /// <param name="jsonString">json字符串</param>
        /// <returns>返回泛型类指定的对象</returns>
        [Obsolete("函数已更名为DeserializeToList")]
        public static List<T> DeserializeJsonToList<T>(string jsonString) where T : class
        {
            // Forwards unchanged, so both names behave alike.
            return DeserializeToList<T>(jsonString);
        }

        /// <summary>
        /// 将json字符串序列化为Json.List对象
        /// </summary>
        /// <typeparam name="T">将json序列化为的泛型类型</typeparam>
        /// <param name="jsonString">json字符串</param>
        /// <returns>返回泛型类指定的对象</returns>
        public static List<T> DeserializeToList<T>(string jsonString) where T : class
        {
            try
            {
                //实例化JsonSerializer对象
                JsonSerializer serializer = new JsonSerializer();

                //把得到的json字符串实例化成具体的数据
                using (StringReader sr = new StringReader(jsonString))
                {
                    // The as cast yields null rather than throwing when the result is not a
                    // List<T>, for example when the JSON text is the literal null.
                    return serializer.Deserialize(new JsonTextReader(sr), typeof(List<T>)) as List<T>;
                }
            }
            catch (Exception ex)
            {
                WxLogger.Error("反序列化失败：" + jsonString);
                throw ex;
            }
        }

        /// <summary>
        /// 将json字符串序列化为Json.List对象
        /// </summary>
        /// <param name="jsonString">json字符串</param>
        /// <returns>返回List&lt;Dictionary&lt;string, object&gt;&gt;类型的对象</returns>
        public static List<Dictionary<string, object>> DeserializeToList(string jsonString)
        {
            try
            {
                // A failure here is logged twice, once by the generic overload and once by the
                // catch below, both times with the same input.
                return DeserializeToList<Dictionary<string, object>>(jsonString);
            }
            catch (Exception ex)
            {
                WxLogger.Error("反序列化失败：" + jsonString);
                throw ex;
            }

        }


        /// <typeparam name="T">匿名类型</typeparam>
        /// <param name="jsonString">json字符串</param>
        /// <param name="anonymousTypeObject">匿名类型</param>
        /// <returns>返回匿名类型对象</returns>
        public static T DeserializeAnonymousType<T>(string jsonString, T anonymousTypeObject)
        {
            try
            {
                // The anonymousTypeObject is used only for its type; its property values never
                // appear in the result.
                return JsonConvert.DeserializeAnonymousType(jsonString, anonymousTypeObject);
            }
            catch (Exception ex)
            {
                WxLogger.Error("反序列化失败：" + jsonString);
                throw ex;
            }
        }

    }
}
