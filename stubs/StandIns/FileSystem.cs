// Stand-in for the controller API's file system, on the virtual controller's folders.
using System;
using System.IO;
using System.Linq;

namespace DRAVEVIO.Robotics.Dcl
{
    public class DclFileInfo
    {
        public DclFileInfo(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class FileSystem : IDisposable
    {
        string _current = "ctrl:" + VirtualController.Current.EnvPath("HOME");

        /// <summary>Controller paths come back in their ctrl: form, /USB… paths as they were set.</summary>
        public string CurrentDirectory
        {
            get { return _current.StartsWith("/USB") || _current.StartsWith("ctrl:") ? _current : "ctrl:" + _current; }
            set { _current = value; }
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(VirtualController.Resolve(path));
        }

        public bool FileExists(string path)
        {
            return File.Exists(VirtualController.Resolve(path));
        }

        /// <summary>Lists the current directory, "." and ".." first.</summary>
        public void GetFiles(string pattern, out DclFileInfo[] files)
        {
            string dir = VirtualController.Resolve(_current);
            if (!Directory.Exists(dir))
            {
                throw new GeneralException(ReturnCodeRobAPI.E_FS_REMOTE_ERROR, "No such folder: " + dir);
            }
            files = new[] { ".", ".." }.Concat(Directory.GetFileSystemEntries(dir, pattern.Length == 0 ? "*" : pattern).Select(Path.GetFileName))
                .Select(n => new DclFileInfo(n)).ToArray();
        }

        public void CreateDirectory(string path)
        {
            Io(() => Directory.CreateDirectory(VirtualController.Resolve(path)));
        }

        public void CopyDirectory(string source, string target)
        {
            string from = VirtualController.Resolve(source);
            if (!Directory.Exists(from))
            {
                throw new GeneralException(ReturnCodeRobAPI.E_FS_REMOTE_ERROR, "No such folder: " + from);
            }
            Io(() => VirtualController.CopyDirectory(from, VirtualController.Resolve(target)));
        }

        /// <summary>Removes an empty folder; one that holds anything throws E_FS_DIRECTORY_NOT_EMPTY.</summary>
        public void RemoveDirectory(string path)
        {
            string dir = VirtualController.Resolve(path);
            if (Directory.Exists(dir) && Directory.EnumerateFileSystemEntries(dir).Any())
            {
                throw new GeneralException(ReturnCodeRobAPI.E_FS_DIRECTORY_NOT_EMPTY);
            }
            Io(() => Directory.Delete(dir));
        }

        public void Dispose()
        {
        }

        static void Io(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new GeneralException((int)ReturnCodeRobAPI.E_FS_REMOTE_ERROR, e.Message, e);
            }
        }
    }
}
