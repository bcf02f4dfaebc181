/*
 * Keeps a registry of DisplayHostService instances keyed by a fresh GUID string and creates each
 * one with the currently configured executable path and console flag. Callers can look instances
 * up, find their key, list them, and remove them, optionally shutting them down. The key is also
 * the instance's Name and so its pipe name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DisplayWrapper
{
    public class DisplayHostServiceMgr : IDisplayHostServiceMgr
    {
        public DisplayHostServiceMgr()
        {
        }

        /// <summary>
        /// Lookups by service compare references, not contents.
        /// </summary>
        private Dictionary<string, DisplayHostService> _hostServiceDict = new Dictionary<string, DisplayHostService>();
        private string _displayHostExePath = "DisplayHost.exe";
        private bool _showConsole = false;

        public void SetDisplayHostExePath(string path)
        {
            _displayHostExePath = path;
        }

        public string GetDisplayHostExePath()
        {
            return _displayHostExePath;
        }

        public void SetShowConsole(bool show)
        {
            _showConsole = show;
        }

        public bool GetShowConsole()
        {
            return _showConsole;
        }

        /// <summary>
        /// Defaults to out-of-process mode and discards the key.
        /// </summary>
        public IDisplayHostService StartDisplayHostService(IDisplayHostCallback callback)
        {
            return StartDisplayHostService(callback, true, out _);
        }

        public IDisplayHostService StartDisplayHostService(IDisplayHostCallback callback, bool oop)
        {
            return StartDisplayHostService(callback, oop, out _);
        }

        /// <summary>
        /// The host is registered before Startup and returned whatever Startup gives, so a failed
        /// start still leaves an entry under key. The path and console settings are copied at
        /// creation, so later setter calls affect only new hosts.
        /// </summary>
        public IDisplayHostService StartDisplayHostService(IDisplayHostCallback callback, bool oop, out string key)
        {
            key = GenerateUniqueId();

            DisplayHostService host = new DisplayHostService(callback, key, _showConsole);
            host.DisplayHostExePath = _displayHostExePath; 
            _hostServiceDict.Add(key, host);

            host.Startup(oop);

            return host;
        }

        public IDisplayHostService GetDisplayHostService(string key)
        {
            DisplayHostService host;
            if (!_hostServiceDict.TryGetValue(key, out host))
                return null;
            return host;
        }

        /// <summary>
        /// First throws when no entry holds this exact instance, and that case becomes false with
        /// an empty key.
        /// </summary>
        public bool GetDisplayHostServiceKey(IDisplayHostService host, out string key)
        {
            try
            {
                key = _hostServiceDict.First(x => x.Value == host).Key;
            }
            catch (Exception)
            {
                key = "";
                return false; 
            }
            return true;
        }

        /// <summary>
        /// Returns a new list, so later registry changes do not alter it; GetDisplayHostServices
        /// does the same.
        /// </summary>
        public IList<string> GetDisplayHostServiceKeys()
        {
            return _hostServiceDict.Keys.ToList<string>();
        }

        public IList<IDisplayHostService> GetDisplayHostServices()
        {
            List<IDisplayHostService> hosts = new List<IDisplayHostService>();
            foreach (var v in _hostServiceDict.Values)
                hosts.Add(v);
            return hosts;
        }

        /// <summary>
        /// The entry is removed before any shutdown; with shutdown false the service is only
        /// forgotten and keeps running.
        /// </summary>
        public void CloseDisplayHostService(string key, bool shutdown)
        {
            DisplayHostService host;
            if (!_hostServiceDict.TryGetValue(key, out host))
                return;
            _hostServiceDict.Remove(key);

            if (!shutdown)
                return;

            host.Shutdown();
        }

        /// <summary>
        /// With no match, FirstOrDefault gives a default pair whose key is null. The null-key
        /// lookup then throws and the catch turns the call into a no-op. Exceptions from Shutdown
        /// are swallowed the same way.
        /// </summary>
        public void CloseDisplayHostService(IDisplayHostService host, bool shutdown)
        {
            try
            {
                var key = _hostServiceDict.FirstOrDefault(x => x.Value == host).Key;
                CloseDisplayHostService(key, shutdown);
            }
            catch (Exception)
            {
            }
        }

        private string GenerateUniqueId()
        {
            return Guid.NewGuid().ToString();
        }
    }
}
