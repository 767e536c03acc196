using System.Windows.Controls;

namespace TorreBex.Views.Steps
{
    /// <summary>
    /// Interaction logic for WelcomeStep.xaml
    /// </summary>
    public partial class WelcomeStep : UserControl
    {
        /// <summary>
        /// Only loads the XAML layout; this step has no code-behind logic.
        /// </summary>
        public WelcomeStep()
        {
            InitializeComponent();
        }
    }
}
