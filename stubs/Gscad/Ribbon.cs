// Stand-in for the CAD host's ribbon API (Gssoft.Gscad.Ribbon, Gssoft.Windows): tabs, panels and
// buttons held in plain collections; the host program draws them. Where the real API is WPF the
// members are typed loosely (LargeImage as object), so the stand-in loads under Mono.
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Gssoft.Windows
{
    public enum RibbonItemSize { Standard, Large }

    public class RibbonItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public object LargeImage { get; set; }
        public RibbonItemSize Size { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        public object CommandParameter { get; set; }
        public ICommand CommandHandler { get; set; }
    }

    /// <summary>A collection that tells the host when it changes (the host redraws the strip).</summary>
    public class RibbonCollection<T> : Collection<T>
    {
        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); RibbonControl.Zmiana(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); RibbonControl.Zmiana(); }
        protected override void SetItem(int index, T item) { base.SetItem(index, item); RibbonControl.Zmiana(); }
        protected override void ClearItems() { base.ClearItems(); RibbonControl.Zmiana(); }
    }

    public class RibbonItemCollection : RibbonCollection<RibbonItem> { }

    public class RibbonRowPanel : RibbonItem
    {
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public class RibbonPanelSource
    {
        public string Id { get; set; }
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
        public string SourceId => Source?.Id;
    }

    public class RibbonTab
    {
        private bool _widoczna = true;
        public string Id { get; set; }
        public string Title { get; set; }
        public string Name { get; set; }
        public RibbonCollection<RibbonPanel> Panels { get; } = new RibbonCollection<RibbonPanel>();
        public bool IsVisible { get => _widoczna; set { _widoczna = value; RibbonControl.Zmiana(); } }
    }

    public class RibbonControl
    {
        private RibbonTab _aktywna;
        public RibbonCollection<RibbonTab> Tabs { get; } = new RibbonCollection<RibbonTab>();
        public RibbonTab ActiveTab { get => _aktywna; set { _aktywna = value; Zmiana(); } }

        /// <summary>Raised when tabs, their visibility, panels or items change.</summary>
        public static event EventHandler Changed;
        internal static void Zmiana() => Changed?.Invoke(null, EventArgs.Empty);

        public RibbonTab FindTab(string id)
        {
            foreach (RibbonTab t in Tabs) if (t.Id == id) return t;
            return null;
        }

        public RibbonPanel FindPanel(string id, bool searchActiveTabOnly)
        {
            foreach (RibbonTab t in Tabs)
                if (!searchActiveTabOnly || t == ActiveTab)
                    foreach (RibbonPanel p in t.Panels) if (p.SourceId == id) return p;
            return null;
        }
    }
}

namespace Gssoft.Gscad.Ribbon
{
    public class RibbonPaletteSet
    {
        public Gssoft.Windows.RibbonControl RibbonControl { get; } = new Gssoft.Windows.RibbonControl();
    }

    public static class RibbonServices
    {
        /// <summary>The host's ribbon; null while the host shows none.</summary>
        public static RibbonPaletteSet RibbonPaletteSet { get; set; }
    }
}
