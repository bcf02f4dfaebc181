/*
 * Measures the monitor that holds a window so the interface can be scaled and placed, and looks up
 * localized strings. Both screen methods read the window's DPI factor from its WPF presentation
 * source, falling back to a temporary HwndSource when the window has none. They then convert the
 * monitor's pixel bounds into device-independent units.
 */
using System;
using System.Windows;
using System.Reflection;
using System.Resources;
#pragma warning disable IDE1006 // Naming Styles
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
#pragma warning restore IDE1006 // Naming Styles
using Infralution.Localization.Wpf;


namespace DisplayWPF
{
    /// <summary>
    /// Static class for utility function
    /// </summary>
    class Utility
    {
        static ResourceManager m_RM;

        /// <summary>
        /// Gets a scale value with the current main window
        /// </summary>
        public static double GetWindowScaleValue()
        {
            // With no application or main window there is nothing to measure, so the design scale
            // 1 is returned.
            if (System.Windows.Application.Current == null)
                return 1;

            Window pWindow = System.Windows.Application.Current.MainWindow;
            if (pWindow == null)
                return 1;

            Screen pCurrentScreen = Screen.FromHandle(new WindowInteropHelper(pWindow).Handle);
            Matrix m;
            //-- MonitorProperty FromVisual has known issue that it reports wrong dpi from main window handle.
            PresentationSource source = PresentationSource.FromVisual(pWindow);
            if (source != null)
            {
                m = source.CompositionTarget.TransformToDevice;
            }
            else
            {
            // The temporary source only supplies a DPI transform and is disposed right after.
            using (HwndSource src = new HwndSource(new HwndSourceParameters()))
            {
                m = src.CompositionTarget.TransformToDevice;
            }
            }
            // Bounds are in pixels; dividing by the DPI factor gives device-independent units, and
            // dividing again by the 1920 x 1080 design size gives the ratio. A 3840 x 2160 monitor
            // at 200% gives 1920 / 1920 = 1.
            var scaleWidth = pCurrentScreen.Bounds.Width / m.M11 / MainWindow.DESIGN_WIDTH;
            var scaleHeight = pCurrentScreen.Bounds.Height / m.M22 / MainWindow.DESIGN_HEIGHT;

            // The smaller ratio keeps the whole layout on screen: a 1920 x 1200 monitor at 100%
            // gives min(1, 1.11) = 1.
            return Math.Min(scaleWidth, scaleHeight);
        }

        public static Rect GetScreenRectByWindow(Window p_win, bool p_bBaseOnDPI = true)
        {
            // A null window yields the 1920 x 1080 design area at the origin.
            if (p_win == null)
                return new Rect(0, 0, MainWindow.DESIGN_WIDTH, MainWindow.DESIGN_HEIGHT);

            Screen pCurrentScreen = Screen.FromHandle(new WindowInteropHelper(p_win).Handle);
            if (p_bBaseOnDPI)
            {
                Screen pPrimaryScreen = Screen.PrimaryScreen;
                Rect pScreenRect = new Rect();
                double fDpiX = 1;
                double fDpiY = 1;
                {
                    // The vertical factor is used for both axes.
                    fDpiX = Utility.GetDpiSetting(p_win);
                    fDpiY = fDpiX;

                    if (pCurrentScreen.Equals(pPrimaryScreen))
                        pScreenRect.X = pScreenRect.Y = 0;
                    else
                    {
                        // A secondary monitor keeps its offset, scaled and truncated: one at left
                        // 1920 at 125% starts at 1536.
                        pScreenRect.X = (int)(pCurrentScreen.Bounds.Left / fDpiX);
                        pScreenRect.Y = (int)(pCurrentScreen.Bounds.Top / fDpiY);
                    }

                    pScreenRect.Width = (int)(pCurrentScreen.Bounds.Width / fDpiX);
                    pScreenRect.Height = (int)(pCurrentScreen.Bounds.Height / fDpiY);
                }
                return pScreenRect;
            }
            return new Rect(pCurrentScreen.Bounds.Left, pCurrentScreen.Bounds.Top,
                pCurrentScreen.Bounds.Width, pCurrentScreen.Bounds.Height);
        }

        static public double GetDpiSetting(Visual visual)
        {
            Matrix m;
            PresentationSource source = PresentationSource.FromVisual(visual);

            if (source != null)
            {
                m = source.CompositionTarget.TransformToDevice;
            }
            else
            {
                using (HwndSource src = new HwndSource(new HwndSourceParameters()))
                {
                    m = src.CompositionTarget.TransformToDevice;
                }
            }

            // M22 is the vertical DPI factor, for example 1.25 at 120 DPI.
            return m.M22;
        }

        static public string StringFromTable(string p_sKey)
        {
            if (m_RM == null)
            {
                // Created on the first lookup and reused afterwards.
                m_RM = new ResourceManager("DisplayWPF.Cultures.Language", Assembly.GetExecutingAssembly());
            }
            // A missing key gives null, which becomes an empty string, so callers never get null.
            return m_RM.GetString(p_sKey, CultureManager.UICulture) ?? string.Empty;
        }
    }
}
