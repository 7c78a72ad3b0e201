// Stand-in for the controller API's configuration access: values of the CONFIG element in the
// virtual controller's controller.xml, addressed as <ControllerUrl>/CONFIG/<domain>/<type>/<instance>/<attribute>.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace DRAVEVIO.Robotics.Dcl.Cfg
{
    public class Cfg : IDisposable
    {
        readonly VirtualController _vc = VirtualController.Current;

        public void ReadData(string url, out string data)
        {
            XElement instance;
            string attribute = Locate(_vc.Load(), url, false, out instance);
            XAttribute value = instance == null ? null : instance.Attribute(attribute);
            if (value == null)
            {
                ExceptionHelp.GenerateException(this, "ReadData", new KeyNotFoundException("No configuration value at " + url));
            }
            data = value.Value;
        }

        public void WriteData(string url, string data)
        {
            XElement settings = _vc.Load();
            XElement instance;
            string attribute = Locate(settings, url, true, out instance);
            instance.SetAttributeValue(attribute, data);
            _vc.Save(settings);
        }

        public void Dispose()
        {
        }

        /// <summary>Walks the url's segments below the settings root; the last one names the attribute.</summary>
        static string Locate(XElement root, string url, bool create, out XElement instance)
        {
            string prefix = Controller.ControllerUrl + "/";
            if (!url.StartsWith(prefix))
            {
                throw new ArgumentException("Not a configuration url: " + url);
            }
            string[] segments = url.Substring(prefix.Length).Split('/');
            instance = root;
            for (int i = 0; i < segments.Length - 1 && instance != null; i++)
            {
                XElement next = instance.Element(segments[i]);
                if (next == null && create)
                {
                    next = new XElement(segments[i]);
                    instance.Add(next);
                }
                instance = next;
            }
            return segments[segments.Length - 1];
        }
    }
}
