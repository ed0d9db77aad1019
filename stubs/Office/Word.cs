// Stand-in for Word's interop types (see StandIn.cs): only the members the program calls.
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Office.StandIn;

namespace Microsoft.Office.Interop.Word
{
    public enum WdProtectionType
    {
        wdNoProtection = -1,
        wdAllowOnlyRevisions = 0,
        wdAllowOnlyComments = 1,
        wdAllowOnlyFormFields = 2,
        wdAllowOnlyReading = 3
    }

    public delegate void ApplicationEvents4_DocumentOpenEventHandler(Document Doc);
    public delegate void ApplicationEvents4_DocumentBeforeCloseEventHandler(Document Doc, ref bool Cancel);
    public delegate void ApplicationEvents4_DocumentBeforeSaveEventHandler(Document Doc, ref bool SaveAsUI, ref bool Cancel);
    public delegate void ApplicationEvents4_DocumentBeforePrintEventHandler(Document Doc, ref bool Cancel);

    public class Application
    {
        public Application()
        {
            Documents = new Documents(this);
        }

        public bool Visible { get; set; }
        public Documents Documents { get; }
        public event ApplicationEvents4_DocumentOpenEventHandler DocumentOpen;
        public event ApplicationEvents4_DocumentBeforeCloseEventHandler DocumentBeforeClose;
        public event ApplicationEvents4_DocumentBeforeSaveEventHandler DocumentBeforeSave;
        public event ApplicationEvents4_DocumentBeforePrintEventHandler DocumentBeforePrint;

        public void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
            foreach (Document doc in Documents.ToArray())
            {
                doc.Close(ref SaveChanges, ref OriginalFormat, ref RouteDocument);
            }
        }

        internal void RaiseOpen(Document doc) => DocumentOpen?.Invoke(doc);

        internal bool RaiseBeforeSave(Document doc, bool saveAsUI)
        {
            bool cancel = false;
            // A handler's change to saveAsUI is dropped in this stub, unlike Word, where setting
            // SaveAsUI to true makes Word show the Save As dialog.
            DocumentBeforeSave?.Invoke(doc, ref saveAsUI, ref cancel);
            return cancel;
        }

        internal bool RaiseBeforePrint(Document doc)
        {
            bool cancel = false;
            DocumentBeforePrint?.Invoke(doc, ref cancel);
            return cancel;
        }

        internal bool RaiseBeforeClose(Document doc)
        {
            bool cancel = false;
            DocumentBeforeClose?.Invoke(doc, ref cancel);
            return cancel;
        }
    }

    public class Documents : List<Document>
    {
        readonly Application application;

        internal Documents(Application application)
        {
            this.application = application;
        }

        public Document Open(object FileName)
        {
            Document doc = new Document(application, (string)FileName);
            doc.Show(application.Visible);
            application.RaiseOpen(doc);
            return doc;
        }
    }

    public class Document : OfficeFile
    {
        string password;
        bool trackRevisions, showRevisions;

        internal Document(Application application, string fileName) : base(fileName, application.Documents)
        {
            Application = application;
        }

        public Application Application { get; }
        public WdProtectionType ProtectionType { get; private set; } = WdProtectionType.wdNoProtection;
        public bool LockTheme { get; set; }
        /// <summary>
        /// Turning this on only refreshes the status line in this stub; in Word it records later
        /// edits as revisions.
        /// </summary>
        public bool TrackRevisions { get => trackRevisions; set { trackRevisions = value; ShowState(); } }
        public bool ShowRevisions { get => showRevisions; set { showRevisions = value; ShowState(); } }

        /// <summary>
        /// NoReset, UseIRM and EnforceStyleLock are ignored in this stub, unlike Word, which
        /// applies them.
        /// </summary>
        public void Protect(WdProtectionType Type, ref object NoReset, ref object Password, ref object UseIRM, ref object EnforceStyleLock)
        {
            if (ProtectionType != WdProtectionType.wdNoProtection)
            {
                throw new COMException("文档已受保护。");
            }
            ProtectionType = Type;
            password = Password as string ?? "";
            ShowState();
        }

        public void Unprotect(ref object Password)
        {
            if ((Password as string ?? "") != password)
            {
                throw new COMException("密码不正确。");
            }
            ProtectionType = WdProtectionType.wdNoProtection;
            ShowState();
        }

        /// <summary>
        /// Closing here never saves and ignores all three arguments, unlike Word, which saves first
        /// when SaveChanges asks for it; Quit passes its arguments here, so it never saves either.
        /// </summary>
        public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument) => Close();

        internal override bool BeforeSave(bool saveAsUI) => Application.RaiseBeforeSave(this, saveAsUI);
        internal override bool BeforePrint() => Application.RaiseBeforePrint(this);
        internal override bool BeforeClose() => Application.RaiseBeforeClose(this);
        internal override bool ReadOnly => ProtectionType == WdProtectionType.wdAllowOnlyReading;
        internal override string Status =>
            "保护: " + ProtectionType + "    修订: " + (TrackRevisions ? "跟踪" : "不跟踪") + ", " + (ShowRevisions ? "显示" : "隐藏");
    }
}
