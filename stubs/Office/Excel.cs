// Stand-in for Excel's interop types (see StandIn.cs): only the members the program calls.
// A workbook's sheets are the parts of its text between form feeds.
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.StandIn;

namespace Microsoft.Office.Interop.Excel
{
    public delegate void AppEvents_WorkbookOpenEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);
    public delegate void AppEvents_WorkbookBeforeSaveEventHandler(Workbook Wb, bool SaveAsUI, ref bool Cancel);
    public delegate void AppEvents_WorkbookBeforePrintEventHandler(Workbook Wb, ref bool Cancel);

    public class Application
    {
        public Application()
        {
            Workbooks = new Workbooks(this);
        }

        public bool Visible { get; set; }
        public Workbooks Workbooks { get; }
        public event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
        public event AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave;
        public event AppEvents_WorkbookBeforePrintEventHandler WorkbookBeforePrint;

        public void Quit()
        {
            foreach (Workbook wb in Workbooks.ToArray())
            {
                wb.Close(false, null, null);
            }
        }

        internal void RaiseOpen(Workbook wb) => WorkbookOpen?.Invoke(wb);

        internal bool RaiseBeforeSave(Workbook wb, bool saveAsUI)
        {
            bool cancel = false;
            WorkbookBeforeSave?.Invoke(wb, saveAsUI, ref cancel);
            return cancel;
        }

        internal bool RaiseBeforePrint(Workbook wb)
        {
            bool cancel = false;
            WorkbookBeforePrint?.Invoke(wb, ref cancel);
            return cancel;
        }

        internal bool RaiseBeforeClose(Workbook wb)
        {
            bool cancel = false;
            WorkbookBeforeClose?.Invoke(wb, ref cancel);
            return cancel;
        }
    }

    public class Workbooks : List<Workbook>
    {
        readonly Application application;

        internal Workbooks(Application application)
        {
            this.application = application;
        }

        public Workbook Open(string Filename)
        {
            Workbook wb = new Workbook(application, Filename);
            wb.Show(application.Visible);
            application.RaiseOpen(wb);
            return wb;
        }
    }

    public class Workbook : OfficeFile
    {
        internal Workbook(Application application, string fileName) : base(fileName, application.Workbooks)
        {
            Application = application;
            Sheets = Enumerable.Range(0, Text.Split('\f').Length).Select(i => new Worksheet(this)).ToList();
        }

        public Application Application { get; }
        /// <summary>
        /// In this stub this is a zero-based List, unlike Excel's Sheets collection, which is
        /// indexed from 1.
        /// </summary>
        public List<Worksheet> Sheets { get; }

        /// <summary>
        /// Closing here never saves and ignores all three arguments, unlike Excel, which saves
        /// first when SaveChanges is true.
        /// </summary>
        public void Close(object SaveChanges, object Filename, object RouteWorkbook) => Close();

        internal override bool BeforeSave(bool saveAsUI) => Application.RaiseBeforeSave(this, saveAsUI);
        internal override bool BeforePrint() => Application.RaiseBeforePrint(this);
        internal override bool BeforeClose() => Application.RaiseBeforeClose(this);
        internal override bool ReadOnly => Sheets.Any(sheet => sheet.ProtectContents);
        internal override string Status => "受保护的工作表: " + Sheets.Count(sheet => sheet.ProtectContents) + "/" + Sheets.Count;
    }

    public class Worksheet
    {
        readonly Workbook workbook;

        internal Worksheet(Workbook workbook)
        {
            this.workbook = workbook;
        }

        public bool ProtectContents { get; private set; }

        /// <summary>
        /// In this stub the password and options are ignored and only the flag is set, unlike
        /// Excel, which applies them to the sheet.
        /// </summary>
        public void Protect(object Password, params object[] options)
        {
            ProtectContents = true;
            workbook.ShowState();
        }
    }
}
