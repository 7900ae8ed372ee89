/*
 * Holds one command entry as plain fields, each starting as an empty string.
 */
namespace MelmeLin
{
    internal class Tool
    {
        public string Command = "";
        public string Nazwa = "";
        public string Opis = "";
        public string Kategoria = "";
        public string KatId = "";
    }
}
