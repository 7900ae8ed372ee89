/*
 * Builds a colour palette from a theme name: exactly "dark" gets the dark greys, and any other
 * string, including null or an unknown value, gets the light palette. Callers get an instance from
 * Dla and read its public colour fields; nothing is cached, so each call returns a new object.
 */
using System.Drawing;

namespace MelmeLin
{
    // Paleta motywu: ciemne szarosci dla "dark", jasne tlo z granatem dla "light".
    internal class Motyw
    {
        public Color Page, Card, Ink, Muted, Bd, Sec, Title, Blue, Navy, Amber, AmberTxt;

        public static Motyw Dla(string theme)
        {
            Motyw m = new Motyw();
            // The comparison is exact and case-sensitive, so "Dark" gets the light palette;
            // Reg.Theme already returns lowercase values.
            if (theme == "dark")
            {
                m.Page    = C(0x1B, 0x1D, 0x22);
                m.Card    = C(0x24, 0x26, 0x2C);
                m.Ink     = C(0xE8, 0xEA, 0xED);
                m.Muted   = C(0x9A, 0xA3, 0xAF);
                m.Bd      = C(0x34, 0x37, 0x3D);
                m.Sec     = C(0x20, 0x22, 0x28);
                m.Title   = C(0xCF, 0xE0, 0xFF);
                m.Blue    = C(0x3B, 0x82, 0xF6);
                m.Navy    = C(0x0A, 0x1A, 0x33);
                m.Amber   = C(0xEF, 0xAB, 0x27);
                m.AmberTxt= C(0xEF, 0xAB, 0x27);
            }
            else
            {
                m.Page    = C(0xFF, 0xFF, 0xFF);
                m.Card    = C(0xFF, 0xFF, 0xFF);
                m.Ink     = C(0x23, 0x28, 0x2D);
                m.Muted   = C(0x5B, 0x64, 0x70);
                m.Bd      = C(0xE7, 0xE9, 0xEE);
                m.Sec     = C(0xF6, 0xF8, 0xFC);
                m.Title   = C(0x00, 0x1E, 0x4D);
                m.Blue    = C(0x16, 0x67, 0xC8);
                m.Navy    = C(0x00, 0x1E, 0x4D);
                m.Amber   = C(0xD1, 0x8A, 0x00);
                // In the light palette AmberTxt is darker than Amber, while in the dark palette
                // the two are equal.
                m.AmberTxt= C(0x96, 0x5D, 0x00);
            }
            return m;
        }

        /// <summary>
        /// The three-argument FromArgb sets alpha to 255, so every palette colour is fully opaque.
        /// </summary>
        static Color C(int r, int g, int b) { return Color.FromArgb(r, g, b); }
    }
}
