/*
 * Implements the window's self-update flow, its in-window modal dialog and its short-lived toast
 * notifications, all kept in one partial MainWindow. The constructor starts a repeating one-minute
 * version check and a one-shot check ten seconds after startup. Both checks compare the text at
 * VERSION_URL with CURRENT_VERSION. On a mismatch they set _updatePopupShown and stop the timer,
 * then show an Info modal whose closing starts the download. The update downloads and unpacks a
 * zip on a worker thread, then hands the file swap to a batch script and shuts the app down; a
 * failure re-arms the check. The modal shares one TaskCompletionSource field between
 * ShowModalAsync, which creates it, and CloseModal, which completes it after the exit animation.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Input;
using System.Windows;
using System.Windows.Media;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.WebSockets;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Core;
using System.Threading;
using System.Windows.Interop;
using System.Windows.Data;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using DiscordRPC;
using System.Diagnostics;
using System.Security.Principal;
using Fleck;
using System.Management;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;

using ComboBox = System.Windows.Controls.ComboBox;

namespace JalveVik
{
    public partial class MainWindow : Window
    {

        // ═══════════════════════════════════════════════════════════
        //                     UPDATE SYSTEM
        // ═══════════════════════════════════════════════════════════

        private void StartBackgroundUpdateChecker()
        {
            // The repeating check runs every minute until an update is found, at which point
            // CheckForUpdateSilentAsync stops it; TriggerUpdate restarts it if the update fails.
            _updateCheckTimer = new DispatcherTimer();
            _updateCheckTimer.Interval = TimeSpan.FromMinutes(1);
            _updateCheckTimer.Tick += async (s, e) =>
            {
                await CheckForUpdateSilentAsync();
            };
            _updateCheckTimer.Start();

            // A separate one-shot timer gives a first check ten seconds after startup, instead of
            // waiting a full minute for the repeating timer. It stops itself on its first tick.
            var startupTimer = new DispatcherTimer();
            startupTimer.Interval = TimeSpan.FromSeconds(10);
            startupTimer.Tick += async (s, e) =>
            {
                startupTimer.Stop();
                await CheckForUpdateSilentAsync();
            };
            startupTimer.Start();
        }

        private async Task CheckForUpdateSilentAsync()
        {
            // The flag blocks a second popup while one is already queued or open, since either
            // timer can tick after a mismatch was found.
            if (_updatePopupShown) return;

            try
            {
                // The six-second timeout keeps a slow server from stalling a check. Network,
                // timeout and other errors are swallowed by the empty catch, so a failed check
                // just waits for the next tick.
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(6);
                var onlineVersion = (await client.GetStringAsync(VERSION_URL)).Trim();

                // Any difference counts as an update, not just a higher number. For example, an
                // online "0.9.0" against CURRENT_VERSION "1.0.0" still triggers the popup; Trim
                // removes a trailing newline so "1.0.0\n" does not.
                if (CURRENT_VERSION != onlineVersion)
                {
                    // The flag is set and the timer stopped before the popup is shown, so later
                    // ticks return early at the top of this method.
                    _updatePopupShown = true;
                    _updateCheckTimer?.Stop();

                    Dispatcher.Invoke(() => ShowUpdatePopup(onlineVersion));
                }
            }
            catch { }
        }

        private void ShowUpdatePopup(string newVersion)
        {
            // Hiding MonacoView is needed because a hosted WebView2 draws above WPF content and
            // would otherwise cover the overlay and ignore the blur.
            MonacoView.Visibility = Visibility.Hidden;
            MainContentHost.Effect = new BlurEffect { Radius = 14 };

            // An Info modal has only an OK button, so the returned task always completes with true
            // and the result is not checked. ContinueWith runs on a thread-pool thread, which is
            // why TriggerUpdate is marshalled back through Dispatcher.Invoke.
            ShowModalAsync(
                type: ModalType.Info,
                title: "Update Available",
                subtitle: $"Version {newVersion} is ready",
                paragraphs: new[] {
            "You are on version " + CURRENT_VERSION + ".",
            "Click OK to download and restart automatically."
                }
            ).ContinueWith(_ =>
            {
                Dispatcher.Invoke(() => TriggerUpdate(newVersion));
            });
        }

        private void TriggerUpdate(string newVersion)
        {
            ShowToast("info", "Update", "Downloading...");

            // Download, extraction and file writes run off the UI thread. Every UI touch inside
            // this task goes through Dispatcher.Invoke.
            Task.Run(() =>
            {
                try
                {
                    string downloadUrl = "https://downloads.example/Soda.lol.zip";
                    // The running exe's own path is where the batch script later moves the new
                    // exe.
                    string currentExePath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                    string tempZip = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "soda_update.zip");
                    string tempExtract = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "soda_update_extract");
                    string tempBat = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "soda_update.bat");

                    using (var client = new System.Net.WebClient())
                    {
                        client.DownloadFile(downloadUrl, tempZip);
                    }

                    // ExtractToDirectory fails when files it would write already exist, so any
                    // folder left by an earlier attempt is removed first.
                    if (System.IO.Directory.Exists(tempExtract))
                        System.IO.Directory.Delete(tempExtract, true);
                    System.IO.Compression.ZipFile.ExtractToDirectory(tempZip, tempExtract);

                    // The zip is expected to hold Soda.lol.exe at its root. If it does not, the
                    // batch move has nothing to move, but the old exe is still started again.
                    string newExePath = System.IO.Path.Combine(tempExtract, "Soda.lol.exe");

                    // The script waits two seconds so this process can exit and release its exe,
                    // moves the new exe over the old one, and relaunches it. It then deletes the
                    // extract folder, the zip and finally itself through %0. Every % in the paths
                    // is doubled because cmd would otherwise read it as a variable reference.
                    string batContent = $@"
@echo off
timeout /t 2 /nobreak > nul
move /Y ""{newExePath.Replace("%", "%%")}"" ""{currentExePath.Replace("%", "%%")}""
start """" ""{currentExePath.Replace("%", "%%")}""
rmdir /s /q ""{tempExtract.Replace("%", "%%")}""
del ""{tempZip.Replace("%", "%%")}""
del %0
";
                    System.IO.File.WriteAllText(tempBat, batContent);

                    // CreateNoWindow with UseShellExecute false runs the batch file without a
                    // visible console window.
                    var startInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = tempBat,
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                    System.Diagnostics.Process.Start(startInfo);

                    // The app must exit after the script starts so the two-second wait is enough
                    // for the move to replace an unlocked exe.
                    Dispatcher.Invoke(() => System.Windows.Application.Current.Shutdown());
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() =>
                    {
                        ShowToast("err", "Update failed", ex.Message);

                        // Clearing the flag and restarting the minute timer lets the next tick
                        // offer the update again.
                        _updatePopupShown = false;
                        _updateCheckTimer?.Start();
                    });
                }
            });
        }
    }

    public partial class MainWindow
    {
        // ============================================================
        //                    CUSTOM MODAL SYSTEM
        // ============================================================

        private Task<bool> ShowModalAsync(ModalType type, string title, string subtitle, params string[] paragraphs)
        {
            // Each call replaces the shared completion source, so CloseModal completes only the
            // task returned by the most recent call.
            _modalTcs = new TaskCompletionSource<bool>();
            // The work is wrapped in Dispatcher.Invoke so the method can be called from any
            // thread. The task is returned unfinished and completes only when a button's
            // CloseModal finishes its animation.
            Dispatcher.Invoke(() =>
            {
                (string icon, string iconBg, string iconBdr, string btnBg, string btnBdr) = type switch
                {
                    ModalType.Error => ("✕", "#2B1A1A", "#6B2B2B", "#2B1A1A", "#8B3B3B"),
                    ModalType.YesNo => ("?", "#1E1E2B", "#3F3F8B", "#2B2440", "#4E3FB8"),
                    _ => ("ℹ", "#1A1E2B", "#2B3F6B", "#1A2B2B", "#2B6B5F"),
                };

                ModalIcon.Text = icon;
                ModalIconBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(iconBg));
                ModalIconBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(iconBdr));
                ModalTitle.Text = title;
                ModalSubtitle.Text = subtitle;

                ModalBodyStack.Children.Clear();
                foreach (string para in paragraphs)
                {
                    // Null, empty or whitespace-only paragraphs are skipped, so they leave no
                    // blank gap in the body.
                    if (string.IsNullOrWhiteSpace(para)) continue;
                    ModalBodyStack.Children.Add(new TextBlock
                    {
                        Text = para,
                        Foreground = (Brush)FindResource("Text"),
                        FontSize = 14,
                        TextWrapping = TextWrapping.Wrap,
                        LineHeight = 22,
                        Margin = new Thickness(0, 0, 0, 10),
                        FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable"),
                    });
                }

                ModalButtonStack.Children.Clear();
                // Only YesNo gets a No button. It is added before the Yes button and carries a
                // right margin separating the two, and it completes the task with false.
                if (type == ModalType.YesNo)
                {
                    var noBtn = MakeModalButton("No", "#1E1E1E", "#333333", false);
                    noBtn.Margin = new Thickness(0, 0, 10, 0);
                    noBtn.Click += (s, e) => CloseModal(false);
                    ModalButtonStack.Children.Add(noBtn);
                }
                // The confirming button is labelled Yes for YesNo and OK otherwise; either way it
                // completes the task with true.
                string okLabel = type == ModalType.YesNo ? "Yes" : "OK";
                var okBtn = MakeModalButton(okLabel, btnBg, btnBdr, true);
                okBtn.Click += (s, e) => CloseModal(true);
                ModalButtonStack.Children.Add(okBtn);

                MainContentHost.Effect = new BlurEffect { Radius = 14 };
                ModalOverlay.Visibility = Visibility.Visible;
                MonacoView.Visibility = Visibility.Hidden;
                AnimateModalIn();
            });

            return _modalTcs.Task;
        }

        private System.Windows.Controls.Button MakeModalButton(string text, string bg, string border, bool isAccent)
        {
            var btn = new System.Windows.Controls.Button
            {
                Content = text,
                Height = 40,
                MinWidth = 110,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                Foreground = (Brush)FindResource("Text"),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bg)),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(border)),
                BorderThickness = new Thickness(1),
            };

            // The replacement template drops the default button chrome. The Border binds its
            // Background and BorderBrush to the button's own properties through TemplatedParent,
            // so the colours set above show through, with rounded corners and centred content.
            var template = new ControlTemplate(typeof(System.Windows.Controls.Button));
            var border_el = new FrameworkElementFactory(typeof(Border));
            border_el.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            border_el.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            border_el.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border_el.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border_el.AppendChild(presenter);
            template.VisualTree = border_el;
            btn.Template = template;

            return btn;
        }

        private void AnimateModalIn()
        {
            var ease = new System.Windows.Media.Animation.QuinticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
            var sb = new System.Windows.Media.Animation.Storyboard();
            // The entrance takes 320 ms with a decelerating quintic ease. It moves the card from
            // opacity 0, scale 0.92 and 40 units below into its resting place. These start values
            // match those CloseModal writes back.
            int ms = 320;

            var opacityAnim = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease };
            System.Windows.Media.Animation.Storyboard.SetTarget(opacityAnim, ModalCard);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(opacityAnim, new PropertyPath("Opacity"));

            var scaleXAnim = new System.Windows.Media.Animation.DoubleAnimation(0.92, 1, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease };
            System.Windows.Media.Animation.Storyboard.SetTarget(scaleXAnim, ModalCardScale);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(scaleXAnim, new PropertyPath("ScaleX"));

            var scaleYAnim = new System.Windows.Media.Animation.DoubleAnimation(0.92, 1, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease };
            System.Windows.Media.Animation.Storyboard.SetTarget(scaleYAnim, ModalCardScale);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(scaleYAnim, new PropertyPath("ScaleY"));

            var yAnim = new System.Windows.Media.Animation.DoubleAnimation(40, 0, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease };
            System.Windows.Media.Animation.Storyboard.SetTarget(yAnim, ModalCardTranslate);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(yAnim, new PropertyPath("Y"));

            sb.Children.Add(opacityAnim);
            sb.Children.Add(scaleXAnim);
            sb.Children.Add(scaleYAnim);
            sb.Children.Add(yAnim);
            sb.Begin();
        }

        private void AnimateModalOut(Action onComplete)
        {
            var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn };
            var sb = new System.Windows.Media.Animation.Storyboard();
            // The exit is quicker at 180 ms and accelerates into its end with a cubic ease-in. It
            // fades the card, shrinks only ScaleY to 0.92 and moves it 30 units down.
            int ms = 180;

            var opacityAnim = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease };
            System.Windows.Media.Animation.Storyboard.SetTarget(opacityAnim, ModalCard);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(opacityAnim, new PropertyPath("Opacity"));

            var scaleAnim = new System.Windows.Media.Animation.DoubleAnimation(1, 0.92, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease };
            System.Windows.Media.Animation.Storyboard.SetTarget(scaleAnim, ModalCardScale);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(scaleAnim, new PropertyPath("ScaleY"));

            var yAnim = new System.Windows.Media.Animation.DoubleAnimation(0, 30, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease };
            System.Windows.Media.Animation.Storyboard.SetTarget(yAnim, ModalCardTranslate);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(yAnim, new PropertyPath("Y"));

            sb.Children.Add(opacityAnim);
            sb.Children.Add(scaleAnim);
            sb.Children.Add(yAnim);
            // onComplete runs only after the whole storyboard finishes, so the overlay is hidden
            // after the card has visibly left.
            sb.Completed += (_, __) => onComplete?.Invoke();
            sb.Begin();
        }

        private void CloseModal(bool result)
        {
            AnimateModalOut(() =>
            {
                // Hiding the overlay, removing the blur and showing MonacoView again reverse what
                // ShowModalAsync set up.
                ModalOverlay.Visibility = Visibility.Collapsed;
                MainContentHost.Effect = null;

                // The transforms and opacity are set back to the entrance animation's start values
                // for the next modal.
                ModalCardScale.ScaleX = 0.92;
                ModalCardScale.ScaleY = 0.92;
                ModalCardTranslate.Y = 40;
                ModalCard.Opacity = 0;

                MonacoView.Visibility = Visibility.Visible;
                // TrySetResult rather than SetResult means a second close, such as a quick double
                // click, does not throw; only the first result is kept.
                _modalTcs?.TrySetResult(result);
            });
        }
    }

    public enum ModalType { Info, Error, YesNo }

    public partial class MainWindow
    {
        // ============================================================
        //                   WINDOW STATE AND TOASTS
        // ============================================================

        private const string CURRENT_VERSION = "1.0.0";
        /// <summary>
        /// Both check paths read this address, and its trimmed text is compared as-is with
        /// CURRENT_VERSION.
        /// </summary>
        private const string VERSION_URL = "https://downloads.example/version.txt";

        /// <summary>
        /// Shared by the checker, which stops it when an update is found, and by TriggerUpdate,
        /// which restarts it when the update fails.
        /// </summary>
        private DispatcherTimer _updateCheckTimer;
        /// <summary>
        /// True from the moment a version mismatch is found until an update attempt fails.
        /// </summary>
        private bool _updatePopupShown;
        /// <summary>
        /// Created by each ShowModalAsync call and completed by CloseModal with the pressed
        /// button's result.
        /// </summary>
        private TaskCompletionSource<bool> _modalTcs;

        public MainWindow()
        {
            InitializeComponent();
            // The checker is started after InitializeComponent because the popup it may open uses
            // controls created there.
            StartBackgroundUpdateChecker();
        }

        private void ShowToast(string kind, string title, string message)
        {
            (string bg, string bdr) = kind == "err" ? ("#2B1A1A", "#6B2B2B") : ("#1A1E2B", "#2B3F6B");

            // The title and wrapping message are stacked in a fixed 300-wide rounded card, and new
            // toasts are appended to ToastHost.
            var body = new StackPanel();
            body.Children.Add(new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("Text") });
            body.Children.Add(new TextBlock { Text = message, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("Text") });

            var toast = new Border
            {
                Child = body,
                Width = 300,
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 10),
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bg)),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bdr)),
            };
            ToastHost.Children.Add(toast);

            // Each toast has its own four-second timer, which stops itself after one tick and
            // removes only that toast.
            var removeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            removeTimer.Tick += (s, e) =>
            {
                removeTimer.Stop();
                ToastHost.Children.Remove(toast);
            };
            removeTimer.Start();
        }
    }
}
