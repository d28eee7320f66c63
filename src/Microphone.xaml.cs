using System.Windows.Controls;

namespace Garlelio
{
    /// <summary>
    /// One microphone channel of a unit page.
    /// </summary>
    public partial class Microphone : UserControl
    {
        private MicrophoneVM micVM;

        /// <summary>
        /// Made from the control's name (Mic1 to Mic4) on first use, so the page's view model can
        /// use it as soon as the page's InitializeComponent has named the control.
        /// </summary>
        public MicrophoneVM MicVM => micVM ?? (micVM = new MicrophoneVM(Name));

        public Microphone()
        {
            InitializeComponent();
            // Set on Loaded, so the bindings read what the page constructor has already set.
            Loaded += delegate { DataContext = MicVM; };
        }
    }
}
