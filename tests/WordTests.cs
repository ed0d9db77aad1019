/*
 * Drives the Word editing window through Run and Site. It checks how edit modes and sign types set
 * protection and revision tracking, which saves and prints are refused, and how an FTP id picks a
 * stored version. It also checks how uploads, retries after failure, large files and closing
 * behave. Tests press buttons with Window.Press, type with Window.Type and answer message boxes
 * with Harness.Answer. They compare the site's Stored text and the local copy before and after.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WxDocEditor.Tests
{
    public class WordTests
    {
        /// <summary>
        /// Shown after a successful upload; answering Yes ends the run, while No keeps the editor
        /// open.
        /// </summary>
        const string Success = "文档提交保存成功，现在是否关闭编辑器？";

        /// <summary>
        /// Each edit mode, with an optional sign type, maps to one exact status line. The body is
        /// read-only exactly when that line contains wdAllowOnlyReading.
        /// </summary>
        [Theory]
        [InlineData("12", "", "保护: wdAllowOnlyReading    修订: 不跟踪, 显示")]
        [InlineData("22", "", "保护: wdAllowOnlyRevisions    修订: 跟踪, 隐藏")]
        [InlineData("23", "", "保护: wdAllowOnlyRevisions    修订: 跟踪, 显示")]
        [InlineData("24", "/SignType:1", "保护: wdNoProtection    修订: 跟踪, 显示")]
        [InlineData("0", "", "保护: wdNoProtection    修订: 不跟踪, 隐藏")]
        [InlineData("1", "", "保护: wdAllowOnlyReading    修订: 不跟踪, 隐藏")]
        public void WordOpeningRules(string editMode, string signType, string status)
        {
            if (Harness.Isolated(new object[] { editMode, signType, status })) return;
            using (Site site = new Site("合同.docx"))
            {
                Run run = new Run(site.Url, editMode, signType);
                Assert.Equal(status, run.Window.Status());
                Assert.Equal(status.Contains("Reading"), run.Window.Body.ReadOnly);
                run.Window.Press("Close");
                Assert.True(run.Ended());
            }
        }

        [Fact]
        public void WithFtpIdTheStoredFileOpensUnsaved()
        {
            if (Harness.Isolated()) return;
            using (Site site = new Site("合同.docx"))
            {
                // The file named 77 in the site's ftp folder holds the version that /FtpId:77
                // should load in place of the attachment.
                File.WriteAllText(Path.Combine(site.Data, "ftp", "77"), "第2版");
                Run run = new Run(site.Url, "0", "/FtpId:77");
                Assert.Equal("第2版", run.Window.Body.Text);
                run.Window.Press("Close");
                // That version opens unsaved, so closing asks before discarding; answering Yes
                // ends the run.
                Assert.StartsWith("文件修改后尚未保存", Harness.Answer(DialogResult.Yes));
                Assert.True(run.Ended());
            }
        }

        /// <summary>
        /// Mode 1 refuses both Save and Save As, and mode 0 refuses Save As. With /SignType:1, mode
        /// 0 refuses Save because the document is not yet signed.
        /// </summary>
        [Theory]
        [InlineData("1", "", "Save", "阅览中的文件不能进行保存！")]
        [InlineData("1", "", "Save As", "阅览中的文件不能进行另存！")]
        [InlineData("0", "", "Save As", "在线编辑的文件不能进行另存！")]
        [InlineData("0", "/SignType:1", "Save", "文件尚未签章保护，不能提交保存！")]
        public void WordSavesThatAreRefused(string editMode, string signType, string button, string refusal)
        {
            if (Harness.Isolated(new object[] { editMode, signType, button, refusal })) return;
            using (Site site = new Site("合同.docx", "原文"))
            {
                Run run = new Run(site.Url, editMode, signType);
                run.Window.Press(button);
                Assert.Equal(refusal, Harness.Answer());
                // A refusal must leave both the local copy and the stored file unchanged.
                Assert.Equal("原文", File.ReadAllText(Harness.LocalCopy("合同.docx")));
                run.Window.Press("Close");
                Assert.True(run.Ended());
                Assert.Equal("原文", site.Stored);
            }
        }

        [Fact]
        public void RevisionProtectionIsLiftedForTheSaveAndRestoredAfterTheUpload()
        {
            if (Harness.Isolated()) return;
            using (Site site = new Site("合同.docx", "原文"))
            {
                // Mode 22 opens with revision protection; the save must still upload the typed
                // text and leave that protection on afterwards.
                Run run = new Run(site.Url, "22");
                run.Window.Type("修订");
                run.Window.Press("Save");
                // Answering No keeps the editor open, so its status can be read after the upload.
                Assert.Equal(Success, Harness.Answer(DialogResult.No));
                Assert.Equal("原文修订", site.Stored);
                Assert.StartsWith("保护: wdAllowOnlyRevisions", run.Window.Status());
                run.Window.Press("Close");
                Assert.True(run.Ended());
            }
        }

        /// <summary>
        /// Mode 11 refuses printing and nothing prints. Mode 24 first uploads with the Success
        /// prompt and then prints. Mode 0 prints without uploading.
        /// </summary>
        [Theory]
        [InlineData("11", "当前模式不支持打印！", false)]
        [InlineData("24", Success, true)]
        [InlineData("0", "", true)]
        public void WordPrintRules(string editMode, string message, bool printed)
        {
            if (Harness.Isolated(new object[] { editMode, message, printed })) return;
            using (Site site = new Site("合同.docx", "原文"))
            {
                Run run = new Run(site.Url, editMode);
                run.Window.Type("改");
                run.Window.Press("Print");
                if (message != "")
                    Assert.Equal(message, Harness.Answer(DialogResult.No));
                // The fixed pause gives printing time to finish before Harness.Printed is
                // inspected.
                Thread.Sleep(2000);
                Assert.Equal(printed, Harness.Printed.ToString().Contains("原文改"));
                Assert.Equal(message == Success ? "原文改" : "原文", site.Stored);
            }
        }

        [Fact]
        public void UploadOnSaveRetriesAfterAFailureAndClosesOnYes()
        {
            if (Harness.Isolated()) return;
            using (Site site = new Site("合同.docx", "原文"))
            {
                Run run = new Run(site.Url, "0");
                var window = run.Window;
                // Locking the site to E002 after the document opens makes the first upload fail;
                // unlocking it lets the second upload succeed.
                site.Lock("E002");
                window.Type("一");
                window.Press("Save");
                Assert.Equal("文档提交失败:\r\n文件已被 李四 锁定", Harness.Answer());
                Assert.Equal("原文", site.Stored);
                site.Unlock();
                window.Press("Save");
                Assert.Equal(Success, Harness.Answer(DialogResult.Yes));
                Assert.True(run.Ended());
                Assert.Equal("原文一", site.Stored);
                // Waits until the local copy has been removed after the editor closed.
                Harness.WaitFor(() => !File.Exists(Harness.LocalCopy("合同.docx")));
            }
        }

        [Fact]
        public void ADocumentOver21MBUploads()
        {
            if (Harness.Isolated()) return;
            using (Site site = new Site("合同.docx", "原文"))
            {
                Run run = new Run(site.Url, "0");
                // Reading Window waits until the document is open before its local copy is
                // rewritten.
                Assert.NotNull(run.Window);
                // Written as Office writes a large save, beside the stand-in's own handle.
                using (FileStream file = new FileStream(Harness.LocalCopy("合同.docx"), FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    file.Write(new byte[22 << 20], 0, 22 << 20);
                // 22 << 20 is 23,068,672 bytes, just over 21 MB; writing it is expected to start
                // an upload and the Success prompt without Save being pressed.
                Assert.Equal(Success, Harness.Answer(DialogResult.Yes));
                Assert.True(run.Ended());
                // The upload is stored as files/1001 and must have the full length.
                Assert.Equal(22 << 20, new FileInfo(Path.Combine(site.Data, "files", "1001")).Length);
            }
        }

        /// <summary>
        /// Mode 0 types a change, so closing asks first: No keeps the run alive and Yes discards,
        /// and the E001 lock is cleared on exit. Mode 1 closes without asking and the lock stays.
        /// </summary>
        [Theory]
        [InlineData("0", "")]
        [InlineData("1", "E001")]
        public void ClosingAsksBeforeDiscardingThenUnlocksInEditModeAndCleansUp(string editMode, string lockAfter)
        {
            if (Harness.Isolated(new object[] { editMode, lockAfter })) return;
            using (Site site = new Site("合同.docx", "原文", "E001"))
            {
                Run run = new Run(site.Url, editMode);
                var window = run.Window;
                if (editMode == "0")
                {
                    window.Type("草稿");
                    window.Press("Close");
                    Assert.StartsWith("文件修改后尚未保存", Harness.Answer(DialogResult.No));
                    Assert.False(run.Ended(1500));
                    window.Press("Close");
                    Assert.StartsWith("文件修改后尚未保存", Harness.Answer(DialogResult.Yes));
                }
                else
                {
                    window.Press("Close");
                }
                Assert.True(run.Ended());
                // A null LockedBy counts as unlocked.
                Assert.Equal(lockAfter, site.LockedBy ?? "");
                Assert.False(File.Exists(Harness.LocalCopy("合同.docx")));
                // Discarded edits must never reach the stored file.
                Assert.Equal("原文", site.Stored);
            }
        }
    }
}
