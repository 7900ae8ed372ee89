/*
 * Extension startup: Initialize calls Log.Reset, then PanelCmds.Pokaz when Reg.ShowStartup is
 * true, then the StraznikKart setup, each guarded so one failure doesn't stop later steps.
 */
using System;
using Gssoft.Gscad.Runtime;

namespace MelmeLin
{
    public class PanelApp : IExtensionApplication
    {
        public void Initialize()
        {
            Log.Reset();
            Log.W("=== MelmeLin zaladowany ===");
            try
            {
                if (Reg.ShowStartup()) PanelCmds.Pokaz();
            }
            catch (System.Exception ex) { Log.W("[BLAD] autoload pokaz: " + ex.Message); }
            // Straznik kart paska: ukryte karty z profilu, sprawdzane w kilku terminach.
            try
            {
                StraznikKart.WczytajProfil();
                // Must run after WczytajProfil, because Zaplanuj does nothing while the hidden set
                // is empty.
                StraznikKart.Zaplanuj("start", 3000, 8000, 15000, 25000);
            }
            catch { }
        }

        public void Terminate() { }
    }
}
