// Stand-in for the web site's file service, /Service/WxFileService.ashx: not the site itself.
// An HTTP server on 127.0.0.1 whose whole state is a data folder:
//   employees.txt      one "key=name" line per employee
//   attachments.txt    one "AccId=file name" line per attachment
//   files/<AccId>      the attachment's current file
//   locks/<AccId>      the key of the employee who holds the attachment (set by hand, as the site's check-out)
//   ftp/<FtpId>        stored files by FtpId
// Usage: FileService.exe <port> <data folder>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace WxFileService
{
    public class FileService
    {
        readonly HttpListener listener = new HttpListener();
        readonly string data;

        public FileService(int port, string dataFolder)
        {
            data = dataFolder;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        static void Main(string[] args)
        {
            new FileService(int.Parse(args[0]), args[1]).Start();
            Console.WriteLine("File service on 127.0.0.1:" + args[0] + ", data in " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch { return; }
                    ThreadPool.QueueUserWorkItem(_ => Answer(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Close();

        void Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                byte[] body;
                if (context.Request.Url.AbsolutePath != "/Service/WxFileService.ashx")
                {
                    response.StatusCode = 404;
                    body = new byte[0];
                }
                else
                {
                    lock (this) body = Handle(context.Request, response);
                }
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                response.Abort();
            }
        }

        byte[] Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            var q = request.QueryString;
            string empHash = q["empHash"] ?? "", accId = q["AccId"] ?? "";
            string empName = Lookup("employees.txt", empHash);
            string fileName = Lookup("attachments.txt", accId);
            string file = Path.Combine(data, "files", accId);
            string lockFile = Path.Combine(data, "locks", accId);
            string holder = File.Exists(lockFile) ? File.ReadAllText(lockFile).Trim() : "";
            string holderName = holder == "" ? "" : Lookup("employees.txt", holder) ?? holder;
            if (empName == null)
            {
                return Reply(1, "员工不存在：" + empHash);
            }
            if (fileName == null || !File.Exists(file))
            {
                return Reply(1, "附件不存在：" + accId);
            }
            switch (q["action"])
            {
                case "Query":
                    return Reply(0, "", new { fileName, fileLockedBy = holderName, fileLength = new FileInfo(file).Length });
                case "download":
                    string ftpId = q["FtpId"];
                    string source = string.IsNullOrEmpty(ftpId) ? file : Path.Combine(data, "ftp", Path.GetFileName(ftpId));
                    if (!File.Exists(source))
                    {
                        response.StatusCode = 404;
                        return new byte[0];
                    }
                    response.ContentType = "application/octet-stream";
                    return File.ReadAllBytes(source);
                case "Upload":
                    byte[] bytes = EditFile(ReadAll(request.InputStream), request.ContentType ?? "");
                    if (bytes == null)
                    {
                        return Reply(1, "没有收到文件");
                    }
                    using (MD5 md5 = MD5.Create())
                    {
                        string hash = string.Concat(md5.ComputeHash(bytes).Select(b => b.ToString("X2")));
                        if (!string.Equals(hash, q["FileHash"], StringComparison.OrdinalIgnoreCase))
                        {
                            return Reply(1, "文件校验失败");
                        }
                    }
                    if (holder != "" && holder != empHash)
                    {
                        return Reply(1, "文件已被 " + holderName + " 锁定");
                    }
                    File.WriteAllBytes(file, bytes);
                    Console.WriteLine("Upload " + accId + " by " + empHash + ": " + bytes.Length + " bytes, SignType=" + q["SignType"]);
                    return Reply(0, "");
                case "Unlock":
                    if (holder == empHash)
                    {
                        File.Delete(lockFile);
                    }
                    return Reply(0, "");
                default:
                    return Reply(1, "未知的操作：" + q["action"]);
            }
        }

        string Lookup(string listFile, string key)
        {
            string path = Path.Combine(data, listFile);
            string line = File.Exists(path) ? File.ReadAllLines(path, Encoding.UTF8).FirstOrDefault(l => l.StartsWith(key + "=")) : null;
            return line?.Substring(key.Length + 1).Trim();
        }

        static byte[] Reply(int result, string errmsg, object fields = null)
        {
            var reply = Newtonsoft.Json.Linq.JObject.FromObject(new { result, errmsg });
            if (fields != null)
            {
                reply.Merge(Newtonsoft.Json.Linq.JObject.FromObject(fields));
            }
            return Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
        }

        static byte[] ReadAll(Stream stream)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        // The EDITFILE part of a multipart/form-data body; Latin-1 keeps one char per byte.
        static byte[] EditFile(byte[] body, string contentType)
        {
            int at = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (at < 0)
            {
                return null;
            }
            string boundary = "--" + contentType.Substring(at + 9).Split(';')[0].Trim('"');
            Encoding latin1 = Encoding.GetEncoding(28591);
            foreach (string part in latin1.GetString(body).Split(new[] { boundary }, StringSplitOptions.None))
            {
                int end = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (end >= 0 && part.Substring(0, end).IndexOf("name=\"EDITFILE\"", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string content = part.Substring(end + 4);
                    return latin1.GetBytes(content.EndsWith("\r\n") ? content.Substring(0, content.Length - 2) : content);
                }
            }
            return null;
        }
    }
}
