using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Threading;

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
                var workH = SystemParameters.WorkArea.Height;
                MaxHeight = workH;
                if (Height > workH)
                    Height = workH;
            }
            catch { }
        }

        protected override void OnSourceInitialized(System.EventArgs e)
        {
            base.OnSourceInitialized(e);
            ApplyRoundedRegion();
        }

        // P/Invoke: creates a rounded-corner window region so the window itself has rounded corners.

        [DllImport("gdi32.dll")]
        private static extern System.IntPtr CreateRoundRectRgn(
            int x1, int y1, int x2, int y2, int cx, int cy);

        [DllImport("user32.dll")]
        private static extern int SetWindowRgn(
            System.IntPtr hWnd, System.IntPtr hRgn, bool bRedraw);

        private void ApplyRoundedRegion()
        {
            try
            {
                IntPtr hWnd = new WindowInteropHelper(this).Handle;
                var compositionTarget = PresentationSource.FromVisual(this)?.CompositionTarget;

                double dpi = compositionTarget?.TransformToDevice.M11 ?? 1.0;
                int pw = (int)(ActualWidth * dpi);
                int ph = (int)(ActualHeight * dpi);
                int cr = (int)(4 * dpi); // 4px corner radius

                IntPtr rgn = CreateRoundRectRgn(0, 0, pw + 1, ph + 1, cr, cr);
                SetWindowRgn(hWnd, rgn, true);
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
            if (DataContext is TorreBex.ViewModels.MainViewModel vm)
            {
                vm.Lang.IsVietnamese = isVietnamese;

                var btnBgIsVietnamese = (Brush)FindResource("ZF.Brush.Primary");
                var btnBgIsEnglish = (Brush)FindResource("ZF.Brush.Text.Inverse");
                var btnInactive = (Brush)FindResource("ZF.Brush.Installer.TextMuted");
                var transparent = System.Windows.Media.Brushes.Transparent;

                if (BtnEN.Template.FindName("BtnENBg", BtnEN) is Border btnENBg &&
                    BtnEN.Template.FindName("BtnENTxt", BtnEN) is TextBlock btnENTxt &&
                    BtnVI.Template.FindName("BtnVIBg", BtnVI) is Border btnVIBg &&
                    BtnVI.Template.FindName("BtnVITxt", BtnVI) is TextBlock btnVITxt)
                {
                    btnENBg.Background = isVietnamese ? transparent : btnBgIsEnglish;
                    btnENTxt.Foreground = isVietnamese ? btnInactive : btnBgIsVietnamese;

                    btnVIBg.Background = isVietnamese ? btnBgIsEnglish : transparent;
                    btnVITxt.Foreground = isVietnamese ? btnBgIsVietnamese : btnInactive;
                }
            }
        }
    }
}
