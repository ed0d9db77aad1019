/*
 * Runs the editor either as its own process or through the Run helper, and checks what happens
 * from start-up until the document is open. The cases cover a guard against a second instance,
 * downloading a document from a Site, and load errors shown in the window's info text. They also
 * cover edit-mode guards, refusal of an unsupported file type, handing a PDF to a registered
 * signing program, and what closing the progress window does. Most tests first pass their
 * arguments to Harness.Isolated and return when it gives true. Message boxes are read and answered
 * through Harness.Answer, and Harness.WaitFor is handed a lambda whose result is then used or
 * asserted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace WxDocEditor.Tests
{
    public class LoadTests
    {
        /// <summary>
        /// Runs the xdotool command-line program with the given arguments and returns its trimmed
        /// standard output. The output is read to the end before WaitForExit, so a full pipe cannot
        /// stall the child process.
        /// </summary>
        static string XdoTool(string args)
        {
            Process xdotool = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true });
            string output = xdotool.StandardOutput.ReadToEnd().Trim();
            xdotool.WaitForExit();
            return output;
        }

        /// <summary>
        /// Starts the editor twice with the same arguments, three seconds apart. The second
        /// instance must show a box titled 消息, stay alive until Return is sent to that box, and
        /// then exit, while the first keeps running.
        /// </summary>
        [Fact]
        public void SecondStartWarnsAndExits()
        {
            // Under Mono another process is known by its executable's name, so both start through a
            // copy of mono named WxDocEditor, as the README's start command does.
            string mono = Path.Combine(Harness.TempFolder(), "WxDocEditor");
            // File.Copy without overwrite throws if the target name already exists, so this relies
            // on the folder from Harness.TempFolder not already holding a WxDocEditor file.
            File.Copy(Process.GetCurrentProcess().MainModule.FileName, mono);
            string args = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WxDocEditor.exe") + "\" /EAP:http%3A%2F%2F127.0.0.1%3A" + Harness.FreePort() + " /AccId:1 /EditMode:0";
            using (Process first = Process.Start(new ProcessStartInfo(mono, args) { UseShellExecute = false }))
            {
                // The pause gives the first process time to start before the second looks for it.
                Thread.Sleep(3000);
                using (Process second = Process.Start(new ProcessStartInfo(mono, args) { UseShellExecute = false }))
                {
                    try
                    {
                        // Lists the visible windows and picks the first whose title is exactly 消息;
                        // FirstOrDefault gives null while no window matches.
                        string box = Harness.WaitFor(() => XdoTool("search --onlyvisible --name .").Split('\n')
                            .FirstOrDefault(window => XdoTool("getwindowname " + window) == "消息"));
                        // The second instance must still be running while its box is shown, so the
                        // warning comes before the exit.
                        Assert.False(second.HasExited);
                        // xdotool key prints nothing on success; the second instance is then given
                        // up to one second to exit, and the whole condition goes through WaitFor.
                        Assert.True(Harness.WaitFor(() => XdoTool("key --window " + box + " Return") == "" && second.WaitForExit(1000)));
                        Assert.False(first.HasExited);
                    }
                    finally
                    {
                        // Both processes are killed if still running, so a failed assertion leaves
                        // no editor process behind.
                        if (!second.HasExited) second.Kill();
                        if (!first.HasExited) first.Kill();
                    }
                }
            }
        }

        [Fact]
        public void DownloadsAndOpensTheDocumentInWord()
        {
            if (Harness.Isolated()) return;
            using (Site site = new Site("合同.docx", "采购合同"))
            {
                Run run = new Run(site.Url, "0");
                Assert.Equal("采购合同", run.Window.Body.Text);
                // A finished download leaves the form's first ProgressBar at 100.
                Assert.Equal(100, run.Form.Controls.OfType<ProgressBar>().First().Value);
                Assert.Equal("文档编辑中", run.Form.Text);
                run.Window.Press("Close");
                Assert.True(run.Ended());
            }
        }

        /// <summary>
        /// Each case picks how the server misbehaves. "unreachable" uses a free port with no
        /// listener, and "empty" answers one request by closing the response with no body. The
        /// other values are written into the site's attachments.txt as its mapping.
        /// </summary>
        [Theory]
        [InlineData("unreachable", "请求文件失败：")]
        [InlineData("empty", "请求文件失败：服务器没有响应！")]
        [InlineData("1001=合同.docx", "请求文件失败：员工不存在：E009")]
        [InlineData("1002=合同.docx", "请求文件失败：附件不存在：1001")]
        [InlineData("1001=../合同.docx", "请求文件失败：文件名无效！")]
        public void LoadErrorsAreShownInTheWindow(string site, string error)
        {
            if (Harness.Isolated(new object[] { site, error })) return;
            string url = "http://127.0.0.1:" + Harness.FreePort(), empHash = "E001";
            HttpListener empty = new HttpListener();
            if (site == "empty")
            {
                empty.Prefixes.Add(url + "/");
                empty.Start();
                // Only one GetContext is queued, so only the first request receives the empty
                // response.
                ThreadPool.QueueUserWorkItem(_ => empty.GetContext().Response.Close());
            }
            else if (site != "unreachable")
            {
                Site service = new Site("合同.docx");
                File.WriteAllText(Path.Combine(service.Data, "attachments.txt"), site);
                url = service.Url;
                // Mappings beginning with 1001=合 get employee hash E009, which the expected error
                // reports as not found. The 1002 case and the ../ case both keep E001.
                empHash = site.StartsWith("1001=合") ? "E009" : "E001";
            }
            Run run = new Run(url, "0", "/EmpHash:" + empHash);
            // The lambda yields null until the info text starts with 请求文件失败, and then yields the
            // whole text.
            string info = Harness.WaitFor(() => run.Info.StartsWith("请求文件失败") ? run.Info : null);
            Assert.StartsWith(error, info);
            // The unreachable case lists only the prefix as its expected error, so this check
            // demands that some reason follows it.
            Assert.NotEqual("请求文件失败：", info);
            // Close is run on the form's own thread through Invoke.
            run.Form.Invoke(new Action(run.Form.Close));
            Assert.True(run.Ended());
        }

        /// <summary>
        /// In the "open" case the local copy is held open before start. E002 creates the Site
        /// locked by that id. With E001 no warning is expected, and the Word window is closed
        /// normally.
        /// </summary>
        [Theory]
        [InlineData("open", "文件\"合同.docx\"已在编辑中，不能同时多次编辑！")]
        [InlineData("E002", "文件已被 李四 锁定，不能多人同时进行编辑！")]
        [InlineData("E001", "")]
        public void EditModeGuards(string holder, string warning)
        {
            if (Harness.Isolated(new object[] { holder, warning })) return;
            using (Site site = new Site("合同.docx", "原文", holder == "open" ? null : holder))
            {
                string localCopy = Harness.LocalCopy("合同.docx");
                // FileMode.Create with FileShare.ReadWrite creates or truncates the local copy and
                // keeps a handle on it until it is disposed after the run ends.
                FileStream open = holder == "open" ? new FileStream(localCopy, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite) : null;
                Run run = new Run(site.Url, "0");
                if (warning != "")
                    Assert.Equal(warning, Harness.Answer());
                else
                    run.Window.Press("Close");
                Assert.True(run.Ended());
                open?.Dispose();
            }
        }

        [Fact]
        public void UnsupportedTypeIsRefused()
        {
            if (Harness.Isolated()) return;
            using (Site site = new Site("说明.txt"))
            {
                Run run = new Run(site.Url, "0");
                // The refusal names the extension without its dot.
                Assert.Equal("不支持编辑txt类型的文件！", Harness.Answer());
                Assert.True(run.Ended());
            }
        }

        /// <summary>
        /// "none" leaves the registry untouched, and the missing path registers a program that does
        /// not exist. The third case registers the script under stubs/pdfsigner, and only that case
        /// is expected to open the PDF without a warning.
        /// </summary>
        [Theory]
        [InlineData("none", "尚未安装PDF签章软件，不能打开PDF进行编辑！")]
        [InlineData("/missing/iStylePDF", "尚未安装PDF签章软件，不能打开PDF进行编辑！")]
        [InlineData("stand-in", "")]
        public void PdfOpensInTheSigningProgram(string registered, string warning)
        {
            if (Harness.Isolated(new object[] { registered, warning })) return;
            string signer = registered != "stand-in" ? registered
                : Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/pdfsigner/iStylePDF"));
            if (registered != "none")
                Registry.ClassesRoot.CreateSubKey(@"Applications\iStylePDF.exe\shell\open\command").SetValue("", "\"" + signer + "\" \"%1\"");
            using (Site site = new Site("扫描件.pdf"))
            {
                Run run = new Run(site.Url, "0");
                if (warning != "")
                    Assert.Equal(warning, Harness.Answer());
                Assert.True(run.Ended());
                string record = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "iStylePDF.txt");
                // iStylePDF.txt under HOME is expected to exist exactly when no warning was shown.
                Assert.Equal(warning == "", File.Exists(record));
                if (warning == "")
                    Assert.Equal(Harness.LocalCopy("扫描件.pdf"), Harness.WaitFor(() => File.ReadAllText(record).Trim()));
            }
        }

        /// <summary>
        /// In "open", closing the form while Word is showing leaves it undisposed and the run
        /// continues until Word closes. In "loading", closing the form during a request that gets
        /// no reply ends the run.
        /// </summary>
        [Theory]
        [InlineData("open")]
        [InlineData("loading")]
        public void ProgressWindowOnlyHidesWhileOpenAndStopsLoadingWhenClosed(string state)
        {
            if (Harness.Isolated(new object[] { state })) return;
            if (state == "open")
            {
                using (Site site = new Site("合同.docx"))
                {
                    Run run = new Run(site.Url, "0");
                    var window = run.Window;
                    run.Form.Invoke(new Action(run.Form.Close));
                    Assert.False(run.Form.IsDisposed);
                    // Ended is given a one-second limit here and must return false, because the
                    // run is still going.
                    Assert.False(run.Ended(1000));
                    window.Press("Close");
                    Assert.True(run.Ended());
                }
                return;
            }
            // Port 0 lets the OS choose a free port; the test never accepts or answers on it, so
            // the editor's request gets no reply.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            Run loading = new Run("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port, "0");
            // Waits until the form is visible and still shows 正在请求文件..., which is the moment to
            // close it.
            Harness.WaitFor(() => loading.Info == "正在请求文件..." && loading.Form.Visible);
            loading.Form.Invoke(new Action(loading.Form.Close));
            Assert.True(loading.Ended());
        }
    }
}
