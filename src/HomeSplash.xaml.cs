using System.Windows.Controls;

namespace Garlelio
{
    /// <summary>
    /// Page shown while no unit is open.
    /// </summary>
    public partial class HomeSplash : UserControl
    {
        public HomeSplash()
        {
            InitializeComponent();
        }
    }
}
