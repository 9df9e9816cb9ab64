/*
 * Headless implementation of IMainView used when running without UI. Progress and message
 * properties are only stored, and the display methods do nothing. An error is logged and ends the
 * process with exit code 1, so the caller never regains control.
 */
using System;
using DaltaDor.Bootstrapper.Interfaces;

namespace DaltaDor.Bootstrapper.Views
{
    class NoView : IMainView
    {
        public string UserMessage { get; set; }
        public uint StepPercent { get; set; }
        public uint TotalPercent { get; set; }
        public bool IsUndeterminated { get; set; }

        public void DisplayError(Exception exception)
        {
            Log.Error(exception, "Bootstrapper failed in no-UI mode");
            Environment.Exit(1);
        }

        public void ReinitDisplay()
        {
        }

        public void ShowNonProductionWarning()
        {
        }
    }
}
