using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WxDocEditor.Tests
{
    public class ExcelPowerPointTests
    {
        [Theory]
        [InlineData("报表.xlsx", "1", "受保护的工作表: 2/2")]
        [InlineData("演示.pptx", "0", "")]
        public void ReadingProtectsEverySheetAndPresentationsOpen(string fileName, string editMode, string status)
        {
            if (Harness.Isolated(new object[] { fileName, editMode, status })) return;
            using (Site site = new Site(fileName, "一\f二"))
            {
                Run run = new Run(site.Url, editMode);
                Assert.Equal("一\f二", run.Window.Body.Text);
                Assert.Equal(status, run.Window.Status());
                Assert.Equal(status != "", run.Window.Body.ReadOnly);
                run.Window.Press("Close");
                Assert.True(run.Ended());
            }
        }

        [Theory]
        [InlineData("0", "Save As", "不能另存在线编辑的文件！")]
        [InlineData("1", "Save", "阅览中的文件不能进行保存！")]
        public void ExcelSavesThatAreRefused(string editMode, string button, string refusal)
        {
            if (Harness.Isolated(new object[] { editMode, button, refusal })) return;
            using (Site site = new Site("报表.xlsx", "原表"))
            {
                Run run = new Run(site.Url, editMode);
                run.Window.Press(button);
                Assert.Equal(refusal, Harness.Answer());
                // The refused save must leave the program's downloaded local copy unchanged.
                Assert.Equal("原表", File.ReadAllText(Harness.LocalCopy("报表.xlsx")));
                run.Window.Press("Close");
                Assert.True(run.Ended());
            }
        }

        [Theory]
        [InlineData("报表.xlsx", "11", "当前模式不支持打印！", false)]
        [InlineData("演示.pptx", "11", "当前模式不支持打印！", false)]
        [InlineData("报表.xlsx", "24", "文档提交保存成功，现在是否关闭编辑器？", true)]
        public void ExcelAndPowerPointPrintRules(string fileName, string editMode, string message, bool printed)
        {
            if (Harness.Isolated(new object[] { fileName, editMode, message, printed })) return;
            using (Site site = new Site(fileName, "原文"))
            {
                Run run = new Run(site.Url, editMode);
                run.Window.Press("Print");
                Assert.Equal(message, Harness.Answer(DialogResult.No));
                // This gives any printing the press started time to reach Printed, the child's
                // redirected standard output, before the check.
                Thread.Sleep(1000);
                Assert.Equal(printed, Harness.Printed.ToString().Contains("原文"));
            }
        }

        [Theory]
        [InlineData("报表.xlsx", "文档提交保存成功，现在是否关闭编辑器？")]
        [InlineData("演示.pptx", "文档提交保存成功！")]
        public void ExcelAsksToCloseAndPowerPointSaysSaved(string fileName, string message)
        {
            if (Harness.Isolated(new object[] { fileName, message })) return;
            // The attachment starts locked by E001, the employee the program runs as, so the
            // service accepts the upload and its Unlock removes the lock.
            using (Site site = new Site(fileName, "原文", "E001"))
            {
                Run run = new Run(site.Url, "0");
                var window = run.Window;
                window.Type("改");
                window.Press("Save");
                Assert.Equal(message, Harness.Answer(DialogResult.Yes));
                Assert.Equal("原文改", site.Stored);
                if (fileName.EndsWith("pptx"))
                    window.Press("Close");
                Assert.True(run.Ended());
                Harness.WaitFor(() => !File.Exists(Harness.LocalCopy(fileName)));
                Assert.Null(site.LockedBy);
            }
        }

        [Fact]
        public void ExcelAsksBeforeDiscardingUnsavedChanges()
        {
            if (Harness.Isolated()) return;
            using (Site site = new Site("报表.xlsx", "原表", "E001"))
            {
                Run run = new Run(site.Url, "0");
                var window = run.Window;
                window.Type("草稿");
                window.Press("Close");
                Assert.StartsWith("文件修改后尚未保存", Harness.Answer(DialogResult.No));
                // Answering No keeps the editor open, so the run must not end within 1.5 seconds.
                Assert.False(run.Ended(1500));
                window.Press("Close");
                Assert.StartsWith("文件修改后尚未保存", Harness.Answer(DialogResult.Yes));
                Assert.True(run.Ended());
                Assert.Null(site.LockedBy);
                Assert.Equal("原表", site.Stored);
            }
        }
    }
}
