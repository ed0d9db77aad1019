/*
 * Sends an HTTP GET to the URL, copies any given headers onto the request, and returns the whole
 * response body as text, decoded with the given encoding or with UTF-8 when none is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace WxDocEditor
{
    public static class WxHttpHelper
    {
        /// <summary>
        /// 发送GET请求，返回响应内容
        /// </summary>
        /// <param name="url">请求地址</param>
        /// <param name="headers">附加的请求头，可为null</param>
        /// <param name="encoding">响应内容的编码，为null时使用UTF-8</param>
        /// <returns>响应内容</returns>
        public static string HttpGet(string url, Dictionary<string, string> headers, Encoding encoding)
        {
            HttpWebRequest http = (HttpWebRequest)WebRequest.Create(url);
            http.Method = "GET";
            if (headers != null)
            {
                foreach (KeyValuePair<string, string> header in headers)
                {
                    http.Headers[header.Key] = header.Value;
                }
            }
            // GetResponse throws a WebException for a non-success status, so the caller gets an
            // exception rather than the error page's text.
            using (HttpWebResponse resp = (HttpWebResponse)http.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), encoding ?? Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }
    }
}
