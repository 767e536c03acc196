/*
 * Code-behind for a window that only loads its XAML markup.
 */
using System.Windows;

namespace TorreBex.Views
{
    public partial class UpdateNotificationWindow : Window
    {
        public UpdateNotificationWindow()
        {
            InitializeComponent();
        }
    }
}
