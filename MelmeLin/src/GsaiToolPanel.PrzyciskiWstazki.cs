/*
 * Builds ribbon buttons for tool commands and adds them to a ribbon container, and offers name
 * lookup and case-insensitive substring helpers. Each button setting is wrapped separately, so one
 * failing setter is skipped without losing the button.
 */
using System;
using System.Windows.Forms;

namespace MelmeLin {
    public partial class GsaiToolPanel : UserControl {
        private void DodajPrzyciskWstazki(dynamic si, string cmd,
                                          string nazwa, string macro = null)
        {
            try
            {
                var btn = new Gssoft.Windows.RibbonButton();
                btn.Id = "RB_" + cmd;
                btn.Text = string.IsNullOrEmpty(nazwa) ? cmd : nazwa;
                btn.ShowText = true;
                btn.ShowImage = true;
                try {
                    var src = IkonaWpf(cmd);
                    if (src != null) btn.LargeImage = src;
                } catch { }
                try {
                    // Size is set by reflection and enum name parsing, so this step is skipped if
                    // the property or its "Large" value is absent.
                    var sp = btn.GetType().GetProperty("Size");
                    if (sp != null) sp.SetValue(btn, Enum.Parse(sp.PropertyType, "Large"));
                } catch { }
                try {
                    // Without a macro, the parameter is the command plus a trailing space, e.g.
                    // "LINE" becomes "LINE ".
                    btn.CommandParameter = macro ?? (cmd + " ");
                    btn.CommandHandler = new GsaiRibbonRunner();
                } catch { }
                si.Add(btn);
            }
            catch { }
        }

        private static bool Zawiera(string s, string frag)
        {
            return !string.IsNullOrEmpty(s) && s.IndexOf(frag, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        private string NazwaNarz(string cmd, string dflt)
        {
            // The first tool with a matching command wins, and an empty name falls back to dflt.
            try { foreach (var t in _tools)
                if (t.Command == cmd) return string.IsNullOrEmpty(t.Nazwa) ? dflt : t.Nazwa; }
            catch { }
            return dflt;
        }
    }
}
