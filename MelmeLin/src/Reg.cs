/*
 * Reads and writes per-user settings under one HKCU key: the theme, whether the startup view is
 * shown, and a comma-separated favourites list. Each method opens the key on every call and
 * catches all exceptions, so a missing key or failed access gives a default value instead of
 * throwing. Readers open the key with OpenSubKey, and writers use CreateSubKey, which creates the
 * key if it is absent. Only SetFavorites reports a failure, through Log.W.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace MelmeLin
{
    internal static class Reg
    {
        const string KEY = @"Software\quarorex\GSAI";

        // Theme: HKCU\Software\quarorex\GSAI\Theme; brak -> motyw systemu (HKCU Personalize AppsUseLightTheme).
        public static string Theme()
        {
            try
            {
                using (RegistryKey r = Registry.CurrentUser.OpenSubKey(KEY))
                {
                    string v = r == null ? null : r.GetValue("Theme") as string;
                    if (v != null)
                    {
                        v = v.Trim().ToLowerInvariant();
                        // Any other stored value, such as "Blue", falls through to the Windows
                        // app-theme setting instead of being used.
                        if (v == "light" || v == "dark") return v;
                    }
                }
            }
            catch { }
            try
            {
                using (RegistryKey p = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    object v = p == null ? null : p.GetValue("AppsUseLightTheme");
                    // Only a DWORD of 0 means dark; a missing value, 1, or a non-int type all end
                    // in "light".
                    if (v is int && (int)v == 0) return "dark";
                }
            }
            catch { }
            return "light";
        }

        // Pokaz hero startowy: HKCU\Software\quarorex\GSAI\ShowStartup (DWORD). Brak = true (domyslnie widac).
        public static bool ShowStartup()
        {
            try
            {
                using (RegistryKey r = Registry.CurrentUser.OpenSubKey(KEY))
                {
                    object v = r == null ? null : r.GetValue("ShowStartup");
                    // A value stored as a string is not an int and is ignored, so the default of
                    // true applies.
                    if (v is int) return ((int)v) != 0;
                }
            }
            catch { }
            return true;
        }

        public static void SetShowStartup(bool v)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KEY))
                { if (k != null) k.SetValue("ShowStartup", v ? 1 : 0, RegistryValueKind.DWord); }
            }
            catch { }
        }

        // Ulubione polecenia: HKCU\Software\quarorex\GSAI\Favorites, REG_SZ, rozdzielone przecinkami.
        // CurrentUser = per-user (na serwerze terminalowym kazdy uzytkownik ma swoj) -> bezpieczne
        // wspoldzielenie miedzy instancjami. Zwraca aktualna liste w kolejnosci zapisu.
        public static List<string> Favorites()
        {
            List<string> outp = new List<string>();
            try
            {
                using (RegistryKey r = Registry.CurrentUser.OpenSubKey(KEY))
                {
                    string v = r == null ? null : r.GetValue("Favorites") as string;
                    if (!string.IsNullOrEmpty(v))
                    {
                        // For "a, ,b" the result is ["a","b"]: blank parts are dropped after Trim,
                        // but duplicates are kept here.
                        string[] part = v.Split(',');
                        for (int i = 0; i < part.Length; i++)
                        {
                            string t = part[i].Trim();
                            if (t.Length > 0) outp.Add(t);
                        }
                    }
                }
            }
            catch { }
            return outp;
        }

        public static void SetFavorites(List<string> lst)
        {
            try
            {
                HashSet<string> seen = new HashSet<string>();
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (string s in lst)
                {
                    if (s == null || s.Length == 0) continue;
                    // The comparison is case-sensitive and uses untrimmed strings, so "A" and "a"
                    // both stay; the first occurrence wins and the order is kept.
                    if (!seen.Add(s)) continue;   // dedup
                    if (sb.Length > 0) sb.Append(',');
                    sb.Append(s);
                }
                // An empty or fully filtered list writes an empty string, which Favorites reads
                // back as an empty list.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KEY))
                { if (k != null) k.SetValue("Favorites", sb.ToString(), RegistryValueKind.String); }
            }
            catch (Exception ex) { Log.W("[BLAD] zapis Favorites: " + ex.Message); }
        }
    }
}
