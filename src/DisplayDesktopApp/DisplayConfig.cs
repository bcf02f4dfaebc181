/*
 * The program's deployment settings: which environment it runs in and the signaling server that
 * DisplayFlow connects to. UpdateDeployEnvironmentByUpdaterINI reads them from the Updater.ini
 * beside the program ("Environment=" and "SignalingServer=" lines); without the file, or with an
 * unknown environment, the environment stays as it was, Production at first.
 */
using System;
using System.IO;

namespace DisplayDesktopApp
{
    public class DisplayConfig
    {
        public enum DeployEnvironment { Production, PPE, Development }

        public static DisplayConfig Instance { get; } = new DisplayConfig();

        public DeployEnvironment Environment { get; private set; } = DeployEnvironment.Production;
        public string SignalingServer { get; private set; } = "";

        public void UpdateDeployEnvironmentByUpdaterINI()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Updater.ini");
            if (!File.Exists(path))
                return;

            foreach (var line in File.ReadAllLines(path))
            {
                var pair = line.Split('=', 2);
                if (pair.Length != 2)
                    continue;
                var value = pair[1].Trim();
                if (pair[0].Trim() == "Environment" && Enum.TryParse(value, out DeployEnvironment environment))
                    Environment = environment;
                else if (pair[0].Trim() == "SignalingServer")
                    SignalingServer = value;
            }
        }
    }
}
