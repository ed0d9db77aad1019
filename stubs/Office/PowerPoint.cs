// Stand-in for PowerPoint's interop types (see StandIn.cs): only the members the program calls.
// PowerPoint's print event cannot cancel: a presentation prints while PrintOptions.ActivePrinter is set.
using System.Collections.Generic;
using Microsoft.Office.StandIn;

namespace Microsoft.Office.Interop.PowerPoint
{
    public delegate void EApplication_PresentationOpenEventHandler(Presentation Pres);
    public delegate void EApplication_PresentationBeforeSaveEventHandler(Presentation Pres, ref bool Cancel);
    public delegate void EApplication_PresentationPrintEventHandler(Presentation Pres);

    public class Application
    {
        public Application()
        {
            Presentations = new Presentations(this);
        }

        public Presentations Presentations { get; }
        public event EApplication_PresentationOpenEventHandler PresentationOpen;
        public event EApplication_PresentationBeforeSaveEventHandler PresentationBeforeSave;
        public event EApplication_PresentationPrintEventHandler PresentationPrint;

        internal void RaiseOpen(Presentation pres) => PresentationOpen?.Invoke(pres);

        internal bool RaiseBeforeSave(Presentation pres)
        {
            bool cancel = false;
            PresentationBeforeSave?.Invoke(pres, ref cancel);
            return cancel;
        }

        internal void RaisePrint(Presentation pres) => PresentationPrint?.Invoke(pres);
    }

    public class Presentations : List<Presentation>
    {
        readonly Application application;

        internal Presentations(Application application)
        {
            this.application = application;
        }

        public Presentation Open(string FileName)
        {
            Presentation pres = new Presentation(application, FileName);
            pres.Show(true);
            application.RaiseOpen(pres);
            return pres;
        }
    }

    public class Presentation : OfficeFile
    {
        readonly Application application;

        internal Presentation(Application application, string fileName) : base(fileName, application.Presentations)
        {
            this.application = application;
        }

        public PrintOptions PrintOptions { get; } = new PrintOptions();

        internal override bool BeforeSave(bool saveAsUI) => application.RaiseBeforeSave(this);

        internal override bool BeforePrint()
        {
            application.RaisePrint(this);
            return false;
        }

        internal override string Printer => PrintOptions.ActivePrinter;
    }

    public class PrintOptions
    {
        /// <summary>
        /// In this stub this starts as the fixed value "stdout", while PowerPoint reports the name
        /// of a real printer here.
        /// </summary>
        public string ActivePrinter { get; set; } = "stdout";
    }
}
