/*
 * Code-behind for the main window. The constructor caps its height to the desktop work area, and
 * once a native handle exists the window is clipped to a rounded rectangle. A press anywhere on
 * the window drags it, and Close shuts down the whole application. The two language buttons set
 * the view model's Vietnamese flag and restyle both buttons' template parts with theme brushes so
 * that the active one is highlighted.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Threading;
using TorreBex.ViewModels;

namespace TorreBex.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            ClampHeightToWorkArea();
        }

        private void ClampHeightToWorkArea()
        {
            try
            {
                var workAreaHeight = SystemParameters.WorkArea.Height;
                // MaxHeight stops later growth past the work area, while Height is lowered only
                // when the XAML height is already taller; any failure leaves the XAML size
                // unchanged.
                MaxHeight = workAreaHeight;
                if (Height > workAreaHeight)
                    Height = workAreaHeight;
            }
            catch { }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The native window handle first exists at this point, so the region can be applied to
            // it.
            ApplyRoundedRegion();
        }

        // P/Invoke: creates a rounded-corner window region so the window itself has rounded corners.

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateRoundRectRgn(
            int x1, int y1, int x2, int y2, int cx, int cy);

        [DllImport("user32.dll")]
        private static extern int SetWindowRgn(
            IntPtr hWnd, IntPtr hRgn, bool bRedraw);

        private void ApplyRoundedRegion()
        {
            try
            {
                IntPtr hWnd = new WindowInteropHelper(this).Handle;
                var compositionTarget = PresentationSource.FromVisual(this)?.CompositionTarget;

                // M11 is the device-pixel scale: at 150% scaling it is 1.5, so a 400 by 300 window
                // gives a 600 by 450 region with a corner size of 6.
                double dpi = compositionTarget?.TransformToDevice.M11 ?? 1.0;
                int pixelWidth = (int)(ActualWidth * dpi);
                int pixelHeight = (int)(ActualHeight * dpi);
                int cornerRadius = (int)(4 * dpi); // 4px corner radius

                // CreateRoundRectRgn leaves out the right and bottom edges, so the +1 makes the
                // region cover the full pixel size.
                IntPtr region = CreateRoundRectRgn(0, 0, pixelWidth + 1, pixelHeight + 1, cornerRadius, cornerRadius);
                SetWindowRgn(hWnd, region, true);
            }
            catch { }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }

        private void LangEN_Click(object sender, RoutedEventArgs e)
        {
            SetLanguage(isVietnamese: false);
        }

        private void LangVI_Click(object sender, RoutedEventArgs e)
        {
            SetLanguage(isVietnamese: true);
        }

        private void SetLanguage(bool isVietnamese)
        {
            // Nothing happens, not even a restyle, when DataContext is not a MainViewModel.
            if (DataContext is MainViewModel vm)
            {
                vm.Lang.IsVietnamese = isVietnamese;

                var activeText = (Brush)FindResource("ZF.Brush.Primary");
                var activeBackground = (Brush)FindResource("ZF.Brush.Text.Inverse");
                var inactiveText = (Brush)FindResource("ZF.Brush.Installer.TextMuted");
                var transparent = Brushes.Transparent;

                // Template parts are looked up by name on each click; if any of the four is
                // missing, the language flag is still set but neither button is restyled.
                if (BtnEN.Template.FindName("BtnENBg", BtnEN) is Border btnENBg &&
                    BtnEN.Template.FindName("BtnENTxt", BtnEN) is TextBlock btnENTxt &&
                    BtnVI.Template.FindName("BtnVIBg", BtnVI) is Border btnVIBg &&
                    BtnVI.Template.FindName("BtnVITxt", BtnVI) is TextBlock btnVITxt)
                {
                    // The active button gets the active background and text brushes, and the other
                    // gets a transparent background with muted text.
                    btnENBg.Background = isVietnamese ? transparent : activeBackground;
                    btnENTxt.Foreground = isVietnamese ? inactiveText : activeText;

                    btnVIBg.Background = isVietnamese ? activeBackground : transparent;
                    btnVITxt.Foreground = isVietnamese ? activeText : inactiveText;
                }
            }
        }
    }
}
