// Stand-in for the teach pendant's application host: finds the view that [TacStartPanelInfo] names,
// installs, activates and shows it, opens its dialogs over it and publishes XML_FILE_CHANGED when
// the pendant's settings file changes; closing the window deactivates, uninstalls and disposes it.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DRAVEVIO.Robotics.Taf.Base;
using DRAVEVIO.Robotics.Tps.Base;
using DRAVEVIO.Robotics.WinCore.TPAppFwk.Base;
using DRAVEVIO.Robotics.WinCore.TPAppFwkRuntime;

namespace TpsHost
{
    public class HostWindow : Form, ITafSite, ITafTPDialogSite
    {
        readonly Timer _watch = new Timer();
        string _pendantText;

        /// <summary>Starts the view found among the assemblies of the plug-in folder.</summary>
        public HostWindow(string pluginFolder)
        {
            TacStartPanelInfoAttribute info = null;
            foreach (string file in Directory.GetFiles(pluginFolder, "*.dll"))
            {
                try
                {
                    info = Assembly.Load(AssemblyName.GetAssemblyName(file)).GetTypes()
                        .Select(t => t.GetCustomAttribute<TacStartPanelInfoAttribute>()).FirstOrDefault(a => a != null);
                }
                catch (Exception)
                {
                }
                if (info != null)
                {
                    break;
                }
            }
            if (info == null)
            {
                throw new InvalidOperationException("No view with [TacStartPanelInfo] in " + pluginFolder);
            }
            Assembly plugin = Assembly.Load(AssemblyName.GetAssemblyName(Path.Combine(pluginFolder, info.AssemblyName)));
            View = (Control)plugin.CreateInstance(info.TypeName);
            ((ITacSetup)View).Install(this, null);
            ((ITacActivation)View).Activate();
            TacAttribute tac = View.GetType().GetCustomAttribute<TacAttribute>();
            Text = tac == null ? info.TypeName : new DRAVEVIO.Robotics.Tps.Resources.TpsResourceManager().GetString(tac.TextKey);
            ClientSize = View.Size;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Controls.Add(View);
            _pendantText = File.ReadAllText(PendantSettings.FilePath);
            _watch.Interval = 200;
            _watch.Tick += WatchPendantSettings;
            _watch.Start();
        }

        public Control View { get; private set; }

        /// <summary>Copies the template of a virtual controller folder to the folder given.</summary>
        public static void LayFolder(string folder)
        {
            string template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "template");
            foreach (string file in Directory.GetFiles(template, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(folder, file.Substring(template.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        public void GetContainerContext(object tac, out TacContainerContext context)
        {
            context = new TacContainerContext { Container = (Control)tac };
        }

        public void OpenDialog(ref TacContainerContext context, Control dialog, out TacDialogStatus status)
        {
            dialog.Bounds = context.Container.Bounds;
            Controls.Add(dialog);
            dialog.BringToFront();
            ((ITacDialog)dialog).OpenDialog();
            status = TacDialogStatus.Opened;
        }

        public void CloseDialog(ref TacContainerContext context, Control dialog, out object dialogResult)
        {
            ((ITacDialog)dialog).CloseDialog(out dialogResult);
            Controls.Remove(dialog);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _watch.Stop();
            ((ITacActivation)View).Deactivate();
            ((ITacSetup)View).Uninstall();
            View.Dispose();
            base.OnFormClosed(e);
        }

        void WatchPendantSettings(object sender, EventArgs e)
        {
            string text;
            try
            {
                text = File.ReadAllText(PendantSettings.FilePath);
            }
            catch (IOException)
            {
                return;
            }
            if (text != _pendantText)
            {
                _pendantText = text;
                TafReflector.Publish(new TafReflectionMessage("XML_FILE_CHANGED"));
            }
        }

        /// <summary>The start: TPS_VC_DIR names the virtual controller folder; without it one is laid in the temp folder.</summary>
        [STAThread]
        static void Main()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TPS_VC_DIR")))
            {
                string folder = Path.Combine(Path.GetTempPath(), "TpsVirtualController");
                if (!Directory.Exists(folder))
                {
                    LayFolder(folder);
                }
                Environment.SetEnvironmentVariable("TPS_VC_DIR", folder);
            }
            Application.Run(new HostWindow(AppDomain.CurrentDomain.BaseDirectory));
        }
    }
}
