// Stand-in for the robot controller itself: a virtual controller working on a folder of this machine.
// The folder (named by TPS_VC_DIR) holds controller.xml, pendant.xml and the storage folders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using DRAVEVIO.Robotics.Tps.Base;

namespace DRAVEVIO.Robotics.Dcl
{
    internal sealed class VirtualController
    {
        static readonly object _sync = new object();
        static VirtualController _current;

        readonly Dictionary<MastershipResource, Controller> _masters = new Dictionary<MastershipResource, Controller>();
        EventHandler _changed;
        Timer _poll;
        string _lastText;
        int _polling;
        bool _backupRunning;

        /// <summary>The controller of the folder TPS_VC_DIR names now.</summary>
        public static VirtualController Current
        {
            get
            {
                string folder = PendantSettings.Folder;
                lock (_sync)
                {
                    // A changed TPS_VC_DIR gives a new controller, and the old one's timer is
                    // disposed, but its handlers, mastership holders and backup flag stay with the
                    // old instance.
                    if (_current == null || _current.Folder != folder)
                    {
                        if (_current != null && _current._poll != null)
                        {
                            _current._poll.Dispose();
                        }
                        _current = new VirtualController(folder);
                    }
                    return _current;
                }
            }
        }

        VirtualController(string folder)
        {
            Folder = folder;
            Directory.CreateDirectory(EnvPath("HOME"));
            Directory.CreateDirectory(EnvPath("TEMP"));
            Directory.CreateDirectory(Path.Combine(folder, "temp"));
        }

        public string Folder { get; private set; }

        /// <summary>Set once a restore has been done: the controller restarts.</summary>
        public bool Restarted { get; private set; }

        string SettingsFile
        {
            get { return Path.Combine(Folder, "controller.xml"); }
        }

        public XElement Load()
        {
            return XElement.Load(SettingsFile);
        }

        public void Save(XElement settings)
        {
            lock (_sync)
            {
                settings.Save(SettingsFile);
            }
        }

        public string this[string attribute]
        {
            get { return (string)Load().Attribute(attribute) ?? string.Empty; }
        }

        public bool BackupInProgress
        {
            get { return _backupRunning || this["backupByOtherClient"] == "1"; }
        }

        /// <summary>An environment variable as a folder of this machine, or null.</summary>
        public string EnvPath(string name)
        {
            XElement env = Load().Element("Env");
            string value = env == null ? null : (string)env.Attribute(name);
            return value == null ? null : Path.GetFullPath(Path.Combine(Folder, value));
        }

        /// <summary>Drops the ctrl: prefix; /USB… paths lie in the pendant's USB folder.</summary>
        public static string Resolve(string path)
        {
            if (path.StartsWith("ctrl:"))
            {
                path = path.Substring(5);
            }
            if (path.StartsWith("/USB"))
            {
                path = PendantSettings.UsbFolder + path;
            }
            return path;
        }

        /// <summary>Raised from a timer thread when controller.xml changes.</summary>
        public event EventHandler SettingsChanged
        {
            add
            {
                lock (_sync)
                {
                    if (_poll == null)
                    {
                        // Polling starts with the first subscriber and compares the whole file
                        // text every 200 ms, and removing the last handler leaves the timer
                        // running.
                        _lastText = File.ReadAllText(SettingsFile);
                        _poll = new Timer(Poll, null, 200, 200);
                    }
                    _changed += value;
                }
            }
            remove
            {
                lock (_sync)
                {
                    _changed -= value;
                }
            }
        }

        void Poll(object state)
        {
            // This skips a tick while the previous one is still running, and an IOException drops
            // that tick so the next one tries again.
            if (Interlocked.Exchange(ref _polling, 1) == 1)
            {
                return;
            }
            try
            {
                string text = File.ReadAllText(SettingsFile);
                if (text != _lastText)
                {
                    _lastText = text;
                    EventHandler handlers = _changed;
                    if (handlers != null)
                    {
                        handlers(this, EventArgs.Empty);
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                _polling = 0;
            }
        }

        public void RequestMaster(Controller client, MastershipResource resource)
        {
            lock (_sync)
            {
                Controller holder;
                // Any non-empty masterHeldBy value rejects every request, and a client that
                // already holds the resource may request it again.
                if (this["masterHeldBy"].Length > 0 || (_masters.TryGetValue(resource, out holder) && holder != client))
                {
                    throw new GeneralException(ReturnCodeRobAPI.E_MASTER_REJECT);
                }
                _masters[resource] = client;
            }
        }

        public void ReleaseMaster(Controller client, MastershipResource resource)
        {
            lock (_sync)
            {
                Controller holder;
                if (_masters.TryGetValue(resource, out holder) && holder == client)
                {
                    _masters.Remove(resource);
                }
            }
        }

        /// <summary>Writes the backup on a background thread, then calls finished with the outcome.</summary>
        public void Backup(string path, Action<bool> finished)
        {
            lock (_sync)
            {
                if (BackupInProgress)
                {
                    throw new GeneralException(ReturnCodeRobAPI.E_BACKUP_IN_PROGRESS);
                }
                _backupRunning = true;
            }
            string target = Resolve(path);
            Thread worker = new Thread(() =>
            {
                bool ok = true;
                try
                {
                    XElement settings = Load();
                    string name = (string)settings.Attribute("systemName");
                    string id = (string)settings.Attribute("systemId");
                    Directory.CreateDirectory(Path.Combine(target, "BACKINFO"));
                    File.WriteAllText(Path.Combine(target, "BACKINFO", "backinfo.txt"), string.Format("SystemName={0}\nSystemID={1}\n", name, id));
                    new XElement("System", new XAttribute("name", name), new XAttribute("id", id)).Save(Path.Combine(target, "system.xml"));
                    settings.Save(Path.Combine(target, "controller.xml"));
                    CopyDirectory(EnvPath("HOME"), Path.Combine(target, "HOME"));
                }
                catch (Exception e)
                {
                    ExceptionHelp.HandleException(this, "Backup", e);
                    ok = false;
                }
                _backupRunning = false;
                finished(ok);
            });
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>Validates the backup folder; unless check is set, restores it and restarts.</summary>
        public void Restore(bool check, string path, RestoreIncludeControllerSettings controllerSettings, RestoreIgnore ignore, bool removeSource)
        {
            string source = Resolve(path);
            if (!Directory.Exists(source))
            {
                throw new GeneralException(ReturnCodeRobAPI.E_RESTORE_DIR_NOT_EXIST);
            }
            string info = Path.Combine(source, "BACKINFO", "backinfo.txt");
            if (!File.Exists(info))
            {
                throw new GeneralException(ReturnCodeRobAPI.E_RESTORE_DIR_NOT_COMPLETE);
            }
            XElement settings = Load();
            string id = File.ReadAllLines(info).Where(l => l.StartsWith("SystemID=")).Select(l => l.Substring(9)).FirstOrDefault();
            // A backinfo.txt without a SystemID line gives null here, which counts as a mismatch
            // unless SystemID is ignored.
            if (id != (string)settings.Attribute("systemId") && (ignore & RestoreIgnore.SystemID) == 0)
            {
                throw new GeneralException(ReturnCodeRobAPI.E_SYSTEM_ID_MISMATCH);
            }
            if (check)
            {
                return;
            }
            string home = EnvPath("HOME");
            Directory.Delete(home, true);
            // HOME is deleted first, so a backup without a HOME folder leaves an empty HOME,
            // because CopyDirectory creates the target before checking the source.
            CopyDirectory(Path.Combine(source, "HOME"), home);
            if (controllerSettings == RestoreIncludeControllerSettings.Default)
            {
                settings.Element("CONFIG").ReplaceWith(XElement.Load(Path.Combine(source, "controller.xml")).Element("CONFIG"));
                Save(settings);
            }
            if (removeSource)
            {
                Directory.Delete(source, true);
            }
            Restarted = true;
        }

        public static void CopyDirectory(string source, string target)
        {
            Directory.CreateDirectory(target);
            if (!Directory.Exists(source))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }
            foreach (string dir in Directory.GetDirectories(source))
            {
                CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)));
            }
        }
    }
}
