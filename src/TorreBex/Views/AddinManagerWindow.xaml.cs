/*
 * Code-behind for a window that can be dragged by its header; it ignores the
 * InvalidOperationException that DragMove throws when the left button is not down.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace TorreBex.Views
{
    public partial class AddinManagerWindow : Window
    {
        public AddinManagerWindow()
        {
            InitializeComponent();
        }

        private void OnHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
                return;

            try
            {
                DragMove();
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
