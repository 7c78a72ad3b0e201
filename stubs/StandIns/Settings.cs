// Stand-in for the pendant's settings file and its settings classes: pendant.xml in the virtual
// controller's folder (UAS view level, last path, stored default backup/restore path, USB folder).
using System;
using System.IO;
using System.Xml.Linq;
using DRAVEVIO.Robotics.Tps.Base;

namespace DRAVEVIO.Robotics.Tps.Base
{
    /// <summary>The pendant's settings file: attributes of the root's child elements.</summary>
    public static class PendantSettings
    {
        /// <summary>The folder TPS_VC_DIR names: the pendant's and the virtual controller's.</summary>
        public static string Folder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("TPS_VC_DIR");
                if (string.IsNullOrEmpty(folder))
                {
                    throw new InvalidOperationException("TPS_VC_DIR names no virtual controller folder");
                }
                return Path.GetFullPath(folder).TrimEnd('/');
            }
        }

        public static string FilePath
        {
            get { return Path.Combine(Folder, "pendant.xml"); }
        }

        /// <summary>The folder that holds the pendant's USB memory (/USB1 is its subfolder USB1).</summary>
        public static string UsbFolder
        {
            get { return Path.GetFullPath(Path.Combine(Folder, (string)XElement.Load(FilePath).Attribute("usbFolder"))); }
        }

        public static string Get(string section, string attribute)
        {
            XElement element = XElement.Load(FilePath).Element(section);
            return element == null ? string.Empty : (string)element.Attribute(attribute) ?? string.Empty;
        }

        public static void Set(string section, string attribute, string value)
        {
            XElement root = XElement.Load(FilePath);
            if (root.Element(section) == null)
            {
                root.Add(new XElement(section));
            }
            root.Element(section).SetAttributeValue(attribute, value);
            root.Save(FilePath);
        }
    }
}

namespace DRAVEVIO.Robotics.Tps.Settings
{
    public enum UASViewLevelTypes { View, Administrator }

    public class TpsFPSystemSettings
    {
        public TpsFPSystemSettings(string file)
        {
        }

        /// <summary>Read afresh on each call.</summary>
        public string GetProperty(string section, string attribute)
        {
            return PendantSettings.Get(section, attribute);
        }
    }

    public class FPBackRestoreSysSettings : IDisposable
    {
        /// <summary>True, with the path, when the pendant stores a default backup/restore path.</summary>
        public bool UseDefaultPath(ref string path)
        {
            string stored = PendantSettings.Get("BackupRestore", "defaultPath");
            if (stored.Length == 0)
            {
                return false;
            }
            path = stored;
            return true;
        }

        public void SetAndStoreLastPath(string path)
        {
            PendantSettings.Set("BackupRestore", "lastPath", path);
        }

        public void Dispose()
        {
        }
    }

    public class FPDefPathSysSettings : IDisposable
    {
        public void SetAndStoreBackupRestoreDefPath(string path)
        {
            PendantSettings.Set("BackupRestore", "defaultPath", path);
        }

        public void Dispose()
        {
        }
    }
}
