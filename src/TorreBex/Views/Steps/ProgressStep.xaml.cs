using System.Windows.Controls;

namespace TorreBex.Views.Steps
{
    /// <summary>
    /// Interaction logic for ProgressStep.xaml
    /// </summary>
    public partial class ProgressStep : UserControl
    {
        /// <summary>
        /// Only loads the XAML layout; this step has no code-behind logic.
        /// </summary>
        public ProgressStep()
        {
            InitializeComponent();
        }
    }
}
