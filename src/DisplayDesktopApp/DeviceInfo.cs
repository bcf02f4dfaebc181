/*
 * Holds a device's identity and settings as public fields and stores them as JSON in a per-user
 * application data file. GetDefaultPath gives the file location and creates its folder on first
 * use. LoadFromFile and SaveToFile return false on failure rather than throwing. CopyTo lets an
 * existing instance take loaded values without swapping the reference.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace DisplayDesktopApp
{
    public class DeviceInfo
    {
        public string DeviceId;
        public string DisplayCode;
        public bool m_bEULAAccepted;
        public bool m_bHideDisplayCode;
        public string m_sAppVersion;
        public string m_sLanguageCode;

        /// <summary>
        /// Overwrites all six fields of dest, so dest must not be null.
        /// </summary>
        public void CopyTo(DeviceInfo dest)
        {
            dest.DeviceId = this.DeviceId;
            dest.DisplayCode = this.DisplayCode;
            dest.m_bEULAAccepted = this.m_bEULAAccepted;
            dest.m_bHideDisplayCode = this.m_bHideDisplayCode;
            dest.m_sAppVersion = this.m_sAppVersion;
            dest.m_sLanguageCode = this.m_sLanguageCode;
        }
    }

    class DeviceInfoHelper
    {
        public static string GetDefaultPath()
        {
            var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "myViewBoard Display");
            if (!Directory.Exists(dataFolder))
            {
                Directory.CreateDirectory(dataFolder);
            }
            return Path.Combine(dataFolder, "device.json");
        }

        /// <summary>
        /// On any read or parse failure, deviceInfo keeps its earlier value; on success, it is
        /// replaced by the deserialized object.
        /// </summary>
        public static bool LoadFromFile(string path, ref DeviceInfo deviceInfo)
        {
            try
            {
                string json = File.ReadAllText(path);
                deviceInfo = JsonConvert.DeserializeObject<DeviceInfo>(json);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool SaveToFile(string path, DeviceInfo deviceInfo)
        {
            try
            {
                string json = JsonConvert.SerializeObject(deviceInfo);
                File.WriteAllText(path, json);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Joins a random GUID and the current UTC Unix time in milliseconds with an underscore,
        /// which gives a 36-character GUID followed by a 13-digit number.
        /// </summary>
        public static string GenerateDeviceId()
        {
            string guid = Guid.NewGuid().ToString();
            long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return $"{guid}_{timestamp}";
        }
    }
}
