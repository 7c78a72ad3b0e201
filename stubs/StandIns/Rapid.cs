// Stand-in for the controller API's RAPID tasks: the Task elements of the virtual controller's
// controller.xml; a changed execution state there raises ExecutionStateChange.
using System;
using System.Linq;
using System.Xml.Linq;

namespace DRAVEVIO.Robotics.Dcl.Rapid
{
    public enum TaskType { TT_NORMAL, TT_STATIC, TT_SEMISTATIC }

    public enum ExecutionState { E_STOP, E_START }

    public class TaskInfo
    {
        public TaskInfo(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class Rapid : IDisposable
    {
        public TaskInfo[] Tasks
        {
            get { return VirtualController.Current.Load().Elements("Task").Select(t => new TaskInfo((string)t.Attribute("name"))).ToArray(); }
        }

        public void Dispose()
        {
        }
    }

    public class Task : IDisposable
    {
        public delegate void ExecutionStateChangeHandler(object sender, ExecutionStateArgs data);

        public class ExecutionStateArgs : EventArgs
        {
        }

        readonly VirtualController _vc = VirtualController.Current;
        readonly string _name;
        ExecutionState _last;

        public Task(TaskInfo info)
        {
            _name = info.Name;
            _last = ExecutionState;
            _vc.SettingsChanged += OnSettingsChanged;
        }

        public event ExecutionStateChangeHandler ExecutionStateChange;

        public TaskType Type
        {
            get { return (TaskType)Enum.Parse(typeof(TaskType), Read("type")); }
        }

        public ExecutionState ExecutionState
        {
            get { return (ExecutionState)Enum.Parse(typeof(ExecutionState), Read("execution")); }
        }

        public void Dispose()
        {
            _vc.SettingsChanged -= OnSettingsChanged;
        }

        string Read(string attribute)
        {
            return (string)_vc.Load().Elements("Task").First(t => (string)t.Attribute("name") == _name).Attribute(attribute);
        }

        void OnSettingsChanged(object sender, EventArgs e)
        {
            try
            {
                ExecutionState now = ExecutionState;
                ExecutionStateChangeHandler handlers = ExecutionStateChange;
                // A change is reported only when the state differs from the one seen at the
                // previous poll, so a stop and restart between two polls raises nothing, and
                // handlers run on the timer thread.
                if (now != _last && handlers != null)
                {
                    handlers(this, new ExecutionStateArgs());
                }
                _last = now;
            }
            catch (Exception ex)
            {
                ExceptionHelp.HandleException(this, "OnSettingsChanged", ex);
            }
        }
    }
}
