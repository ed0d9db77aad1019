/*
 * Checks whether a file is held open by another program and computes MD5 hashes as uppercase hex
 * strings. IsFileOccupied probes the file with an exclusive open. GetMD5FromFile opens with
 * read-write sharing, so hashing still works while another program has the file open for writing.
 * It hands that stream to GetMD5FromStream, which does the hashing itself.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

using System.Security.Cryptography;
using System.IO;
 


namespace WxDocEditor
{
    public class WxFileHelper
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern bool SwitchToThisWindow(IntPtr hWnd, bool fAltTab);
        #region 文件操作
        /// <summary>
        /// 判断文件是否正在占用
        /// 返回true正在占用，false文件没被占用
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static bool IsFileOccupied(string filePath)
        {
            // A missing file reports false, the same as a free file, so callers cannot tell the
            // two cases apart from this result alone.
            if (!File.Exists(filePath))
            {
                // 文件不存在
                return false;
            }
            // Any exception counts as occupied, including access denied or a malformed path, not
            // only a sharing conflict.
            try
            {
                //打开文件后，还会默认声明了打开人的权限。写入时，WORD会修改文件属性，所以要修改这个权限。
                //{FileShare.None}表示不允许任何人操作这个文件，这个包括文件的属性。就是设置操作者。默认是允许所有人。
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    //如果不关闭这个流，影响word操作文件报没有权限。
                    fs.Close();
                }

                // 文件未被占用
                return false;
            }
            catch
            {
                // 文件已被其他程序占用
                return true;
            }
        }


        /// <summary>
        /// 吧流对象转换为MD5值
        /// </summary>
        /// <param name="fs"></param>
        /// <returns>MD5值</returns>
        public static string GetMD5FromStream(Stream fs)
        {
            StringBuilder sb = new StringBuilder();

            using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
            {
                // Reads from the stream's current position to its end, so a stream that was
                // already partly read yields the hash of the remainder only.
                byte[] fileMD5 = md5.ComputeHash(fs);
                md5.Clear();

                // Each of the 16 hash bytes becomes two uppercase hex digits, giving a
                // 32-character string.
                for (int i = 0; i < fileMD5.Length; i++)
                {
                    sb.Append(fileMD5[i].ToString("X2"));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// 返回文件的MD5值
        /// </summary>
        /// <param name="fileName">文件名</param>
        /// <returns>MD5值</returns>
        public static string GetMD5FromFile(string fileName)
        {
            try
            {
                //文件是ReadWrite，这样操作WORD时才不会报没权限。FileShare.Read下一步操作了文件会修改文件属性。
                using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    string returnStr = GetMD5FromStream(file);
                    file.Close();
                    return returnStr;
                }
              
            }
            catch (Exception ex)
            {
                // The original exception type is replaced by a plain Exception whose message
                // carries a method-name prefix.
                throw new Exception("GetMD5FromFile fail:" + ex.Message);
            }
        }
        #endregion




    }
}
