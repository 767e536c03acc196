using System.Windows.Controls;

namespace TorreBex.Views.Steps
{
    /// <summary>
    /// Interaction logic for CompleteStep.xaml
    /// </summary>
    public partial class CompleteStep : UserControl
    {
        /// <summary>
        /// Only loads the XAML layout; this step has no code-behind logic.
        /// </summary>
        public CompleteStep()
        {
            InitializeComponent();
        }
    }
}
