using System;
using System.IO;

namespace MelmeLin
{
    // Prosty log diagnostyczny; kazdy zapis trafia od razu na dysk.
    // Plik C:\Users\Public\gs-ai\melmelin.txt; przy >512 KB rotacja do melmelin.1.txt.
    internal static class Log
    {
        /// <summary>
        /// Rotation triggers once the file exceeds 524288 bytes (512 * 1024); a file of exactly
        /// that size is kept.
        /// </summary>
        const long MAX_ = 512L * 1024;

        private static readonly string Kat_ = @"C:\Users\Public\gs-ai";
        private static readonly string Path_ = Path.Combine(Kat_, "melmelin.txt");
        private static readonly string Prev_ = Path.Combine(Kat_, "melmelin.1.txt");

        // NOWA sesja = SVEZY plik: przenies obecny log na .1 (nadpisuje poprzedni .1) i zacznij od
        // poczatku. Dzieki temu w pliku jest TYLKO biezaca sesja, a poprzednia zostaje w .1.
        public static void Reset()
        {
            // The two steps are caught separately, so a failed move to .1 still lets the fresh
            // header be written (appending is not possible here; the file is overwritten).
            try
            {
                if (File.Exists(Path_))
                {
                    // File.Move throws if the target exists, so the old .1 is deleted first; only
                    // one previous file is ever kept.
                    if (File.Exists(Prev_)) File.Delete(Prev_);
                    File.Move(Path_, Prev_);
                }
            }
            catch { }
            try
            {
                File.WriteAllText(Path_,
                    "melmelin log  " + DateTime.Now.ToString() + "\r\n");
            }
            catch { }
        }

        private static void Rotuj()
        {
            try
            {
                FileInfo f = new FileInfo(Path_);
                // Checked before each write, so a file can grow past the limit by at most one line
                // before it is moved.
                if (!f.Exists || f.Length <= MAX_) return;
                if (File.Exists(Prev_)) File.Delete(Prev_);
                File.Move(Path_, Prev_);
            }
            catch { }
        }

        /// <summary>
        /// Every write is swallowed on failure; logging never throws to the caller.
        /// </summary>
        public static void W(string m)
        {
            Rotuj();
            try { File.AppendAllText(Path_, m + "\r\n"); } catch { }
        }

        // Wariant do zapisu tuz przed zakonczeniem procesu. AppendAllText zamyka plik,
        // wiec linia jest na dysku zanim proces zniknie.
        public static void Wf(string m)
        {
            Rotuj();
            try { File.AppendAllText(Path_, m + "\r\n"); } catch { }
        }
    }
}
