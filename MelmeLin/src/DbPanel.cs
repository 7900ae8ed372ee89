using System.Windows.Forms;

namespace MelmeLin
{
    // Panel z podwojnym buforowaniem - eliminuje miganie przy malowaniu siatki kart.
    public class DbPanel : Panel
    {
        public DbPanel()
        {
            // AllPaintingInWmPaint with UserPaint skips the separate background erase, and
            // UpdateStyles applies the change to the existing handle.
            SetStyle(ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.UserPaint, true);
            UpdateStyles();
        }
    }
}
