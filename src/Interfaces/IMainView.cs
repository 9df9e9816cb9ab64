using System;

namespace DaltaDor.Bootstrapper.Interfaces
{
    /// <summary>
    /// What the install logic shows to the user: messages, progress, errors.
    /// </summary>
    public interface IMainView
    {
        string UserMessage { get; set; }
        uint StepPercent { get; set; }
        uint TotalPercent { get; set; }
        bool IsUndeterminated { get; set; }

        void DisplayError(Exception exception);

        void ReinitDisplay();

        void ShowNonProductionWarning();
    }
}
