/*
 * Routes a ribbon click to CAD: Execute takes the command text from the parameter itself or,
 * failing that, from a RibbonButton's CommandParameter, then queues it in the active document with
 * SendStringToExecute. CanExecute always returns true, and CanExecuteChanged is passed through to
 * CommandManager.RequerySuggested.
 */
using System;
using Gssoft.Windows;
using Gssoft.Gscad.ApplicationServices;

namespace MelmeLin
{
    // Most Ribbon → CAD: wykonuje komendę narzędzia GSAI przez SendStringToExecute
    // w aktywnym dokumencie.
    internal sealed class GsaiRibbonRunner : System.Windows.Input.ICommand
    {
        public event EventHandler CanExecuteChanged
        {
            add { System.Windows.Input.CommandManager.RequerySuggested += value; }
            remove { System.Windows.Input.CommandManager.RequerySuggested -= value; }
        }
        public bool CanExecute(object p) { return true; }
        public void Execute(object p)
        {
            string cmd = p as string;
            // If the parameter is not a non-empty string, fall back to the button's
            // CommandParameter; a failed cast or access leaves cmd null.
            if (string.IsNullOrEmpty(cmd))
            {
                try
                {
                    var b = p as RibbonButton;
                    if (b != null) cmd = b.CommandParameter as string;
                }
                catch { }
            }
            try
            {
                // MdiActiveDocument bez otwartego dokumentu = null → pomijamy; wyjątki cicho.
                var d = Application.DocumentManager.MdiActiveDocument;
                // Nothing is sent when there is no active document or when no command text was
                // found; any exception from the send is swallowed.
                if (d != null && !string.IsNullOrEmpty(cmd))
                    d.SendStringToExecute(cmd, true, false, false);
            }
            catch { }
        }
    }
}
