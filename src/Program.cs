/*
 * Starts the editor as a single instance, reads its settings from command-line switches into
 * static fields, and then opens FrmMain. FrmMain is constructed only after parsing ends, so it can
 * read those fields. GetUrl joins the parsed site address, database number, employee hash and
 * account id into a service URL for a given action. It yields a usable URL only after Main has
 * filled those fields in.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Web;

namespace WxDocEditor
{
    class Test
    {
        public int result { get; set; }
        public string fileName { get; set; }
    }

    static class Program
    {
        /// <summary>
        /// Each field stays empty until its switch appears, and a switch given twice keeps its last
        /// value.
        /// </summary>
        public static string EditMode = "";
        public static string EmpName = "";
        public static string EmpHash = "";
        public static string SignType = "";
        public static string DBNo = "";
        public static string EAPUrl = "";
        public static string AccId = "";
        public static string FtpId = "";
        public static bool IsEditMode = false; //修改模式

        /// <summary>
        /// Values are inserted as they are, without URL encoding; with an empty EAPUrl the result
        /// starts with "/Service/" and is relative.
        /// </summary>
        public static string GetUrl(string action)
        {
            return $"{EAPUrl}/Service/WxFileService.ashx?dbno={DBNo}&action={action}&empHash={EmpHash}&AccId={AccId}";
        }

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // The returned list includes this process, so a count above one means another copy
            // with the same process name is already running.
            Process[] processesByName = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
            if (processesByName.Length > 1)
            {
                MessageBox.Show("有文件正在编辑，不能同时进行多个在线编辑！", "消息", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Application.Exit();
                // Returning here is what ends Main, since no message loop has been started yet.
                return;
            }

            // Unknown switches are ignored. Each argument is trimmed, matched by prefix ignoring
            // case, and the value after the prefix is trimmed again, so " /dbno: 5 " gives "5".
            for (int i = 0; args != null && i < args.Length; i++)
            {
                string arg = args[i].Trim();
                if (arg.StartsWith("/AccId:", StringComparison.InvariantCultureIgnoreCase))
                {
                    AccId = arg.Remove(0, "/AccId:".Length).Trim();
                    continue;
                }

                if (arg.StartsWith("/FtpId:", StringComparison.InvariantCultureIgnoreCase))
                {
                    FtpId = arg.Remove(0, "/FtpId:".Length).Trim();
                    continue;
                }
                //0 修改保存 1 另存到草稿箱 2 保存新版本(0,1,2) 3 保存新版本范围(0,1,2,3)
                if (arg.StartsWith("/EditMode:", StringComparison.InvariantCultureIgnoreCase))
                {
                    EditMode = arg.Remove(0, "/EditMode:".Length).Trim();
                    // Traced: "0" and "21" set IsEditMode. "1", "2" and "3" do not, because a lone
                    // "2" is shorter than two characters. IsEditMode is only ever set to true
                    // here, never back to false.
                    if (EditMode == "0" || (EditMode.Length >= 2 && EditMode.Substring(0, 1) == "2"))
                    {
                        IsEditMode = true;
                    }
                    continue;
                }

                if (arg.StartsWith("/SignType:", StringComparison.InvariantCultureIgnoreCase))
                {
                    // SignType, EmpName and the site address are URL-decoded as UTF-8, so a plus
                    // sign becomes a space and percent escapes become characters; the other
                    // switches are stored raw.
                    SignType = HttpUtility.UrlDecode(arg.Remove(0, "/SignType:".Length).Trim(), Encoding.UTF8);
                    continue;
                }

                //员工key
                if (arg.StartsWith("/EmpHash:", StringComparison.InvariantCultureIgnoreCase))
                {
                    EmpHash = arg.Remove(0, "/EmpHash:".Length).Trim();
                    continue;
                }
                //员工名称
                if (arg.StartsWith("/EmpName:", StringComparison.InvariantCultureIgnoreCase))
                {
                    EmpName = HttpUtility.UrlDecode(arg.Remove(0, "/EmpName:".Length).Trim(), Encoding.UTF8);
                    continue;
                }
                //Eap网站地址
                if (arg.StartsWith("/EAP:", StringComparison.InvariantCultureIgnoreCase))
                {
                    EAPUrl = HttpUtility.UrlDecode(arg.Remove(0, "/EAP:".Length).Trim(), Encoding.UTF8);
                    continue;
                }

                //DB
                if (arg.StartsWith("/dbno:", StringComparison.InvariantCultureIgnoreCase))
                {
                    DBNo = arg.Remove(0, "/dbno:".Length).Trim();
                    continue;
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FrmMain());
        }

    }

}
