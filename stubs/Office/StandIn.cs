// Stand-in for Office (Word, Excel, PowerPoint) where Office is not installed: not Office itself.
// Each open file is held with FileShare.ReadWrite, as Office holds it, and its text is shown in a
// plain window on a UI thread of the stand-in's own, where the user's Save, Save As, Print and
// Close raise the application's events. The printer is standard output.
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Microsoft.Office.StandIn
{
    /// <summary>A file open in one of the stand-in applications.</summary>
    public abstract class OfficeFile
    {
        readonly FileStream stream;
        readonly IList files;
        internal StandInWindow Window;
        internal bool Closed;
        internal readonly string Text;

        public string FullName { get; }
        public bool Saved { get; set; } = true;

        protected OfficeFile(string fileName, IList files)
        {
            FullName = Path.GetFullPath(fileName);
            stream = new FileStream(FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            Text = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            this.files = files;
        }

        /// <summary>Shows the opened file in its window once the application knows it.</summary>
        internal void Show(bool visible)
        {
            lock (files) files.Add(this);
            StandInWindow.OnUiThread(() => Window = new StandInWindow(this, visible));
        }

        /// <summary>Raises the application's save, print or close event; true when a handler cancels.</summary>
        internal abstract bool BeforeSave(bool saveAsUI);
        internal abstract bool BeforePrint();
        internal virtual bool BeforeClose() => false;
        internal virtual bool ReadOnly => false;
        internal virtual string Status => "";
        internal virtual string Printer => "stdout";

        public void Save()
        {
            string text = null;
            StandInWindow.OnUiThread(() => text = Window.Body.Text);
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.SetLength(0);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
            Saved = true;
        }

        /// <summary>Closes without asking and releases the file.</summary>
        internal void Close()
        {
            if (Closed) return;
            Closed = true;
            stream.Dispose();
            lock (files) files.Remove(this);
            StandInWindow.OnUiThread(() => Window.CloseQuietly());
        }

        internal void UserSave(bool saveAsUI)
        {
            if (BeforeSave(saveAsUI)) return;
            if (!saveAsUI)
            {
                Save();
                return;
            }
            using (SaveFileDialog dialog = new SaveFileDialog { FileName = Path.GetFileName(FullName) })
            {
                if (dialog.ShowDialog(Window) == DialogResult.OK)
                    File.WriteAllText(dialog.FileName, Window.Body.Text, Encoding.UTF8);
            }
        }

        internal void UserPrint()
        {
            if (!BeforePrint() && Printer != null)
                Console.WriteLine("[" + Printer + "] " + FullName + Environment.NewLine + Window.Body.Text);
        }

        internal bool UserClose()
        {
            bool cancel = BeforeClose();
            if (!cancel) Close();
            return cancel;
        }

        internal void ShowState() => StandInWindow.OnUiThread(() => Window?.ShowState());
    }

    /// <summary>The stand-in applications' document window.</summary>
    public class StandInWindow : Form
    {
        static Control ui;
        public readonly TextBox Body = new TextBox { Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both };
        readonly Label status = new Label { Dock = DockStyle.Bottom };
        readonly OfficeFile file;
        bool userClosing;

        internal StandInWindow(OfficeFile file, bool visible)
        {
            this.file = file;
            Text = Path.GetFileName(file.FullName);
            ClientSize = new Size(640, 400);
            Body.Text = file.Text;
            Body.TextChanged += (s, e) => file.Saved = false;
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            AddButton(bar, "Save", () => file.UserSave(false));
            AddButton(bar, "Save As", () => file.UserSave(true));
            AddButton(bar, "Print", file.UserPrint);
            AddButton(bar, "Close", Close);
            Controls.Add(Body);
            Controls.Add(bar);
            Controls.Add(status);
            ShowState();
            if (visible) Show();
        }

        static void AddButton(FlowLayoutPanel bar, string text, Action click)
        {
            Button button = new Button { Text = text, AutoSize = true };
            button.Click += (s, e) => click();
            bar.Controls.Add(button);
        }

        internal void ShowState()
        {
            Body.ReadOnly = file.ReadOnly;
            status.Text = file.Status;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!file.Closed)
            {
                userClosing = true;
                e.Cancel = file.UserClose();
                userClosing = false;
            }
            base.OnFormClosing(e);
        }

        internal void CloseQuietly()
        {
            if (!userClosing && !IsDisposed) Close();
        }

        /// <summary>Runs the action on the stand-in's UI thread, started on first use.</summary>
        internal static void OnUiThread(Action action)
        {
            lock (typeof(StandInWindow))
            {
                if (ui == null)
                {
                    ManualResetEvent ready = new ManualResetEvent(false);
                    Thread thread = new Thread(() =>
                    {
                        ui = new Control();
                        IntPtr handle = ui.Handle;
                        // Mono's UI threads share one wake-up signal, and another thread may take this
                        // one's: the timer bounds how long an Invoke here can go unnoticed.
                        new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
                        ready.Set();
                        System.Windows.Forms.Application.Run();
                    }) { IsBackground = true };
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                    ready.WaitOne();
                }
            }
            if (ui.InvokeRequired) ui.Invoke(action);
            else action();
        }
    }
}
