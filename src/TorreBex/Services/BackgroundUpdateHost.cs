using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TorreBex.Models;

namespace TorreBex.Services
{
    /// <summary>
    /// Trình cập nhật nền trong khay hệ thống: kiểm tra bản phát hành của kênh hiện tại,
    /// hiện cửa sổ cập nhật, chờ Revit đóng, cài đặt và tự thay tệp thực thi của mình.
    /// </summary>
    internal sealed class BackgroundUpdateHost : IDisposable
    {
        private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);
        private static readonly TimeSpan RevitPollInterval = TimeSpan.FromSeconds(5);

        private readonly bool _openWindow;
        private readonly WindowsFormsSynchronizationContext _ui;
        private readonly NotifyIcon _trayIcon;
        private readonly System.Windows.Forms.Timer _timer;
        private readonly UpdatePopupHost _popup;
        private readonly AddinManagerHost _addinManager;
        private VerifiedReleaseEnvelope _available;
        private UpdateChannel _availableChannel;
        private UpdatePopupPresentation _waiting;
        private bool _busy;

        public BackgroundUpdateHost(bool openUpdateAgentRequested)
        {
            _openWindow = openUpdateAgentRequested;
            _ui = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(_ui);
            _popup = new UpdatePopupHost(action => _ui.Post(_ => OnPrimaryAction(action), null));
            _addinManager = new AddinManagerHost();

            var menu = new ContextMenuStrip();
            menu.Items.Add(T("Kiểm tra cập nhật", "Check for updates"), null, async (s, e) => await CheckAsync(true, false));
            menu.Items.Add(T("Quản lý add-in Revit", "Revit add-in manager"), null, (s, e) => _addinManager.Show());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(T("Thoát", "Exit"), null, (s, e) => Application.ExitThread());
            TrayMenuTheme.Apply(menu);

            _trayIcon = new NotifyIcon
            {
                Icon = LoadIcon(),
                Text = "GARVORO",
                ContextMenuStrip = menu
            };
            _timer = new System.Windows.Forms.Timer { Interval = (int)FirstCheckDelay.TotalMilliseconds };
            _timer.Tick += async (s, e) =>
            {
                _timer.Interval = (int)CheckInterval.TotalMilliseconds;
                await CheckAsync(false, false);
            };
        }

        public void Run()
        {
            _trayIcon.Visible = true;
            _timer.Start();
            if (_openWindow)
                _ui.Post(async _ => await CheckAsync(true, true), null);
            Application.Run();
        }

        private static string T(string vi, string en) =>
            new LocalizedText(vi, en).Get(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "vi");

        private static Icon LoadIcon()
        {
            try
            {
                return Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule.FileName) ?? SystemIcons.Application;
            }
            catch
            {
                return SystemIcons.Application;
            }
        }

        private void Show(UpdatePopupPresentation presentation, bool asApplication)
        {
            if (asApplication) _popup.ShowAsApplication(presentation);
            else _popup.Show(presentation);
        }

        private async Task CheckAsync(bool manual, bool asApplication)
        {
            if (_busy)
            {
                // A manual check during the wait for Revit brings the dismissed waiting notice back.
                if (manual && _waiting != null) _popup.ShowAsApplication(_waiting);
                return;
            }
            _busy = true;
            var channel = UpdateChannelService.Current;
            try
            {
                var release = await InstallerPayloadArchive.GetReleaseAsync(channel, null, CancellationToken.None);
                var installed = new RevitDetectorService().DetectInstalledVersions().Where(i => i.IsAddinInstalled).ToList();
                if (InstallerPayloadArchive.NeedsInstall(release, installed))
                {
                    _available = release;
                    _availableChannel = channel;
                    UpdateAgentLog.Write("CHECK | " + channel + " | AVAILABLE | v" + release.Version);
                    Show(Available(release, channel, new LocalizedText(
                        "GARVORO v" + release.Version + " đã sẵn sàng. Cập nhật ngay hoặc để sau.",
                        "GARVORO v" + release.Version + " is ready. Update now or later.")), asApplication);
                }
                else
                {
                    _available = null;
                    _popup.Hide();
                    UpdateAgentLog.Write("CHECK | " + channel + " | UP TO DATE | v" + release.Version);
                    if (manual)
                        Show(Complete(release.Version, new LocalizedText("GARVORO đã là bản mới nhất", "GARVORO is up to date")), asApplication);
                }
            }
            catch (Exception ex)
            {
                UpdateAgentLog.Write("CHECK | " + channel + " | FAILED | " + ex.GetType().Name + ": " + ex.Message);
                if (manual)
                    Show(Complete(null, new LocalizedText("Không kiểm tra được bản cập nhật", "Could not check for updates"),
                        new LocalizedText(ex.Message, ex.Message)), asApplication);
            }
            finally
            {
                _busy = false;
            }
        }

        private void OnPrimaryAction(UpdatePopupPrimaryAction action)
        {
            if (action == UpdatePopupPrimaryAction.InstallUpdate)
                _ = InstallUpdateAsync();
            else if (action == UpdatePopupPrimaryAction.CloseRevit)
                AskRevitToClose();
        }

        private async Task InstallUpdateAsync()
        {
            if (_busy || _available == null) return;
            _busy = true;
            var release = _available;
            try
            {
                _waiting = new UpdatePopupPresentation
                {
                    State = UpdatePopupState.WaitingForRevit,
                    Version = release.Version,
                    Headline = new LocalizedText("Chờ Revit đóng", "Waiting for Revit to close"),
                    Message = new LocalizedText(
                        "Bản cập nhật sẽ được cài ngay khi mọi cửa sổ Revit đã đóng.",
                        "The update is installed as soon as every Revit window has closed."),
                    ShowRevitWarning = true,
                    ShowActions = true,
                    IsPrimaryActionEnabled = true,
                    PrimaryAction = UpdatePopupPrimaryAction.CloseRevit,
                    PrimaryActionText = new LocalizedText("Yêu cầu Revit đóng", "Ask Revit to close"),
                    SecondaryActionText = new LocalizedText("Để sau", "Later")
                };
                while (IsRevitRunning())
                {
                    _popup.Show(_waiting);
                    await Task.Delay(RevitPollInterval);
                }
                _waiting = null;

                // The stable files have fixed URLs: install what the channel publishes now, not what the check saw.
                _available = release = await InstallerPayloadArchive.GetReleaseAsync(_availableChannel, null, CancellationToken.None);

                var targets = new RevitDetectorService().DetectInstalledVersions().Where(i => i.IsAddinInstalled).ToList();
                var progress = new Progress<(int Phase, string Year, double Progress)>(report => _popup.Show(Downloading(release, report.Progress * 100)));
                _popup.Show(Downloading(release, 0));
                var results = await InstallerPayloadArchive.InstallAsync(release, _availableChannel, targets, progress, CancellationToken.None);
                var failed = results.Where(r => !r.Ok).ToList();
                if (failed.Count > 0)
                    throw new InvalidOperationException(string.Join(Environment.NewLine,
                        failed.Select(r => "Revit " + r.Year + ": " + r.Message.Get(true))));

                await ReplaceAgentIfChangedAsync(release);
                _available = null;
                UpdateAgentLog.Write("INSTALL | OK | v" + release.Version);
                _popup.Show(Complete(release.Version, new LocalizedText(
                    "Đã cập nhật GARVORO v" + release.Version, "GARVORO v" + release.Version + " installed"),
                    new LocalizedText("Mở Revit để dùng bản mới.", "Open Revit to use the new version.")));
            }
            catch (Exception ex)
            {
                UpdateAgentLog.Write("INSTALL | FAILED | v" + release.Version + " | " + ex.GetType().Name + ": " + ex.Message);
                _popup.Show(Available(release, _availableChannel, new LocalizedText(
                    "Cập nhật chưa hoàn tất: " + ex.Message, "The update did not complete: " + ex.Message)));
            }
            finally
            {
                _waiting = null;
                _busy = false;
            }
        }

        /// <summary>The installed agent takes the release's own executable; the watchdog restarts the old process.</summary>
        private static async Task ReplaceAgentIfChangedAsync(VerifiedReleaseEnvelope release)
        {
            var agentPath = StartupUpdateService.AgentPath;
            if (!File.Exists(agentPath) ||
                AgentExecutableUpdateTransaction.IsExpectedExecutableOrThrow(agentPath, release.InstallerSha256))
                return;

            var downloaded = Path.Combine(Path.GetTempPath(), "GarvoRo-" + Guid.NewGuid().ToString("N") + ".exe");
            try
            {
                await InstallerPayloadArchive.DownloadAsync(
                    release.InstallerUrl, downloaded, release.InstallerSha256, null, CancellationToken.None);
                using (var operationLock = UpdateOperationLock.TryAcquire())
                {
                    if (operationLock == null)
                        throw new InvalidOperationException("Another GARVORO operation is replacing files.");
                    AgentExecutableUpdateTransaction.ReplaceOrThrow(downloaded, agentPath, release.InstallerSha256);
                }
                UpdateAgentLog.Write("AGENT | REPLACED | v" + release.Version);
            }
            finally
            {
                try { File.Delete(downloaded); } catch { }
            }
        }

        private static bool IsRevitRunning()
        {
            var processes = Process.GetProcessesByName("Revit");
            foreach (var process in processes) process.Dispose();
            return processes.Length > 0;
        }

        private static void AskRevitToClose()
        {
            foreach (var process in Process.GetProcessesByName("Revit"))
            {
                try { process.CloseMainWindow(); }
                catch { }
                finally { process.Dispose(); }
            }
        }

        private static UpdatePopupPresentation Available(VerifiedReleaseEnvelope release, UpdateChannel channel, LocalizedText message)
        {
            return new UpdatePopupPresentation
            {
                State = UpdatePopupState.Available,
                Version = release.Version,
                Headline = new LocalizedText("Có bản cập nhật GARVORO", "A GARVORO update is available"),
                Message = message,
                ChannelNotice = new LocalizedText(
                    "Bạn đang ở kênh thử nghiệm (beta).", "You are on the beta testing channel."),
                ShowChannelNotice = channel == UpdateChannel.Beta,
                ReleaseNotes = new LocalizedText(release.Changelog, release.ChangelogEnglish),
                ShowActions = true,
                IsPrimaryActionEnabled = true,
                PrimaryAction = UpdatePopupPrimaryAction.InstallUpdate,
                PrimaryActionText = new LocalizedText("Cập nhật", "Update"),
                SecondaryActionText = new LocalizedText("Để sau", "Later")
            };
        }

        private static UpdatePopupPresentation Downloading(VerifiedReleaseEnvelope release, double percent)
        {
            return new UpdatePopupPresentation
            {
                State = UpdatePopupState.Downloading,
                Version = release.Version,
                Headline = new LocalizedText("Đang cập nhật GARVORO", "Updating GARVORO"),
                Message = new LocalizedText("Đang tải và cài bản mới.", "Downloading and installing the new version."),
                ProgressLabel = new LocalizedText((int)percent + "%", (int)percent + "%"),
                ProgressPercent = percent,
                ShowProgress = true
            };
        }

        private static UpdatePopupPresentation Complete(string version, LocalizedText headline, LocalizedText message = default(LocalizedText))
        {
            return new UpdatePopupPresentation
            {
                State = UpdatePopupState.Complete,
                Version = version,
                Headline = headline,
                Message = message
            };
        }

        public void Dispose()
        {
            _timer.Dispose();
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _popup.Dispose();
            _addinManager.Dispose();
        }
    }
}
