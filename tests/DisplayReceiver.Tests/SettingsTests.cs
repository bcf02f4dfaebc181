/*
 * Checks DisplayConfig's reading of Updater.ini and DeviceInfoHelper's file round trip. The
 * collection definition turns off parallel runs for every class tagged "Updater.ini", because
 * those classes rewrite the same file and share the DisplayConfig singleton.
 */
using System;
using System.IO;
using DisplayDesktopApp;
using Xunit;

namespace DisplayReceiver.Tests
{
    [CollectionDefinition("Updater.ini", DisableParallelization = true)]
    public class UpdaterIniCollection
    {
    }

    [Collection("Updater.ini")]
    public class SettingsTests
    {
        [Fact]
        public void UpdaterIniSetsEnvironmentAndServer()
        {
            var ini = Path.Combine(AppContext.BaseDirectory, "Updater.ini");
            var config = DisplayConfig.Instance;
            File.Delete(ini);
            config.UpdateDeployEnvironmentByUpdaterINI();
            // With no file the environment falls back to Production.
            Assert.Equal(DisplayConfig.DeployEnvironment.Production, config.Environment);

            File.WriteAllText(ini, "[Updater]\nEnvironment=Staging\n");
            config.UpdateDeployEnvironmentByUpdaterINI();
            // A file naming Staging in this form still leaves Production.
            Assert.Equal(DisplayConfig.DeployEnvironment.Production, config.Environment);

            // Spaces around '=' are accepted, and the same file can also set the signaling server.
            File.WriteAllText(ini, "Environment = PPE\nSignalingServer=tcp://localhost:7100\n");
            config.UpdateDeployEnvironmentByUpdaterINI();
            Assert.Equal(DisplayConfig.DeployEnvironment.PPE, config.Environment);
            Assert.Equal("tcp://localhost:7100", config.SignalingServer);

            // Puts Production back, because the singleton keeps its setting for later tests.
            File.WriteAllText(ini, "Environment=Production\n");
            config.UpdateDeployEnvironmentByUpdaterINI();
        }

        [Fact]
        public void DeviceInfoReadsBackWholeAndSurvivesBadFiles()
        {
            var path = Path.GetTempFileName();
            var saved = new DeviceInfo
            {
                DeviceId = DeviceInfoHelper.GenerateDeviceId(), DisplayCode = "123456789", m_bEULAAccepted = true,
                m_bHideDisplayCode = true, m_sAppVersion = "1.2.3.4", m_sLanguageCode = "zh"
            };
            Assert.True(DeviceInfoHelper.SaveToFile(path, saved));
            var loaded = new DeviceInfo();
            Assert.True(DeviceInfoHelper.LoadFromFile(path, ref loaded));
            var copy = new DeviceInfo();
            // CopyTo is included, so the comparison also checks that every saved field is copied.
            loaded.CopyTo(copy);
            Assert.Equivalent(saved, copy);
            // The generated id is a lowercase GUID, an underscore and 13 digits.
            Assert.Matches("^[0-9a-f-]{36}_[0-9]{13}$", copy.DeviceId);

            File.WriteAllText(path, "{ broken");
            Assert.False(DeviceInfoHelper.LoadFromFile(path, ref loaded));
            File.Delete(path);
            Assert.False(DeviceInfoHelper.LoadFromFile(path, ref loaded));
            // Both failed loads return false and leave the previous contents of loaded in place.
            Assert.Equal("zh", loaded.m_sLanguageCode);
        }
    }
}
