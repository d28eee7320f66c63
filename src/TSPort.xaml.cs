using System.Windows.Controls;

namespace Garlelio
{
    /// <summary>
    /// One touch-switch port of a unit page.
    /// </summary>
    public partial class TSPort : UserControl
    {
        private TSPortVM tspVM;

        /// <summary>
        /// Made from the control's name (TS1 to TS4) on first use, so the page's view model can use
        /// it as soon as the page's InitializeComponent has named the control.
        /// </summary>
        public TSPortVM TSPVM => tspVM ?? (tspVM = new TSPortVM(Name));

        public TSPort()
        {
            InitializeComponent();
            // Set on Loaded, so the bindings read what the page constructor has already set.
            Loaded += delegate { DataContext = TSPVM; };
        }
    }
}
