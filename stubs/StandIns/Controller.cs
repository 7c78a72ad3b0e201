// Stand-in for the controller API's Controller class and its event and value types; the work is
// done by the virtual controller (VirtualController.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace DRAVEVIO.Robotics.Dcl
{
    public enum StorageDeviceType { FIXED, REMOVABLE, USB, PCMCIA }

    public enum MastershipResource { Pc, Rapid }

    public enum RestoreInclude { Default, Configuration, Modules }

    [Flags]
    public enum RestoreIgnore { None = 0, SystemID = 1, TemplateID = 2, Default = SystemID | TemplateID }

    public enum RestoreIncludeControllerSettings { None, Default }

    public enum ConnectionStatus { ONLINE, OFFLINE }

    public class StorageDeviceInfo
    {
        public StorageDeviceInfo(string name, StorageDeviceType type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; private set; }

        public StorageDeviceType Type { get; private set; }
    }

    /// <summary>A UAS right the logged-in user holds.</summary>
    public class Grant
    {
        public Grant(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public delegate void BackupEventHandler(object sender, BackupEventArgs e);

    public class BackupEventArgs : EventArgs
    {
        public BackupEventArgs(bool succeeded)
        {
            Succeeded = succeeded;
        }

        public bool Succeeded { get; private set; }
    }

    public delegate void ConnectionHandler(object sender, ConnectionArgs args);

    public class ConnectionArgs : EventArgs
    {
        public ConnectionArgs(ConnectionStatus status)
        {
            Status = status;
        }

        public ConnectionStatus Status { get; private set; }
    }

    /// <summary>One client's connection to the controller.</summary>
    public class Controller : IDisposable
    {
        public enum StateType { Normal, Restore }

        public enum OperatingModeType { Auto, ManualReducedSpeed, ManualFullSpeed }

        readonly VirtualController _vc = VirtualController.Current;

        public static string ControllerUrl
        {
            get { return "ctrl://local"; }
        }

        public event BackupEventHandler BackupFinished;

        /// <summary>After a restore the controller restarts: a handler added later still hears it go offline.</summary>
        public event ConnectionHandler NetConnection
        {
            add
            {
                if (_vc.Restarted)
                {
                    ThreadPool.QueueUserWorkItem(s => value(this, new ConnectionArgs(ConnectionStatus.OFFLINE)));
                }
            }
            remove
            {
            }
        }

        public StateType State
        {
            get { return (StateType)Enum.Parse(typeof(StateType), _vc["state"]); }
        }

        public OperatingModeType OperatingMode
        {
            get { return (OperatingModeType)Enum.Parse(typeof(OperatingModeType), _vc["operatingMode"]); }
        }

        public bool BackupInProgress
        {
            get { return _vc.BackupInProgress; }
        }

        public string SystemName
        {
            get { return _vc["systemName"]; }
        }

        public DateTime Time
        {
            get { return DateTime.Now; }
        }

        public List<StorageDeviceInfo> GetStorageDevices()
        {
            return new List<StorageDeviceInfo> { new StorageDeviceInfo(_vc.Folder, StorageDeviceType.FIXED) };
        }

        /// <summary>The right when the user holds it, else null; read afresh on each call.</summary>
        public Grant CheckUASRights(string name)
        {
            return _vc.Load().Elements("Grant").Any(g => (string)g.Attribute("name") == name) ? new Grant(name) : null;
        }

        public void GetEnvVariable(string name, ref string value)
        {
            value = _vc.EnvPath(name) ?? value;
        }

        public void RequestMaster(MastershipResource resource)
        {
            _vc.RequestMaster(this, resource);
        }

        public void ReleaseMaster(MastershipResource resource)
        {
            _vc.ReleaseMaster(this, resource);
        }

        public void Backup(string path)
        {
            _vc.Backup(path, ok =>
            {
                BackupEventHandler handlers = BackupFinished;
                if (handlers != null)
                {
                    handlers(this, new BackupEventArgs(ok));
                }
            });
        }

        public void Restore(bool check, string path, RestoreInclude include, RestoreIncludeControllerSettings controllerSettings, RestoreIgnore ignore, bool removeSource)
        {
            _vc.Restore(check, path, controllerSettings, ignore, removeSource);
        }

        public void Dispose()
        {
            _vc.ReleaseMaster(this, MastershipResource.Pc);
            _vc.ReleaseMaster(this, MastershipResource.Rapid);
        }
    }
}
