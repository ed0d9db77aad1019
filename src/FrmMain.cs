/*
 * Downloads one document from a server into the per-user application data folder, opens it in
 * Word, Excel, PowerPoint or an external PDF program, and uploads it back whenever the file
 * changes. A thread started on Load gets the file's details from the "Query" URL, checks its name,
 * lock and type, streams the file with progress, then calls OpenFile. The Office open handlers, or
 * the PDF branch, call OnDocOpen, which hides the form and starts the WatchFile thread. WatchFile
 * polls the file's write time each second and calls UploadFile in edit mode; once the file is free
 * it unlocks the file on the server, deletes it and closes the form. The form's Text doubles as a
 * state value read by the save handlers and FormClosing, and the flags isClose, isUploading,
 * uploadFailed and doSave are shared between the Office event handlers and the worker threads.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Reflection;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.PowerPoint;
namespace WxDocEditor
{
    public partial class FrmMain : Form
    {
        /// <summary>
        /// Working folder, set on Load to the per-user application data path; every handler
        /// rebuilds the local path from it and fileName.
        /// </summary>
        string filePath = "";
        /// <summary>
        /// Name taken from the server's query reply; the local copy lives at filePath\fileName, and
        /// the Office handlers ignore any document whose FullName differs from that path (compared
        /// case-insensitively).
        /// </summary>
        string fileName = "";
        /// <summary>
        /// Set as soon as the form starts closing; the download loop checks it after each chunk and
        /// then skips opening the file.
        /// </summary>
        bool isExiting = false;

        //最后修改时间
        DateTime lastWriteOn;
        //默认标题与任务条图标距离
        int defaultTop;
        //下载线程
        Thread thDownload;
        //文件已经关闭
        bool isClose = false;
        //文件上传失败，保存单独处理
        Document _doc = null;
        /// <summary>
        /// Kept alongside _doc so that UploadFile can close the workbook after a successful submit
        /// when the user chooses to close the editor.
        /// </summary>
        Workbook _workbook = null;
        /// <summary>
        /// True after the last upload failed, from an error reply or an exception; the before-save
        /// handlers then set doSave so that WatchFile uploads again even if the write time has not
        /// moved past lastWriteOn.
        /// </summary>
        bool uploadFailed = false;
        /// <summary>
        /// Forces one upload on the next WatchFile pass; WatchFile clears it before uploading.
        /// </summary>
        bool doSave = false;
        //正在上传文件，不允许关闭
        bool isUploading = false;

        public FrmMain()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs on the UI thread. It prepares the working folder, brings the window forward,
        /// records its Top for later restoring, and starts the download on a separate thread so
        /// that the form stays responsive during the HTTP requests.
        /// </summary>
        private void FrmMain_Load(object sender, EventArgs e)
        {
            //准备工作空间
            filePath = System.Windows.Forms.Application.UserAppDataPath;
            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath);
            }
            SetTopLevel();
            // UploadFile moves the form off-screen with Top = -Height to show result dialogs, and
            // afterwards restores this value.
            defaultTop = this.Top;
            // The download and watcher threads set Text, Top and Show on this form directly, and
            // with this check off WinForms does not throw for those cross-thread accesses; the
            // text box marshals its own Text updates through OnFormThread.
            CheckForIllegalCrossThreadCalls = false;
            // Kept in a field so that FrmMain_FormClosing can abort and join it if the form closes
            // while still loading.
            thDownload = new Thread(DownloadFile);
            thDownload.Start();
        }

        /// <summary>
        /// Sets the title that FrmMain_FormClosing treats as a real close; with any title other
        /// than this one or the loading title, the closing handler cancels the close and only hides
        /// the form.
        /// </summary>
        private void ForceClose()
        {
            this.Text = "关闭文档";
            Close();
        }

        //切换为置顶窗口
        private void SetTopLevel()
        {
            // Restores, switches to and activates the window so that progress and message boxes
            // come up in front of the editor window.
            this.WindowState = FormWindowState.Normal;
            WxFileHelper.SwitchToThisWindow(this.Handle, true);
            this.TopLevel = true;
            this.Activate();
            this.Focus();
        }

        #region 下载文档

        //下载服务器上的编辑文档
        void DownloadFile()
        {
            // Runs on thDownload. The request failures write a message to tbxInfo and return,
            // leaving the form open to show the error; only the edit-lock, file-type and PDF
            // checks close the form through ForceClose.
            tbxInfo.Text = "正在请求文件...";
            this.Text = "正在加载文档";
            this.Activate();
            try
            {
                //发送请求
                string url = Program.GetUrl("Query");
                // A null or empty reply means there is no usable answer, so loading stops here.
                string retData = WxHttpHelper.HttpGet(url, null, null);
                if (string.IsNullOrEmpty(retData))
                {
                    this.Activate();
                    tbxInfo.Text = "请求文件失败：服务器没有响应！";
                    return;
                }
                // The reply is parsed as key/value pairs; a "result" of "0" means success,
                // anything else comes with "errmsg". A missing key throws and ends up in the catch
                // below.
                Dictionary<string, object> retDict = WxJson.Deserialize(retData);
                if (retDict["result"].ToString() != "0")
                {
                    this.Activate();
                    tbxInfo.Text = "请求文件失败：" + retDict["errmsg"].ToString();
                    return;
                }
                SetTopLevel();
                //解析下载结果
                fileName = retDict["fileName"].ToString();
                string localFile = Path.Combine(filePath, fileName);
                // fileName comes from the server reply, so a name with ".." segments or a rooted
                // path could resolve outside the work folder; IsInWorkDir rejects it before any
                // file is written.
                if (!IsInWorkDir(localFile))
                {
                    this.Activate();
                    tbxInfo.Text = "请求文件失败：文件名无效！";
                    return;
                }
                // Name of the user holding the server-side lock; an empty value means the file is
                // not locked.
                string lockedBy = retDict["fileLockedBy"].ToString();

                //验证文件类型
                string type = Path.GetExtension(fileName).TrimStart('.').ToLower();

                //编辑模式：文档锁定、文件占用
                if (Program.IsEditMode)
                {
                    // In edit mode, a local copy that something still holds open blocks a second
                    // edit of the same file name.
                    if (WxFileHelper.IsFileOccupied(localFile))
                    {
                        this.Activate();
                        MessageBox.Show("文件\"" + fileName + "\"已在编辑中，不能同时多次编辑！", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        ForceClose();
                        return;
                    }
                    // A lock held by another user blocks editing, while a lock held by the current
                    // user (Program.EmpName) lets the edit go ahead, so reopening one's own locked
                    // file works.
                    if (!string.IsNullOrEmpty(lockedBy) && lockedBy != Program.EmpName)
                    {
                        this.Activate();
                        MessageBox.Show("文件已被 " + lockedBy + " 锁定，不能多人同时进行编辑！", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        ForceClose();
                        return;
                    }
                }
                //检查Office是否能支持此文件的编辑
                if (type != "pdf" && type != "doc" && type != "docx" && type != "xls" && type != "xlsx" && type != "ppt" && type != "pptx")
                {
                    this.Activate();
                    MessageBox.Show("不支持编辑" + type + "类型的文件！", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    ForceClose();
                    return;
                }
                //PDF文件必须安装PDF签章软件，读取其安装目录
                if (type == "pdf")
                {
                    // PDFs are opened by an external program found through the registry; without
                    // it the file is not downloaded at all.
                    string pdfExe = GetIStylePdfPath();
                    if (string.IsNullOrEmpty(pdfExe))
                    {
                        this.Activate();
                        MessageBox.Show("尚未安装PDF签章软件，不能打开PDF进行编辑！", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        ForceClose();
                        return;
                    }
                }

                //接收文件
                tbxInfo.Text = "正在加载\"" + fileName + "\"...";
                // Expected size from the reply, used only for the progress percentage;
                // Convert.ToInt32 throws for values beyond int range, which the catch below
                // reports.
                int fileLength = Convert.ToInt32(retDict["fileLength"]);
                string downloadUrl = Program.GetUrl("download");
                // The extra parameter is appended with "&" after the URL that GetUrl returns.
                if (!string.IsNullOrEmpty(Program.FtpId))
                {
                    downloadUrl += "&FtpId=" + Program.FtpId;
                }
                var http = (HttpWebRequest)WebRequest.Create(downloadUrl);
                // The using declarations would dispose these only at the end of the try block; the
                // explicit Close calls below release them earlier, so the file is no longer held
                // by this process when OpenFile hands it to the editor.
                using var resp = (HttpWebResponse)http.GetResponse();
                using Stream stream = resp.GetResponseStream();
                using Stream fileStream = new FileStream(localFile, FileMode.Create);
                int readLen = 0;
                byte[] data = new byte[4096];
                int dataLen = stream.Read(data, 0, data.Length);
                while (dataLen > 0)
                {
                    fileStream.Write(data, 0, dataLen);
                    readLen += dataLen;
                    // Long arithmetic avoids int overflow, and Math.Min caps the value when the
                    // real size exceeds fileLength. Example: fileLength 10000 gives 40 after 4096
                    // bytes and 81 after 8192 bytes; at 12288 bytes the value is capped at 100.
                    progressBar.Value = (int)Math.Min(100L, 100L * readLen / fileLength);
                    dataLen = stream.Read(data, 0, data.Length);
                    // Checked after each chunk so that closing the form during a large download
                    // stops the copy; the partial file stays on disk and OpenFile is skipped.
                    if (isExiting)
                    {
                        break;
                    }
                }
                fileStream.Close();
                stream.Close();
                resp.Close();
                http.Abort();
                //接收完成，启动编辑器读取文档
                if (!isExiting)
                {
                    // Set to full because the loop can end below 100 when fileLength overstates
                    // the actual size.
                    progressBar.Value = 100;
                    // Runs on the download thread; the editor's open event, or the PDF branch,
                    // then calls OnDocOpen, which starts the watcher.
                    OpenFile(localFile);
                }
            }
            catch (Exception ex)
            {
                // Network, JSON-key and file errors all end the load here; the title stays on the
                // loading text, so closing the form afterwards goes through the abort path in
                // FrmMain_FormClosing.
                WxLogger.Error(ex);
                this.Activate();
                tbxInfo.Text = "请求文件失败：" + ex.Message;
            }
        }

        //检查文件路径是否位于工作目录内
        private bool IsInWorkDir(string path)
        {
            // Normalises the work folder to end with exactly one separator, so that a sibling
            // folder sharing the prefix, such as "...\App2" next to "...\App", fails the
            // StartsWith test; the comparison ignores case, as Windows paths do.
            string baseDir = Path.GetFullPath(filePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." segments, so "..\x.doc" joined to the work folder becomes
            // a path outside it and fails the test; Path.Combine returns a rooted fileName
            // unchanged, and such a name also fails unless it points inside the folder.
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        //获取PDF签章软件的安装目录
        string GetIStylePdfPath()
        {
            // Reads the default value of an application's open command under HKEY_CLASSES_ROOT,
            // which holds the executable followed by a quoted "%1"; removing the placeholder,
            // spaces and quotes leaves the path. Example: "C:\P\x.exe" "%1" becomes C:\P\x.exe. A
            // path is returned only if that file exists.
            RegistryKey regKey1 = Registry.ClassesRoot.OpenSubKey(@"Applications\iStylePDF.exe\shell\open\command");
            if (regKey1 != null)
            {
                string path1 = regKey1.GetValue("", "").ToString().Replace("\"%1\"", "").Trim().Trim('\"');
                regKey1.Close();
                if (File.Exists(path1))
                {
                    return path1;
                }
            }
            // Second registration, tried only when the first key is missing or names a file that
            // does not exist; an empty string means neither program was found.
            RegistryKey regKey2 = Registry.ClassesRoot.OpenSubKey(@"Applications\iWebPDF.exe\shell\open\command");
            if (regKey2 != null)
            {
                string path2 = regKey2.GetValue("", "").ToString().Replace("\"%1\"", "").Trim().Trim('\"');
                regKey2.Close();
                if (File.Exists(path2))
                {
                    return path2;
                }
            }
            return "";
        }

        //启动编辑器打开文档
        void OpenFile(string localFile)
        {
            // Each Office branch subscribes to that application's events before opening the file,
            // so the open event for this file reaches the handler that calls OnDocOpen; the events
            // fire for every document in that instance, which is why each handler first compares
            // FullName with the local path.
            string type = Path.GetExtension(localFile).TrimStart('.').ToLower();
            if (type == "doc" || type == "docx")
            {
                Microsoft.Office.Interop.Word.Application word = new Microsoft.Office.Interop.Word.Application();
                word.DocumentOpen += word_DocumentOpen;
                word.DocumentBeforeClose += word_DocumentBeforeClose;
                word.DocumentBeforeSave += word_DocumentBeforeSave;
                word.DocumentBeforePrint += word_DocumentBeforePrint;
                word.Visible = true;
                word.Documents.Open(localFile);
            }
            else if (type == "xls" || type == "xlsx")
            {
                Microsoft.Office.Interop.Excel.Application excel = new Microsoft.Office.Interop.Excel.Application();
                excel.WorkbookOpen += excel_WorkbookOpen;
                excel.WorkbookBeforeClose += excel_WorkbookBeforeClose;
                excel.WorkbookBeforeSave += excel_WorkbookBeforeSave;
                excel.WorkbookBeforePrint += excel_WorkbookBeforePrint;
                excel.Visible = true;
                excel.Workbooks.Open(localFile);
            }
            else if (type == "ppt" || type == "pptx")
            {
                Microsoft.Office.Interop.PowerPoint.Application ppt = new Microsoft.Office.Interop.PowerPoint.Application();
                ppt.PresentationOpen += ppt_PresentationOpen;
                ppt.PresentationBeforeSave += ppt_PresentationBeforeSave;
                ppt.PresentationPrint += ppt_PresentationPrint;
                // PowerPoint gets no close handler; WatchFile notices that editing has ended once
                // the file is no longer occupied.
                ppt.Presentations.Open(localFile);
            }
            else if (type == "pdf")
            {
                // The PDF program raises no events here, so OnDocOpen is called directly right
                // after the program is launched.
                System.Diagnostics.Process.Start(GetIStylePdfPath(), "\"" + localFile + "\"");
                OnDocOpen();
            }
        }

        //窗口的显示与隐藏必须在窗口线程中进行
        protected override void SetVisibleCore(bool value)
        {
            // Hide and Show are called from the download and watcher threads; Invoke runs the
            // visibility change on the UI thread and waits for it, so the calling thread continues
            // only after the change is made.
            if (InvokeRequired)
            {
                Invoke(new Action<bool>(SetVisibleCore), value);
            }
            else
            {
                base.SetVisibleCore(value);
            }
        }

        //信息文字与进度条由下载、监控线程更新，交给窗口线程执行，不等待其完成
        static void OnFormThread(Control control, Action action)
        {
            // Posts the action with BeginInvoke when it is called off the UI thread and the handle
            // exists; otherwise it runs the action inline, which includes calls made before the
            // handle is created, when there is nothing to marshal to.
            Form form = control.FindForm();
            if (form != null && form.InvokeRequired && form.IsHandleCreated)
            {
                form.BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Text box whose Text setter goes through OnFormThread so that the worker threads can
        /// assign status text; from a worker thread the new text is applied later, so an immediate
        /// read can still return the old value.
        /// </summary>
        class FormThreadTextBox : TextBox
        {
            public override string Text
            {
                get { return base.Text; }
                set { OnFormThread(this, () => base.Text = value); }
            }
        }

        /// <summary>
        /// Progress bar whose Refresh call is routed through OnFormThread.
        /// </summary>
        class FormThreadProgressBar : ProgressBar
        {
            public override void Refresh()
            {
                OnFormThread(this, base.Refresh);
            }
        }

        //阅读模式自动关闭文件
        private void word_DocumentBeforeClose(Document Doc, ref bool Cancel)
        {
            // Only the downloaded file is handled; other documents open in the same Word instance
            // close normally.
            string localPath = Path.Combine(filePath, fileName);
            if (string.Compare(Doc.FullName, localPath, true) != 0)
            {
                return;
            }
            // Closing during an upload asks first: No cancels the close, while Yes goes on to the
            // unsaved-changes check, and isClose, set below, makes UploadFile's loop return at its
            // next chunk.
            if (isUploading)//正在上传文件
            {
                this.Activate();
                if (DialogResult.No == MessageBox.Show(null, "正在上传文件，是否要终止上传并退出？", "警告", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2))
                {
                    Cancel = true;
                    return;
                }
            }
            // With unsaved changes, Yes closes without saving and No cancels the close; a document
            // that is already saved only sets isClose and lets Word close it.
            if (Doc.Saved == false)//检查是否有未提交的修改内容
            {
                this.Activate();
                if (DialogResult.Yes == MessageBox.Show(null, "文件修改后尚未保存，现在是否需要退出？\r\n\r\n退出后未保存的内容将会丢失！",
                    "警告", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2))
                {
                    //先赋标志，以免出现“该文档正在被另一用户编辑”的提示
                    Microsoft.Office.Interop.Word.Application app = Doc.Application;
                    // The COM Close takes ref object arguments; a saveChanges of false discards
                    // the edits.
                    object saveChanges = false;
                    object missing = Missing.Value;
                    Doc.Close(ref saveChanges, ref missing, ref missing);
                    //验证是否需要退出
                    if (app.Documents.Count == 0)
                    {
                        // Quits Word only when this was its last open document, so other documents
                        // the user has open are left alone.
                        app.Quit(ref missing, ref missing, ref missing);
                    }
                    //直接退出编辑器
                    isClose = true;
                    return;
                }
                Cancel = true;
                return;
            }
            // Tells UploadFile to stop; WatchFile ends on its own once the file is no longer
            // occupied.
            isClose = true;
        }

        //阅读模式自动关闭文件
        private void excel_WorkbookBeforeClose(Workbook Wb, ref bool Cancel)
        {
            // Same rules as the Word close handler, applied to the downloaded workbook.
            string localPath = Path.Combine(filePath, fileName);
            if (string.Compare(Wb.FullName, localPath, true) != 0)
            {
                return;
            }
            if (isUploading)//正在上传文件
            {
                this.Activate();
                if (DialogResult.No == MessageBox.Show(null, "正在上传文件，是否要终止上传并退出？", "警告", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2))
                {
                    Cancel = true;
                    return;
                }
            }
            if (Wb.Saved == false)//检查是否有未提交的修改内容
            {
                this.Activate();
                if (DialogResult.Yes == MessageBox.Show(null, "文件修改后尚未保存，现在是否需要退出？\r\n\r\n退出后未保存的内容将会丢失！",
                    "警告", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2))
                {
                    //先赋标志，以免出现“该文档正在被另一用户编辑”的提示
                    Microsoft.Office.Interop.Excel.Application app = Wb.Application;
                    // A SaveChanges of false closes the workbook and discards the edits.
                    Wb.Close(false, Missing.Value, Missing.Value);
                    //验证是否需要退出
                    if (app.Workbooks.Count == 0)
                    {
                        app.Quit();
                    }
                    //直接退出编辑器
                    isClose = true;
                    return;
                }
                Cancel = true;
                return;
            }
            isClose = true;
        }

        //文档已打开
        private void OnDocOpen()
        {
            // These titles are the state values read elsewhere: the save handlers test "文档阅览中" and
            // "文档编辑中", and FrmMain_FormClosing only hides the form while either is shown.
            if (Program.IsEditMode)
            {
                this.Text = "文档编辑中";
            }
            else
            {
                this.Text = "文档阅览中";
            }
            SetTopLevel();
            //修改为文档修改监控
            lastWriteOn = DateTime.Now;
            // The watcher thread is not stored; it runs until the file is released.
            Thread th = new Thread(WatchFile);
            th.Start();
            // The form stays hidden while the document is being edited; UploadFile shows it again.
            this.Hide();
        }

        //Word文档修订保护
        private void ProtectRevisions(Document doc)
        {
            // Revision tracking is switched on only when the document has no protection.
            if (doc.ProtectionType == WdProtectionType.wdNoProtection)//无文档保护
            {
                doc.TrackRevisions = true;
            }
            // Without a sign type, an unprotected document is also locked to revisions-only with a
            // password built from Program.AccId; word_DocumentBeforeSave removes this protection
            // with the same password, and UploadFile reapplies it through this method.
            if (string.IsNullOrEmpty(Program.SignType) && doc.ProtectionType == WdProtectionType.wdNoProtection)//无文档保护
            {
                object noReset = true;
                object password = "Wx" + Program.AccId;
                object useIRM = Missing.Value;
                object enforceStyleLock = Missing.Value;
                doc.Protect(WdProtectionType.wdAllowOnlyRevisions, ref noReset, ref password, ref useIRM, ref enforceStyleLock);
            }

            //进行标记修订
            if (Program.EditMode == "22")
            {
                doc.ShowRevisions = false;
            }
            else if (Program.EditMode == "23" || Program.EditMode == "24")
            {
                doc.ShowRevisions = true;
            }
            // Marks the document as unchanged so that these settings alone do not trigger the
            // unsaved-changes prompt on close.
            doc.Saved = true;
        }


        //文档编辑功能
        void word_DocumentOpen(Document doc)
        {
            // Word raises this event for every document it opens; only the downloaded file is
            // configured.
            string localPath = Path.Combine(filePath, fileName);
            if (string.Compare(doc.FullName, localPath, true) != 0)
            {
                return;
            }
            // Mode "12" only shows revisions, modes "22" to "24" get revision protection, and any
            // other mode turns off tracking on unprotected documents and hides revisions.
            if (Program.EditMode == "12")//在线编辑、无痕迹
            {
                doc.ShowRevisions = true;
            }
            else if (Program.EditMode == "22" || Program.EditMode == "23" || Program.EditMode == "24")//文档修订保护
            {
                ProtectRevisions(doc);
            }
            else//文档自由保护
            {
                if (doc.ProtectionType == WdProtectionType.wdNoProtection)//无文档保护
                {
                    doc.TrackRevisions = false;//不修订
                }
                doc.ShowRevisions = false;//不显示修订
            }

            //阅览模式：不能任意修改的阅览
            if (!Program.IsEditMode)
            {
                // Read mode locks the theme, marks the document unchanged and makes it read-only,
                // unless it already carries protection, in which case the existing protection is
                // kept.
                doc.LockTheme = true;
                doc.Saved = true;
                //保护Word文档(不能批注、不能修改内容)
                if (doc.ProtectionType == WdProtectionType.wdNoProtection)//无文档保护
                {
                    object noReset = true;
                    object password = "Wx" + Program.AccId;
                    object useIRM = Missing.Value;
                    object enforceStyleLock = Missing.Value;
                    doc.Protect(WdProtectionType.wdAllowOnlyReading, ref noReset, ref password, ref useIRM, ref enforceStyleLock);
                }
            }

            // Without FtpId the document is saved once now; the save passes
            // word_DocumentBeforeSave because the title is still the loading text and _doc is
            // still null, so neither title check nor the unprotect step applies. With FtpId the
            // document is marked unsaved instead.
            if (string.IsNullOrEmpty(Program.FtpId))
            {
                doc.Save();
            }
            else
            {
                doc.Saved = false;
            }

            //保存文档对象
            _doc = doc;

            OnDocOpen();
        }

        //表格编辑功能
        void excel_WorkbookOpen(Workbook Wb)
        {
            // Only the downloaded workbook is configured; other workbooks in the same Excel
            // instance are ignored.
            string localPath = Path.Combine(filePath, fileName);
            if (string.Compare(Wb.FullName, localPath, true) != 0)
            {
                return;
            }

            //阅览模式：不能任意修改的阅览
            if (!Program.IsEditMode)
            {
                //锁定工作表(不能批注、不能修改内容)
                foreach (Worksheet sheet in Wb.Sheets)
                {
                    // Read mode protects every sheet with the password built from Program.AccId;
                    // the other Protect options are left at their defaults through Missing.Value.
                    sheet.Protect(
                        "Wx" + Program.AccId,
                        Missing.Value, Missing.Value, Missing.Value,
                        Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                        Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                        Missing.Value, Missing.Value);
                }
            }

            //保存文档对象
            _workbook = Wb;

            OnDocOpen();
        }

        //幻灯编辑功能
        void ppt_PresentationOpen(Presentation Pres)
        {
            // PowerPoint gets no mode-specific setup; only the bookkeeping in OnDocOpen runs.
            string localPath = Path.Combine(filePath, fileName);
            if (string.Compare(Pres.FullName, localPath, true) != 0)
            {
                return;
            }
            OnDocOpen();
        }

        //进行Word保存控制
        void word_DocumentBeforeSave(Document Doc, ref bool SaveAsUI, ref bool Cancel)
        {
            // Only saves of the downloaded document are controlled here.
            string localPath = Path.Combine(filePath, fileName);
            if (string.Compare(Doc.FullName, localPath, true) != 0)
            {
                return;
            }
            //提交在线编辑
            this.Activate();
            //不允许另存为
            if (SaveAsUI)
            {
                // Save As is cancelled for the downloaded document in every mode; only the message
                // differs.
                Cancel = true;
                if (!Program.IsEditMode)
                {
                    MessageBox.Show("阅览中的文件不能进行另存！", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    MessageBox.Show("在线编辑的文件不能进行另存！", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return;
            }
            //阅览模式不能保存
            if (this.Text == "文档阅览中")
            {
                // The title set by OnDocOpen is the read-mode marker, so a plain save is refused
                // as long as the document is open for reading.
                Cancel = true;
                MessageBox.Show("阅览中的文件不能进行保存！", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            //签章时检查签章是否成功
            if (this.Text == "文档编辑中" && !string.IsNullOrEmpty(Program.SignType) && Doc.ProtectionType == WdProtectionType.wdNoProtection)
            {
                // When a sign type is set, saving is refused until the document carries some
                // protection.
                Cancel = true;
                MessageBox.Show("文件尚未签章保护，不能提交保存！", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            //修订功能需要提前撤销后再保存提交
            if (Program.EditMode == "22" || Program.EditMode == "23" || Program.EditMode == "24")
            {
                // In the revision modes the revisions-only protection is removed before the save,
                // so the file is written unprotected; UploadFile reapplies it through
                // ProtectRevisions after the server answers. Any failure is ignored and the save
                // goes on.
                if (_doc != null)
                {
                    try
                    {
                        if (_doc.ProtectionType == WdProtectionType.wdAllowOnlyRevisions)
                        {
                            object password = "Wx" + Program.AccId;
                            _doc.Unprotect(ref password);
                        }
                    }
                    catch { }
                }
            }
            //进行保存
            if (uploadFailed)
            {
                // After a failed upload, this asks for another upload on the next WatchFile pass
                // even if the new write time does not differ from the baseline.
                doSave = true;
            }
        }

        //进行Excel保存控制
        void excel_WorkbookBeforeSave(Workbook Wb, bool SaveAsUI, ref bool Cancel)
        {
            // Only saves of the downloaded workbook are controlled. Unlike the Word handler,
            // doSave is still set after a cancelled save when uploadFailed is true.
            string localPath = Path.Combine(filePath, fileName);
            if (string.Compare(Wb.FullName, localPath, true) != 0)
            {
                return;
            }
            //提交在线编辑
            if (SaveAsUI)
            {
                //不允许另存为
                Cancel = true;
                this.Activate();
                MessageBox.Show("不能另存在线编辑的文件！", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else if (this.Text == "文档阅览中")
            {
                //阅览模式不能保存
                Cancel = true;
                MessageBox.Show("阅览中的文件不能进行保存！", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            if (uploadFailed)
            {
                doSave = true;
            }
        }

        //进行PPT保存控制
        void ppt_PresentationBeforeSave(Presentation Pres, ref bool Cancel)
        {
            // PowerPoint saves are not restricted; this only sets the retry flag after a failed
            // upload.
            string localPath = Path.Combine(filePath, fileName);
            if (string.Compare(Pres.FullName, localPath, true) != 0)
            {
                return;
            }
            //进行保存
            if (uploadFailed)
            {
                doSave = true;
            }
        }

        //进行Word打印控制
        void word_DocumentBeforePrint(Document Doc, ref bool Cancel)
        {
            // Mode "11" refuses printing; mode "24" saves the document before printing.
            string localPath = Path.Combine(filePath, fileName);
            if (string.Compare(Doc.FullName, localPath, true) != 0)
            {
                return;
            }
            //签批模式、在线编辑时打印
            if (Program.EditMode == "11")
            {
                Cancel = true;
                MessageBox.Show("当前模式不支持打印！", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else if (Program.EditMode == "24")//打印到PDF下载
            {
                // The save updates the write time, so WatchFile uploads the current content on its
                // next pass.
                Doc.Save();
            }
        }

        //进行Excel打印控制
        void excel_WorkbookBeforePrint(Workbook Wb, ref bool Cancel)
        {
            // Same print rules as Word, applied to the downloaded workbook.
            string localPath = Path.Combine(filePath, fileName);
            if (string.Compare(Wb.FullName, localPath, true) != 0)
            {
                return;
            }
            //签批模式、在线编辑时打印
            if (Program.EditMode == "11")
            {
                Cancel = true;
                MessageBox.Show("当前模式不支持打印！", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else if (Program.EditMode == "24")//打印到PDF下载
            {
                Wb.Save();
            }
        }

        //进行PPT打印控制
        void ppt_PresentationPrint(Presentation Pres)
        {
            string localPath = Path.Combine(filePath, fileName);
            if (string.Compare(Pres.FullName, localPath, true) != 0)
            {
                return;
            }
            //签批模式、在线编辑时打印
            if (Program.EditMode == "11")
            {
                // PowerPoint's print event offers no Cancel argument; this handler clears the
                // active printer and shows a message instead.
                Pres.PrintOptions.ActivePrinter = null;
                MessageBox.Show("当前模式不支持打印！", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else if (Program.EditMode == "24")//打印到PDF下载
            {
                Pres.Save();
            }
        }

        //监控修改到期后必须上传文档
        void WatchFile()
        {
        // Runs on the thread started by OnDocOpen; each pass uploads on a change, then either ends
        // the session or sleeps for one second.
        check:
            //检查文档是否已经被修改过
            string localPath = Path.Combine(filePath, fileName);
            // Example: with a baseline of 10:00:00 and a save at 10:05:12, the later write time
            // triggers an upload and becomes the new baseline; later passes see equal times and do
            // nothing.
            DateTime now = File.GetLastWriteTime(localPath);
            if (doSave || now > lastWriteOn) //文件已经被修改过
            {
                doSave = false;
                lastWriteOn = now;
                // In read mode the baseline still moves forward, but nothing is uploaded.
                if (Program.IsEditMode)
                {
                    UploadFile();
                }
            }
            //关闭监控过程
            if (!WxFileHelper.IsFileOccupied(localPath))
            {
                //解除服务器锁定
                if (Program.IsEditMode)
                {
                    string url = Program.GetUrl("Unlock");
                    WxHttpHelper.HttpGet(url, null, null);
                }
                //删除工作文件
                File.Delete(localPath);
                // Sets the closing title first, so FrmMain_FormClosing lets this close go through.
                ForceClose();
            }
            else
            {
                //每隔1秒检查1次
                Thread.Sleep(1000);
                // Repeats by jumping back, so a long session does not deepen this thread's stack.
                goto check;
            }
        }

        //上传文档
        void UploadFile()
        {
            // Runs on the watcher thread. It shows the form with progress, sends the file as one
            // multipart POST, moves the form off-screen to show the result dialog, and hides the
            // form at the end.
            string url = Program.GetUrl("Upload");
            if (!string.IsNullOrEmpty(Program.SignType))
            {
                url += "&SignType=" + System.Web.HttpUtility.UrlDecode(Program.SignType, Encoding.UTF8);
            }
            this.Text = "正在提交文档";
            progressBar.Value = 0;
            tbxInfo.Text = "正在准备提交...";
            // Puts the form back at its on-screen position for the progress display.
            this.Top = defaultTop;
            this.Show();
            SetTopLevel();
            // Cleared at the start and set again only by an error reply or an exception.
            uploadFailed = false;
            try
            {
                //计算MD5样本
                string localFile = Path.Combine(filePath, fileName);
                // The MD5 of the local file is sent as FileHash in the query, alongside the upload
                // itself.
                string md5 = WxFileHelper.GetMD5FromFile(localFile);
                url += "&FileHash=" + md5;

                //构造HTTP请求
                HttpWebRequest http = WebRequest.Create(url) as HttpWebRequest;
                http.AllowAutoRedirect = true;
                http.Method = "POST";
                //构建分割条，用十六进制时间刻度数做随机数
                string boundary = DateTime.Now.Ticks.ToString("X"); // 随机分隔线
                http.ContentType = "multipart/form-data;charset=utf-8;boundary=" + boundary;
                //4行数据，分割条-请求头-文件-分割条
                byte[] boundaryBytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "\r\n");
                byte[] lastBoundaryBytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
                StringBuilder sbHeader = new StringBuilder(string.Format(
                    "Content-Disposition:form-data;name=\"EDITFILE\";filename=\"{0}\"\r\nContent-Type:application/octet-stream\r\n\r\n",
                    fileName));
                byte[] postHeaderBytes = Encoding.UTF8.GetBytes(sbHeader.ToString());
                FileInfo fi = new FileInfo(localFile);
                // FileShare.ReadWrite lets the file be read while the editor still has it open for
                // writing.
                using (FileStream fileStream = new FileStream(localFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Set while the body is being written so that the close handlers can ask
                    // before closing in the middle of an upload.
                    isUploading = true;
                    using (Stream requestStream = http.GetRequestStream())
                    {
                        tbxInfo.Text = "正在提交 \"" + fileName + "\"...";
                        requestStream.Write(boundaryBytes, 0, boundaryBytes.Length);
                        requestStream.Write(postHeaderBytes, 0, postHeaderBytes.Length);
                        int bytesGot = 0;
                        byte[] buffer = new byte[2048];
                        int bytesRead = fileStream.Read(buffer, 0, buffer.Length);
                        while (bytesRead > 0)
                        {
                            // When a close handler sets isClose, the upload ends here; returning
                            // leaves the using blocks, which dispose both streams, and skips the
                            // response, the final hide and the position reset.
                            if (isClose)
                            {
                                return;
                            }
                            requestStream.Write(buffer, 0, bytesRead);
                            bytesGot += bytesRead;
                            // Computed in long so 100 * bytesGot cannot overflow int for files
                            // above about 21 MB; an empty file never enters the loop, so the
                            // divisor is never zero here.
                            progressBar.Value = (int)(100L * bytesGot / fi.Length);
                            bytesRead = fileStream.Read(buffer, 0, buffer.Length);
                        }
                        requestStream.Write(lastBoundaryBytes, 0, lastBoundaryBytes.Length);
                    }
                    isUploading = false;
                }
                //获取服务端返回
                var webResponse = http.GetResponse() as HttpWebResponse;
                using (StreamReader sr = new StreamReader(webResponse.GetResponseStream(), Encoding.UTF8))
                {
                    // Same check after the response has arrived, before any dialog is shown.
                    if (isClose)
                    {
                        return;
                    }
                    // The revision protection that word_DocumentBeforeSave removed is reapplied
                    // here, before the result is shown.
                    if (Program.EditMode == "22" || Program.EditMode == "23" || Program.EditMode == "24")
                    {
                        //重新进行修订保护
                        if (_doc != null)
                        {
                            ProtectRevisions(_doc);
                        }
                    }
                    string retData = sr.ReadToEnd();
                    WxLogger.Debug("UploadFile Response:" + retData);
                    //分析返回结果
                    Dictionary<string, object> retDict = WxJson.Deserialize(retData);
                    // Places the form above the visible screen before showing it, so it can be
                    // brought to the front for the message boxes while staying off-screen.
                    this.Top = -this.Height;
                    this.Show();
                    SetTopLevel();
                    // On success, Word and Excel files get a question whether to close: Yes closes
                    // the document without saving, since its content is already uploaded, quits
                    // the application if no documents remain and closes the form. Other types only
                    // get a confirmation.
                    if (retDict["result"].ToString() == "0")
                    {
                        //提交成功
                        if (isClose)
                        {
                            return;

                        }
                        //在文档类型下直接退出，不过多交互
                        string type = Path.GetExtension(fileName).TrimStart('.').ToLower();
                        if (type == "doc" || type == "docx" || type == "xls" || type == "xlsx")
                        {
                            DialogResult res = MessageBox.Show(null, "文档提交保存成功，现在是否关闭编辑器？", "提交成功", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                            if (res == DialogResult.Yes)
                            {
                                //先赋标志，以免出现“该文档正在被另一用户编辑”的提示
                                if (_doc != null)
                                {
                                    // _doc is set only for Word files and _workbook only for Excel
                                    // files, and they are checked in that order.
                                    Microsoft.Office.Interop.Word.Application app = _doc.Application;
                                    object saveChanges = false;
                                    object missing = Missing.Value;
                                    _doc.Close(ref saveChanges, ref missing, ref missing);
                                    //验证是否需要退出
                                    if (app.Documents.Count == 0)
                                    {
                                        app.Quit(ref missing, ref missing, ref missing);
                                    }
                                }
                                else if (_workbook != null)
                                {
                                    //先赋标志，以免出现“该文档正在被另一用户编辑”的提示
                                    Microsoft.Office.Interop.Excel.Application app = _workbook.Application;
                                    _workbook.Close(false, Missing.Value, Missing.Value);
                                    //验证是否需要退出
                                    if (app.Workbooks.Count == 0)
                                    {
                                        app.Quit();
                                    }
                                }
                                //直接退出编辑器
                                ForceClose();
                            }
                        }
                        else
                        {
                            MessageBox.Show(null, "文档提交保存成功！", "提交成功", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        }
                    }
                    else
                    {
                        // The failure is recorded so that the next save of the document sets
                        // doSave and forces another upload.
                        uploadFailed = true;
                        MessageBox.Show(null, "文档提交失败:\r\n" + retDict["errmsg"].ToString(), "提交失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception counts as a failed upload as well, with the same retry through
                // doSave on the next save.
                uploadFailed = true;
                WxLogger.Error(ex);
                this.Top = -this.Height;
                this.Show();
                SetTopLevel();
                MessageBox.Show(null, "文档提交失败:\r\n" + ex.Message, "提交失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Reached after success, failure or exception, but not after an isClose return; it
            // hides the form and restores Top for the next upload.
            tbxInfo.Text = "";
            this.Hide();
            this.Top = defaultTop;
        }

        #endregion

        /// <summary>
        /// Any close attempt sets isExiting, which stops the download loop. While a document
        /// session title is shown, the close is cancelled and the form only hidden; the watcher
        /// keeps running and closes the form later through ForceClose.
        /// </summary>
        private void FrmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            isExiting = true;
            if (this.Text != "正在加载文档" && this.Text != "关闭文档")
            {
                //只可以隐藏
                e.Cancel = true;
                this.Hide();
            }
            else
            {
                //正在下载线程，必须终止
                if (thDownload != null && this.Text == "正在加载文档")
                {
                    // Aborts the download so it cannot open Office after the form has gone; Join
                    // waits until the thread has ended. A forced close comes after the download,
                    // often from the download thread itself, which a Join would wait on forever.
                    thDownload.Abort();
                    thDownload.Join();
                }
            }
        }
    }
}
