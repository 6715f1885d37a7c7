/*
 * Runs the scheduler as a Windows service. OnStart reads the scheduler parameters, creates a
 * single Harmonogram the first time, and blocks until its Start task completes. OnStop blocks on
 * Stop. OnDebug sets console mode and runs the same start/stop pair inside the process, keeping
 * the scheduler running until a message box is closed.
 */
using System;
using System.ServiceProcess;
using Dravodor.Harmonogram.Wspolne.Interfejsy;
using Dravodor.Harmonogram.Wspolne.Providers;

namespace Dravodor.Harmonogram.Usluga
{
    public class HarmonogramUsluga : ServiceBase
    {
        private bool _czyTrybKonsolowy;
        private Harmonogram _harmonogram;
        private System.ComponentModel.IContainer components;

        public HarmonogramUsluga()
        {
            InitializeComponent();

            // This is set after InitializeComponent so that the configured name replaces the
            // placeholder "Service1".
            ServiceName = Uzytki.ZwrocNazweUslugiZPlikuConfig();
        }

        protected override void OnStart(string[] args)
        {
            IParametryHarmonogramu parametryHarmonogramu = new ParametryHarmonogramuProvider().OdczytajParametryHarmonogramu();

            // Parameters are read on every start but only used when the instance is first created.
            if (_harmonogram == null)
                _harmonogram = new Harmonogram(parametryHarmonogramu, _czyTrybKonsolowy);

            _harmonogram.Start().GetAwaiter().GetResult();
        }

        protected override void OnStop()
        {
            if (_harmonogram != null)
                _harmonogram.Stop().GetAwaiter().GetResult();
        }

        internal void OnDebug()
        {
            // This must be set before OnStart, because the flag only reaches the scheduler through
            // its constructor.
            _czyTrybKonsolowy = true;

            OnStart(null);

            NativeMethods.MessageBox(0, "Click OK to shut down the scheduler.", String.Empty, 0);

            OnStop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "Service1";
        }
    }
}
