// Stand-in for the pendant's resource services: string tables (<assembly>.strings, KEY=text per line)
// and images beside the loaded assemblies, and the pendant's fonts.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using DRAVEVIO.Robotics.TpsResServer;

namespace DRAVEVIO.Robotics.TpsResServer
{
    public static class ResourceServer
    {
        static readonly Dictionary<string, string> _strings = new Dictionary<string, string>();
        static readonly Dictionary<string, Image> _images = new Dictionary<string, Image>();
        static readonly HashSet<string> _tablesRead = new HashSet<string>();

        /// <summary>Where the loaded assemblies were loaded from (not their shadow copies).</summary>
        static IEnumerable<string> AssemblyFiles
        {
            get
            {
                return AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.CodeBase.StartsWith("file:")).Select(a => new Uri(a.CodeBase).LocalPath);
            }
        }

        /// <summary>The text of a key, or the empty string when no table has it.</summary>
        public static string GetString(string key)
        {
            lock (_strings)
            {
                foreach (string table in AssemblyFiles.Select(f => Path.ChangeExtension(f, ".strings")).Where(File.Exists))
                {
                    if (_tablesRead.Add(table))
                    {
                        foreach (string line in File.ReadAllLines(table).Where(l => l.Contains("=") && !l.StartsWith("#")))
                        {
                            int split = line.IndexOf('=');
                            _strings[line.Substring(0, split).Trim()] = line.Substring(split + 1);
                        }
                    }
                }
                string text;
                // Each table file is parsed once, but the loop runs on every call, so an assembly
                // loaded later has its table read on the next lookup.
                return _strings.TryGetValue(key, out text) ? text : string.Empty;
            }
        }

        /// <summary>The image file of that name beside a loaded assembly, or null.</summary>
        public static Image GetImage(string name)
        {
            lock (_images)
            {
                Image image;
                if (!_images.TryGetValue(name, out image))
                {
                    string file = AssemblyFiles.Select(f => Path.Combine(Path.GetDirectoryName(f), name)).FirstOrDefault(File.Exists);
                    // A missing image is cached as null, so a file added later under that name is
                    // not picked up.
                    image = file == null ? null : new Bitmap(file);
                    _images[name] = image;
                }
                return image;
            }
        }
    }
}

namespace DRAVEVIO.Robotics.Tps.Resources
{
    public class TpsResourceManager
    {
        public string GetString(string key)
        {
            return ResourceServer.GetString(key);
        }

        public Image GetImage(string name)
        {
            return ResourceServer.GetImage(name);
        }
    }

    public static class TpsFont
    {
        public static readonly Font Font10b = new Font(FontFamily.GenericSansSerif, 10f, FontStyle.Bold);
        public static readonly Font Font12b = new Font(FontFamily.GenericSansSerif, 12f, FontStyle.Bold);
        public static readonly Font Font13 = new Font(FontFamily.GenericSansSerif, 13f);
        public static readonly Font Font13b = new Font(FontFamily.GenericSansSerif, 13f, FontStyle.Bold);
        public static readonly Font Font14 = new Font(FontFamily.GenericSansSerif, 14f);
        public static readonly Font Font14b = new Font(FontFamily.GenericSansSerif, 14f, FontStyle.Bold);
    }
}
