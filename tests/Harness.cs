using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using Microsoft.Office.StandIn;
using WxDocEditor;
using WxFileService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WxDocEditor.Tests
{
    /// <summary>The site's file service stand-in with one attachment, 1001, on a free loopback port.</summary>
    sealed class Site : IDisposable
    {
        /// <summary>
        /// A new GUID-named folder for each Site keeps one test's attachments and locks apart from
        /// another's.
        /// </summary>
        public readonly string Data = Harness.TempFolder();
        readonly FileService service;
        public readonly string Url;

        public Site(string fileName, string content = "原文", string lockedBy = null)
        {
            Directory.CreateDirectory(Path.Combine(Data, "files"));
            Directory.CreateDirectory(Path.Combine(Data, "locks"));
            Directory.CreateDirectory(Path.Combine(Data, "ftp"));
            // E001 and E002 are the only employees the service knows, so any other empHash gets
            // its not-found reply.
            File.WriteAllText(Path.Combine(Data, "employees.txt"), "E001=张三\nE002=李四\n");
            File.WriteAllText(Path.Combine(Data, "attachments.txt"), "1001=" + fileName + "\n");
            File.WriteAllText(Path.Combine(Data, "files", "1001"), content);
            if (lockedBy != null) Lock(lockedBy);
            int port = Harness.FreePort();
            Url = "http://127.0.0.1:" + port;
            service = new FileService(port, Data);
            service.Start();
        }

        public string Stored => File.ReadAllText(Path.Combine(Data, "files", "1001"));
        public string LockedBy => File.Exists(Path.Combine(Data, "locks", "1001")) ? File.ReadAllText(Path.Combine(Data, "locks", "1001")) : null;
        public void Lock(string empHash) => File.WriteAllText(Path.Combine(Data, "locks", "1001"), empHash);
        public void Unlock() => File.Delete(Path.Combine(Data, "locks", "1001"));
        public void Dispose() => service.Stop();
    }

    /// <summary>The program started once in this process as the web site starts it, as 张三 (E001) on attachment 1001.</summary>
    sealed class Run
    {
        readonly Thread thread;

        public Run(string url, string editMode, params string[] more)
        {
            Type program = typeof(FrmMain).Assembly.GetType("WxDocEditor.Program");
            string[] args = new[] { "/EAP:" + HttpUtility.UrlEncode(url), "/dbno:1", "/EmpHash:E001",
                "/EmpName:" + HttpUtility.UrlEncode("张三"), "/AccId:1001", "/EditMode:" + editMode }.Concat(more).ToArray();
            MethodInfo main = program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            thread = new Thread(() => main.Invoke(null, new object[] { args }));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Returns true when the program's Main has returned within the time; tests use a false
        /// result to show that the editor is still open.
        /// </summary>
        public bool Ended(int milliseconds = 15000) => thread.Join(milliseconds);
        public FrmMain Form => Harness.WaitFor(() => Harness.Forms.OfType<FrmMain>().FirstOrDefault());
        /// <summary>The stand-in's window, once the program has opened the document and hidden its own.</summary>
        public StandInWindow Window
        {
            get
            {
                StandInWindow window = Harness.Window;
                Harness.WaitFor(() => !Form.Visible);
                return window;
            }
        }

        public string Info => Form.Controls.OfType<TextBox>().First().Text;
    }

    static class Harness
    {
        static bool inChild;

        /// <summary>
        /// Runs the calling test again in a process of its own and checks that it passed there; false
        /// inside that process. Mono's WinForms doesn't stand many program runs in one process.
        /// </summary>
        public static bool Isolated(object[] args = null, [CallerMemberName] string test = null)
        {
            if (inChild) return false;
            // StackFrame(1) is the calling test; its declaring type, together with the name
            // supplied by CallerMemberName, tells the child process which test to run.
            Type type = new StackFrame(1).GetMethod().DeclaringType;
            // For example, ExcelSavesThatAreRefused("0", "Save", ...) gives "<test assembly>"
            // WxDocEditor.Tests.ExcelPowerPointTests ExcelSavesThatAreRefused "0" "Save" "...",
            // with any quote in an argument escaped by a backslash.
            string command = "\"" + type.Assembly.Location + "\" " + type.FullName + " " + test + " " +
                string.Join(" ", (args ?? new object[0]).Select(arg => "\"" + arg.ToString().Replace("\"", "\\\"") + "\""));
            string errors = "";
            // Up to three tries: the program activates its window from worker threads, which Mono's
            // WinForms now and then does not survive.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                using (Process child = Process.Start(new ProcessStartInfo("mono", command) { UseShellExecute = false, RedirectStandardError = true }))
                {
                    // Standard error is read asynchronously, so a child that writes a lot cannot
                    // block on a full pipe while the parent waits for it to exit.
                    var error = child.StandardError.ReadToEndAsync();
                    bool exited = child.WaitForExit(90000);
                    if (!exited) child.Kill();
                    if (exited && child.ExitCode == 0) return true;
                    errors += error.Result;
                }
            }
            // Assert.Fail throws with the standard error collected from every try, so the return
            // below is not reached.
            Assert.Fail(errors);
            return true;
        }

        /// <summary>What the stand-in printed: its printer is standard output.</summary>
        public static readonly StringWriter Printed = new StringWriter();

        /// <summary>
        /// This is the child process's entry point; args holds the test type's full name, then the
        /// method name, then that method's arguments as strings.
        /// </summary>
        static int Main(string[] args)
        {
            inChild = true;
            Type type = typeof(Harness).Assembly.GetType(args[0]);
            Console.SetOut(Printed);
            try
            {
                MethodInfo test = type.GetMethod(args[1]);
                // A fresh instance of the test class is created, and each string is converted to
                // its parameter's type; for example, "False" becomes the bool printed.
                test.Invoke(Activator.CreateInstance(type), test.GetParameters().Select((parameter, i) => Convert.ChangeType(args[i + 2], parameter.ParameterType)).ToArray());
            }
            catch (TargetInvocationException ex)
            {
                Console.Error.WriteLine(ex.InnerException);
                // Isolated reads the exit code: 1 with the inner exception on standard error when
                // the test threw, otherwise 0. Environment.Exit ends the process even while the
                // program's foreground thread still runs.
                Environment.Exit(1);
            }
            Environment.Exit(0);
            return 0;
        }

        static Harness()
        {
            // Points HOME and MONO_REGISTRY_PATH at fresh folders, so the per-user folders,
            // LocalCopy's folder among them, and Mono's registry start empty in each process.
            Environment.SetEnvironmentVariable("HOME", TempFolder());
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", TempFolder());
        }

        /// <summary>The program's copy of a downloaded file in its work folder.</summary>
        public static string LocalCopy(string fileName) => Path.Combine(Application.UserAppDataPath, fileName);

        public static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "wxdoc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static Form[] Forms
        {
            get
            {
                // OpenForms can change while another thread opens or closes a form, which makes
                // the enumeration throw; the empty array then just makes WaitFor try again.
                try { return Application.OpenForms.Cast<Form>().ToArray(); }
                catch (InvalidOperationException) { return new Form[0]; }
            }
        }

        public static T WaitFor<T>(Func<T> value, int milliseconds = 15000)
        {
            for (DateTime end = DateTime.Now.AddMilliseconds(milliseconds); DateTime.Now < end; Thread.Sleep(100))
            {
                T result = value();
                // Polls every 100 ms until the value differs from default(T), that is null or
                // false, and throws TimeoutException after the limit; so WaitFor(() => !x) waits
                // for x to become false.
                if (!Equals(result, default(T))) return result;
            }
            throw new TimeoutException();
        }

        /// <summary>Waits for a message box, answers it and returns its text.</summary>
        public static string Answer(DialogResult result = DialogResult.OK)
        {
            // The box is found by its type name, and its text is read from the private field
            // msgbox_text through reflection.
            Form box = WaitFor(() => Forms.FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible));
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            // Setting DialogResult on the box's own thread closes the modal box with that answer,
            // as a click would.
            box.Invoke(new Action(() => box.DialogResult = result));
            WaitFor(() => !Forms.Contains(box));
            return text;
        }

        public static StandInWindow Window => WaitFor(() => Forms.OfType<StandInWindow>().FirstOrDefault());
        public static string Status(this StandInWindow window) => window.Controls.OfType<Label>().First().Text;

        /// <summary>Clicks one of the stand-in window's buttons as the user does, without waiting for what it starts.</summary>
        public static void Press(this StandInWindow window, string button)
        {
            Button target = window.Controls.OfType<FlowLayoutPanel>().First().Controls.OfType<Button>().First(b => b.Text == button);
            // BeginInvoke returns at once, so a click that opens a modal message box does not
            // block the test, which then answers the box with Answer.
            window.BeginInvoke(new Action(target.PerformClick));
        }

        public static void Type(this StandInWindow window, string text) =>
            window.Invoke(new Action(() => window.Body.AppendText(text)));
    }
}
