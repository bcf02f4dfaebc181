/*
 * Drives the receiver's main window from events raised by a DisplayFlow, and stores the user's
 * choices in a DeviceInfo record. The constructor subscribes to the flow's events and calls Setup,
 * and the Loaded handler then calls Start with the window handle. Flow callbacks queue their UI
 * changes on the window's dispatcher. When a stream starts the window hides, and when the stream
 * ends or its render window closes the window shows again with a freshly fetched one-time
 * password. Language, code masking, licence acceptance and the display code are written back
 * through DeviceInfoHelper.SaveToFile when they change, and usage events go to
 * ApplicationInsights.
 */
using DisplayDesktopApp;
using DisplayUI.Integrations;
using DisplayWrapper;
using Infralution.Localization.Wpf;
using System;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using XamlAnimatedGif;
using System.Windows;
using System.Windows.Controls;

using WinForms = System.Windows.Forms;

namespace DisplayWPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Last scale factor applied to ContentGrid; UISizeChangeImpl compares against it so an
        /// unchanged factor is not reapplied.
        /// </summary>
        double m_dScale = 1;
        internal const double DESIGN_WIDTH = 1920.0;
        internal const double DESIGN_HEIGHT = 1080.0;

        private DeviceInfo m_DeviceInfo;
        private DisplayFlow m_DisplayAuthFlow;
        /// <summary>
        /// A single arc path, created once and reused for every countdown tick; DrawProgressArc
        /// adds it to CountdownGrid on first use only.
        /// </summary>
        private Path m_pCountdownPath = new Path();
        /// <summary>
        /// Latest one-time password; the queued delegate in UpdateOTPImplem reads it when it runs,
        /// so it shows whatever value is newest at that moment.
        /// </summary>
        private string m_sOTP = "";
        /// <summary>
        /// Captured before the window hides for a stream, so DisplayAuthFlow_OnStreamRemoved can
        /// restore, for example, a maximized state.
        /// </summary>
        private WindowState m_PreviousWindowState;

        public MainWindow(DisplayFlow displayAuthFlow, DeviceInfo deviceInfo)
        {
            m_DeviceInfo = deviceInfo;
            m_DisplayAuthFlow = displayAuthFlow;
            // Must run before InitializeResources, which reads LanguageComboBox, EULAUserControl
            // and the other named controls.
            InitializeComponent();
            DisplayConfig.Instance.UpdateDeployEnvironmentByUpdaterINI();

            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;

            // Runs StartDisplayAuth, which sets StreamerVersion; MainWindow_Loaded later relies on
            // that value.
            InitializeResources();
        }

        /// <summary>
        /// Stops the flow and flushes telemetry so the "appTerminated" event is sent before the
        /// process exits; this also runs when a declined licence calls Close.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (m_DisplayAuthFlow != null)
            {
                m_DisplayAuthFlow.Stop();

            }

            ApplicationInsights.AddEvent("appTerminated");
            ApplicationInsights.Flush ();
        }

        /// <summary>
        /// Start is deferred to Loaded because it needs the window handle from WindowInteropHelper.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            UISizeChangeImpl();

            if (!m_DisplayAuthFlow.StreamerVersion.Equals(m_DeviceInfo.m_sAppVersion))
            {
                m_DeviceInfo.m_sAppVersion = m_DisplayAuthFlow.StreamerVersion;
                WhatsNewBtn_Click(null, null);
            }

            m_DisplayAuthFlow.Start(new System.Windows.Interop.WindowInteropHelper(this).Handle, OnDisplayAuthFlowReady);

            DisplayNative.ActivateWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        }

        /// <summary>
        /// ApplyScaleChanged is called and compared with m_dScale; only a new factor is applied, to
        /// both axes of ContentGrid's LayoutTransform, so the overlays outside ContentGrid keep
        /// their size.
        /// </summary>
        private void UISizeChangeImpl()
        {
            if (ScaleSingleton.Instance.ApplyScaleChanged() == m_dScale)
                return;  // no scale change
            m_dScale = ScaleSingleton.Instance.ApplyScaleChanged();
            var scale = (ScaleTransform)ContentGrid.LayoutTransform;
            scale.ScaleX = scale.ScaleY = m_dScale;
        }

        /// <summary>
        /// Attached only after the stored language is preselected, so the initial selection neither
        /// switches culture nor rewrites the file.
        /// </summary>
        private void Languages_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var languages = sender as System.Windows.Controls.ComboBox;
            if (languages != null)
            {
                var item = languages.SelectedItem as ComboBoxItem;
                if (item != null)
                {
                    // The ComboBoxItem's x:Name ("en" or "zh") doubles as the culture name and as
                    // the stored language code.
                    CultureManager.UICulture = new System.Globalization.CultureInfo(item.Name);
                    m_DeviceInfo.m_sLanguageCode = item.Name;
                    DeviceInfoHelper.SaveToFile(DeviceInfoHelper.GetDefaultPath(), m_DeviceInfo);
                }
            }
        }

        /// <summary>
        /// Environments other than PPE get the plain version; PPE gets the same "-S" suffix as
        /// VersionTB.
        /// </summary>
        private void WhatsNewBtn_Click(object sender, RoutedEventArgs e)
        {
            WhatsNewUserControl.UpdateTitle((DisplayConfig.Instance.Environment == DisplayConfig.DeployEnvironment.PPE) ? m_DisplayAuthFlow.StreamerVersion + "-S" :
                                                                                                                        m_DisplayAuthFlow.StreamerVersion);
            WhatsNewUserControl.Visibility = Visibility.Visible;
        }

        private void ShowHideCodeBtn_Checked(object sender, RoutedEventArgs e)
        {
            ShowHideCodeImpl(true);
        }

        private void ShowHideCodeBtn_Unchecked(object sender, RoutedEventArgs e)
        {
            ShowHideCodeImpl(false);
        }

        private void ShowHideCodeBtn_MouseEnter(object sender, MouseEventArgs e)
        {
            Cursor = Cursors.Hand;
        }

        private void ShowHideCodeBtn_MouseLeave(object sender, MouseEventArgs e)
        {
            Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Logs a mask or unmask event only when the state actually changes. When StartDisplayAuth
        /// sets IsChecked for an already-hidden code, no event is logged, but the masked code is
        /// still rendered.
        /// </summary>
        private void ShowHideCodeImpl(bool p_bHide)
        {
            if (m_DeviceInfo.m_bHideDisplayCode != p_bHide)
            {
                if (p_bHide)
                    ApplicationInsights.AddEvent("maskDisplayCode");
                else
                    ApplicationInsights.AddEvent("unmaskDisplayCode");
            }
            m_DeviceInfo.m_bHideDisplayCode = p_bHide;
            // Redraws from the stored code so the new mask state shows immediately, without
            // waiting for the flow.
            DisplayAuthFlow_OnDisplayCode(m_DeviceInfo.DisplayCode, false);
            DeviceInfoHelper.SaveToFile(DeviceInfoHelper.GetDefaultPath(), m_DeviceInfo);
        }

        /// <summary>
        /// Selects the ComboBox item whose Name equals the stored language code; if none matches,
        /// nothing is selected.
        /// </summary>
        void InitializeResources()
        {
            foreach (ComboBoxItem item in LanguageComboBox.Items)
            {
                if (item.Name.Equals(m_DeviceInfo.m_sLanguageCode))
                {
                    LanguageComboBox.SelectedItem = item;
                    break;
                }
            }

            LanguageComboBox.SelectionChanged += Languages_SelectionChanged;

            // The licence overlay covers the content, but StartDisplayAuth still runs whether or
            // not the licence has been accepted.
            if (!m_DeviceInfo.m_bEULAAccepted)
            {
                EULAUserControl.ReturnUserAnswer += ReactOnEULAResult;
                EULAUserControl.Visibility = Visibility.Visible;
            }

            StartDisplayAuth();
        }

        /// <summary>
        /// Declining closes the window, which raises Closing and stops the flow; the save after it
        /// still runs with m_bEULAAccepted left false.
        /// </summary>
        private void ReactOnEULAResult(bool bAccept)
        {
            if (bAccept)
                m_DeviceInfo.m_bEULAAccepted = true;
            else
                Close();

            DeviceInfoHelper.SaveToFile(DeviceInfoHelper.GetDefaultPath(), m_DeviceInfo);
        }

        private void StartDisplayAuth()
        {
            // Every handler is attached before Setup, and before Start is called from Loaded.
            m_DisplayAuthFlow.OnError += DisplayAuthFlow_OnError;
            m_DisplayAuthFlow.OnErrorResume += DisplayAuthFlow_OnErrorResume;
            m_DisplayAuthFlow.OnOTPCountDownTick += DisplayAuthFlow_OnOTPCountDownTick;
            m_DisplayAuthFlow.OnDisplayCode += DisplayAuthFlow_OnDisplayCode;
            m_DisplayAuthFlow.OnUpdateOTP += DisplayAuthFlow_OnUpdateOTP;
            m_DisplayAuthFlow.OnStreamAdded += DisplayAuthFlow_OnStreamAdded;
            m_DisplayAuthFlow.OnStreamRemoved += DisplayAuthFlow_OnStreamRemoved;
            m_DisplayAuthFlow.OnStreamAddedTimeout += DisplayAuthFlow_OnStreamAddedTimeout;
            m_DisplayAuthFlow.OnRenderWindowClosed += DisplayAuthFlow_OnRenderWindowClosed;
            m_DisplayAuthFlow.OnSetRemoteIdFinished += DisplayAuthFlow_OnSetRemoteIdFinished;
            m_DisplayAuthFlow.OnDisplayHostCrash += DisplayAuthFlow_OnDisplayHostCrash;
            // The 30000 here is the same divisor DisplayAuthFlow_OnOTPCountDownTick uses to turn
            // remaining milliseconds into an arc angle.
            m_DisplayAuthFlow.Setup(m_DeviceInfo.DeviceId, 30000);

            m_DisplayAuthFlow.StreamerVersion = "0.0.0.0";
            var appVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (appVersion != null)
                m_DisplayAuthFlow.StreamerVersion = appVersion.ToString();

            // VersionTB stays empty for environments other than Production and PPE.
            if (DisplayConfig.Instance.Environment == DisplayConfig.DeployEnvironment.Production)
                VersionTB.Text = "Ver. " + m_DisplayAuthFlow.StreamerVersion;
            else if (DisplayConfig.Instance.Environment == DisplayConfig.DeployEnvironment.PPE)
                VersionTB.Text = "Ver. " + m_DisplayAuthFlow.StreamerVersion + "-S";

            // Shows the code saved from an earlier run before the flow reports one. With masking
            // on, setting IsChecked raises Checked, which renders the masked form through
            // ShowHideCodeImpl.
            if (m_DeviceInfo.DisplayCode != null)
            {
                if (!m_DeviceInfo.m_bHideDisplayCode)
                    DisplayAuthFlow_OnDisplayCode(m_DeviceInfo.DisplayCode, false);
                else
                    ShowHideCodeBtn.IsChecked = true;
            }

            // The telemetry context (environment, operation, instance, version) is set before the
            // "appStarted" event is recorded.
            ApplicationInsights.SetEnvironment(DisplayConfig.Instance.Environment == DisplayConfig.DeployEnvironment.Production);
            ApplicationInsights.SetOperationID(Guid.NewGuid().ToString());
            ApplicationInsights.SetInstanceID(m_DeviceInfo.DeviceId);
            ApplicationInsights.SetVersion(m_DisplayAuthFlow.StreamerVersion);
            // Reports the primary screen's full bounds, e.g. "1920x1080", not the window size.
            var screen = WinForms.Screen.PrimaryScreen;
            ApplicationInsights.SetScreenResolution($"{screen.Bounds.Width}x{screen.Bounds.Height}");
            ApplicationInsights.AddEvent("appStarted");
        }

        /// <summary>
        /// A host crash reuses the stream-removed path, so the window comes back with a refreshed
        /// password.
        /// </summary>
        private void DisplayAuthFlow_OnDisplayHostCrash()
        {
            DisplayAuthFlow_OnStreamRemoved();
        }

        private void DisplayAuthFlow_OnSetRemoteIdFinished()
        {
            DisplayConnectingTransition();
        }

        private void DisplayConnectingTransition()
        {
            Dispatcher.InvokeAsync(
                () =>
                {
                    // Rewinding before Play makes the GIF start from its first frame each time the
                    // connecting overlay appears.
                    AnimationBehavior.GetAnimator(ConnectingImage).Rewind();
                    AnimationBehavior.GetAnimator(ConnectingImage).Play();
                    ConnectingGrid.Visibility = Visibility.Visible;
                }
            );
        }

        private void DisplayAuthFlow_OnStreamAddedTimeout()
        {
            HideConnectingTransition();
        }

        /// <summary>
        /// Hides the overlay and pauses the GIF so it does not keep animating while hidden.
        /// </summary>
        private void HideConnectingTransition()
        {
            Dispatcher.InvokeAsync(
                () =>
                {
                    ConnectingGrid.Visibility = Visibility.Hidden;
                    AnimationBehavior.GetAnimator(ConnectingImage).Pause();
            }
            );
        }

        void DisplayAuthFlow_OnErrorResume()
        {
            SetErrorMessage(false);
        }

        /// <summary>
        /// Unlike DisplayAuthFlow_OnStreamRemoved, this path neither restores the saved WindowState
        /// nor hides the connecting overlay.
        /// </summary>
        void DisplayAuthFlow_OnRenderWindowClosed()
        {
            ApplicationInsights.AddEvent("streamStopped");
            // The refresh is requested before the dispatched GetOTP call, so the shown password is
            // read after the refresh request.
            m_DisplayAuthFlow.ForceRefreshOTP();
            Dispatcher.InvokeAsync(
                delegate
                {
                    Show();
                    DisplayNative.ActivateWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle);
                    m_sOTP = m_DisplayAuthFlow.GetOTP();
                    UpdateOTPImplem();
                }
            );
        }

        /// <summary>
        /// Starts the countdown timer on the UI thread; the display code is stored and saved
        /// directly on the calling thread.
        /// </summary>
        void OnDisplayAuthFlowReady()
        {
            Dispatcher.InvokeAsync(
                delegate
                {
                    m_DisplayAuthFlow.StartOTPCountdownTimer();

                }
            );
            m_DeviceInfo.DisplayCode = m_DisplayAuthFlow.DisplayCode;
            DeviceInfoHelper.SaveToFile(DeviceInfoHelper.GetDefaultPath(), m_DeviceInfo);
        }

        /// <summary>
        /// Records the window state before hiding, so that DisplayAuthFlow_OnStreamRemoved can put
        /// it back.
        /// </summary>
        void DisplayAuthFlow_OnStreamAdded(string streamId)
        {
            ApplicationInsights.AddEvent("streamPlayed");
            Dispatcher.InvokeAsync(
                delegate
                {
                    m_PreviousWindowState = WindowState;
                    Hide();
                    HideConnectingTransition();
                }
            );
        }

        void DisplayAuthFlow_OnStreamRemoved()
        {
            HideConnectingTransition();
            m_DisplayAuthFlow.ForceRefreshOTP();
            Dispatcher.InvokeAsync(
                delegate
                {
                    Show();
                    // Restores the state captured in DisplayAuthFlow_OnStreamAdded.
                    WindowState = m_PreviousWindowState;
                    DisplayNative.ActivateWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle);
                    m_sOTP = m_DisplayAuthFlow.GetOTP();
                    UpdateOTPImplem();
                }
            );
        }

        /// <summary>
        /// A null code is ignored and leaves the current text in place; the newRegistered argument
        /// does not affect the output.
        /// </summary>
        void DisplayAuthFlow_OnDisplayCode(string displayCode, bool newRegistered)
        {
            if (displayCode == null)
                return;
            Dispatcher.InvokeAsync(
                delegate
                {
                    // Masked example: "123456789" is censored to "123XXXXXX" and then formatted as
                    // "123-XXX-XXX".
                    if (!m_DeviceInfo.m_bHideDisplayCode)
                        DisplayCodeTB.Text = FormatDisplayCode(displayCode);
                    else
                        DisplayCodeTB.Text = FormatDisplayCode(CensorString(displayCode, 3));
                }
            );
        }

        void DisplayAuthFlow_OnUpdateOTP(string otp)
        {
            m_sOTP = otp;
            UpdateOTPImplem();
        }

        /// <summary>
        /// Controls are only touched inside the queued delegate, which runs on the window's
        /// dispatcher thread.
        /// </summary>
        private void UpdateOTPImplem()
        {
            Dispatcher.InvokeAsync(
                delegate
                {
                    this.OneTimePasswordTB.Text = m_sOTP;
                }
            );
        }

        void DisplayAuthFlow_OnError(string failedReason)
        {
            HideConnectingTransition();
            SetErrorMessage(true, failedReason);
        }

        /// <summary>
        /// Hiding changes only the panel's visibility; the previous message text stays in ErrorTB.
        /// </summary>
        void SetErrorMessage(bool show, string message = "")
        {
            Dispatcher.InvokeAsync(
                delegate
                {
                    if (show)
                        ErrorTB.Text = message;
                    ErrorPanel.Visibility = show ? Visibility.Visible : Visibility.Hidden;
                }
            );
        }

        /// <summary>
        /// Seconds are shown by integer division, so 25400 ms displays "25". The angle is 360 ×
        /// 25400 / 30000 = 304.8 degrees.
        /// </summary>
        void DisplayAuthFlow_OnOTPCountDownTick(int leftInMilliseconds)
        {
            Dispatcher.InvokeAsync(
                delegate
                {
                    this.CountdownTB.Text = Convert.ToString(leftInMilliseconds / 1000);
                    DrawProgressArc(360 * leftInMilliseconds / 30000.0);
                }
             );
        }

        /// <summary>
        /// Redraws the geometry on every tick; the margin offsets the 48-unit arc inside the
        /// 52-unit grid.
        /// </summary>
        void DrawProgressArc(double dAngle)
        {
            UpdateArc(dAngle);
            if (!CountdownGrid.Children.Contains(m_pCountdownPath))
            {
                m_pCountdownPath.Margin = new Thickness(1.7, 1.7, 0, 0);
                CountdownGrid.Children.Add(m_pCountdownPath);
            }
        }

        /// <summary>
        /// The stroke is white from 120 degrees upward, which is 10000 ms left out of 30000, and
        /// dark red below that.
        /// </summary>
        void UpdateArc(double p_dAngle)
        {
            double r = 24;
            m_pCountdownPath.StrokeThickness = 3.5;
            m_pCountdownPath.StrokeEndLineCap = m_pCountdownPath.StrokeStartLineCap = PenLineCap.Round;

            m_pCountdownPath.Stroke = new SolidColorBrush(p_dAngle >= 120 ? Colors.White : Color.FromArgb(255, 153, 0, 0));

            PathGeometry pathGeometry = new PathGeometry();
            PathFigureCollection figureCollection = new PathFigureCollection();

            PathFigure pathFigure = new PathFigure();
            // The arc starts at the top of a radius-24 circle.
            pathFigure.StartPoint = new Point(r, 0);
            pathFigure.IsClosed = false;

            // The end point lies p_dAngle degrees clockwise from the top. For example, 90 degrees
            // gives (48, 24), the right edge of the circle.
            double x = r + Math.Sin(p_dAngle * Math.PI / 180) * r;
            double y = r - Math.Cos(p_dAngle * Math.PI / 180) * r;

            ArcSegment arcSegment = new ArcSegment();
            // Sweeps of 180 degrees or more need the large-arc flag, otherwise WPF would draw the
            // short way between the two points.
            arcSegment.IsLargeArc = p_dAngle >= 180;
            arcSegment.Size = new Size(r, r);
            arcSegment.Point = new Point(x, y);
            arcSegment.SweepDirection = SweepDirection.Clockwise;

            pathFigure.Segments.Add(arcSegment);

            figureCollection.Add(pathFigure);
            pathGeometry.Figures = figureCollection;
            m_pCountdownPath.Data = pathGeometry;

            // Mirrors the arc horizontally about the circle's centre, so the clockwise sweep
            // appears to run anticlockwise from the top.
            m_pCountdownPath.RenderTransform = new ScaleTransform(-1, 1, r, r);
        }

        /// <summary>
        /// Keeps the first index characters and replaces the rest with c; with index 3, "123456789"
        /// becomes "123XXXXXX". A string no longer than index is returned unchanged.
        /// </summary>
        string CensorString(string str, int index = 0, char c = 'X')
        {
            var result = "";
            for (var i = 0; i < str.Length; i++) {
                if (i < index)
                    result += str[i].ToString();
                else
                    result += c.ToString();
            }
            return result;
        }

        string FormatDisplayCode(string displayCode)
        {
            // Inserts a dash after every three characters. For "123456789": a dash at 3 gives
            // "123-456789", then at 7 gives "123-456-789", then i becomes 11, which equals the
            // length, and the loop stops. A code of three or fewer characters is returned as is.
            for (var i = 3; i < displayCode.Length; displayCode = displayCode.Insert(i, "-"), i += 4);
            return displayCode;
        }
    }
}
