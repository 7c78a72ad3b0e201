// Stand-in for the pendant host's plug-in contract: the attributes it reads, the interfaces a view
// implements, the site it hands in and its message reflector.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace DRAVEVIO.Robotics.Taf.Base
{
    public enum TacContainerType { TASKBAR_BUTTON }

    public enum TacStartPanelItemTag { ITEM_0 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TacAttribute : Attribute
    {
        /// <summary>
        /// Only textKey is kept; container and imagePath are accepted and dropped, so nothing can
        /// read them back from this attribute.
        /// </summary>
        public TacAttribute(TacContainerType container, string textKey, string imagePath)
        {
            TextKey = textKey;
        }

        /// <summary>String table key of the view's taskbar text.</summary>
        public string TextKey { get; private set; }
    }

    /// <summary>Tells the host which assembly and type make the view.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TacStartPanelInfoAttribute : Attribute
    {
        public TacStartPanelInfoAttribute(string textKey, string assemblyName, string typeName)
        {
            AssemblyName = assemblyName;
            TypeName = typeName;
        }

        public string AssemblyName { get; private set; }

        public string TypeName { get; private set; }

        public string ImagePath { get; set; }

        public TacStartPanelItemTag ItemTag { get; set; }

        public bool EnabledInSysFail { get; set; }
    }

    public interface ITacSetup
    {
        bool Install(object tafSite, object initData);

        void Uninstall();
    }

    public interface ITacActivation
    {
        void Activate();

        void Deactivate();
    }

    public interface ITacDialog
    {
        void OpenDialog();

        void CloseDialog(out object dialogResultObject);
    }
}

namespace DRAVEVIO.Robotics.WinCore.TPAppFwk.Base
{
    /// <summary>Where a view's dialogs open: over its container.</summary>
    public struct TacContainerContext
    {
        public Control Container;
    }

    public enum TacDialogStatus { Opened }

    public interface ITafSite
    {
        void GetContainerContext(object tac, out TacContainerContext context);
    }

    public interface ITafTPDialogSite
    {
        void OpenDialog(ref TacContainerContext context, Control dialog, out TacDialogStatus status);

        void CloseDialog(ref TacContainerContext context, Control dialog, out object dialogResult);
    }
}

namespace DRAVEVIO.Robotics.WinCore.TPAppFwkRuntime
{
    public class TafReflectionMessage : EventArgs
    {
        public TafReflectionMessage(string category)
        {
            Category = category;
        }

        public string Category { get; private set; }
    }

    /// <summary>Hands the host's messages to the subscribers of their category, on the subscriber's UI thread.</summary>
    public static class TafReflector
    {
        static readonly List<Tuple<object, EventHandler<TafReflectionMessage>, string[]>> _subscriptions = new List<Tuple<object, EventHandler<TafReflectionMessage>, string[]>>();

        public static void SubscribeCategory(object subscriber, EventHandler<TafReflectionMessage> handler, string[] categories)
        {
            lock (_subscriptions)
            {
                _subscriptions.Add(Tuple.Create(subscriber, handler, categories));
            }
        }

        public static void Publish(TafReflectionMessage message)
        {
            List<Tuple<object, EventHandler<TafReflectionMessage>, string[]>> targets;
            lock (_subscriptions)
            {
                _subscriptions.RemoveAll(s => s.Item1 is Control && ((Control)s.Item1).IsDisposed);
                targets = _subscriptions.Where(s => s.Item3.Contains(message.Category)).ToList();
            }
            foreach (var target in targets)
            {
                Control control = target.Item1 as Control;
                // Subscribers that are not controls, and controls already on their own thread, are
                // called synchronously on the publishing thread; other controls get the message
                // queued with BeginInvoke and may handle it after Publish returns.
                if (control != null && control.InvokeRequired)
                {
                    control.BeginInvoke(target.Item2, control, message);
                }
                else
                {
                    target.Item2(target.Item1, message);
                }
            }
        }
    }
}
