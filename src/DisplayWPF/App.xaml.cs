/*
 * Starts the program: loads the device record from its default path, giving a first run a new
 * saved DeviceId, applies the stored language and shows the main window with a new DisplayFlow.
 */
using System.Globalization;
using System.Windows;
using DisplayDesktopApp;
using Infralution.Localization.Wpf;

namespace DisplayWPF
{
    public partial class App : Application
    {
        private void App_Startup(object sender, StartupEventArgs e)
        {
            var path = DeviceInfoHelper.GetDefaultPath();
            var deviceInfo = new DeviceInfo();
            if (!DeviceInfoHelper.LoadFromFile(path, ref deviceInfo) || string.IsNullOrEmpty(deviceInfo.DeviceId))
            {
                deviceInfo.DeviceId = DeviceInfoHelper.GenerateDeviceId();
                DeviceInfoHelper.SaveToFile(path, deviceInfo);
            }

            if (!string.IsNullOrEmpty(deviceInfo.m_sLanguageCode))
                CultureManager.UICulture = new CultureInfo(deviceInfo.m_sLanguageCode);

            new MainWindow(new DisplayFlow(), deviceInfo).Show();
        }
    }
}
