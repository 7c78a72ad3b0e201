using System;
using DRAVEVIO.Robotics.Dcl;

namespace DRAVEVIO.Robotics.Tps.Views
{
    #region Mode Manager class

    /// <summary>
    /// Holds the current and previous screen mode and notifies ModeChange listeners after every set
    /// of Mode.
    /// </summary>
    internal class ModeManager
    {
        /// <summary>
        /// gui modes
        /// </summary>
        public enum GuiModes
        {
            /// <summary>
            /// contains WELCOME
            /// </summary>
            Welcome,
            /// <summary>
            /// contains BACKUP
            /// </summary>                    
            Backup,
            /// <summary>
            /// contains RESTORE
            /// </summary>
            Restore,
            /// <summary>
            /// contains BACKUP_IN_PROGRESS
            /// </summary>
            BackupInProgress,
            /// <summary>
            /// contains RESTORE_ADVANCED
            /// </summary>
            RestoreAdvanced,
            /// <summary>
            /// contains UNKNOWN
            /// </summary>
            Unknown,
            /// <summary>
            /// contains RESTORE_IN_PROGRESS
            /// </summary>
            RestoreInProgress,
            /// <summary>
            /// contains PREPARE_RESTORE_FROM_USB
            /// </summary>
            PrepareRestoreFromUSB
        };

        // store the current mode
        private GuiModes _curmode;
        
        // store the previous mode
        private GuiModes _prevmode = GuiModes.Unknown;
                   
        // System.EventHandler used to notify subscribers of mode changes      
        private EventHandler _ModeChangeSubscribers;

        #region construction 
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="initMode"></param>
        public ModeManager(ModeManager.GuiModes initMode)
        {          
            _curmode = initMode;         
        }
        #endregion

        /// <summary>
        /// Gets and sets the current mode
        /// </summary>
        public ModeManager.GuiModes Mode
        {
            get { return _curmode; }
            set 
            {
                try
                {
                    // Setting the same mode again still shifts it into the previous mode and
                    // raises ModeChange, so after two equal sets the current and previous mode
                    // match.
                    _prevmode = _curmode; // store the current mode before we overwrite it
                    _curmode = value;
                    // Listeners run synchronously inside the setter; an exception from any of them
                    // goes to ExceptionHelp and the later delegates in the chain are not called,
                    // although the new mode is already stored.
                    if (_ModeChangeSubscribers != null)     // Fire the event if there are any subscribers
                        _ModeChangeSubscribers(this, new EventArgs());
                }
                catch (Exception e)
                {
                    ExceptionHelp.GenerateException(this, "Mode", e);
                }
            }
        }

        /// <summary>
        /// get the mode that was current before the current one
        /// </summary>
        public ModeManager.GuiModes PreviousMode
        {
            // Stays Unknown until the first set of Mode, even when the constructor was given
            // another mode.
            get { return _prevmode; }
        }
                    
        /// <summary>
        /// Called if somebody wants to subscribe for the ModeChange event
        /// </summary>
        public event EventHandler ModeChange
        {
            add 
            {
                try
                {
                    // The handler is added before the first call, so if that call throws it still
                    // stays subscribed.
                    _ModeChangeSubscribers += value;                  
                    // A new subscriber is called at once so it can set itself up from the current
                    // Mode and PreviousMode without waiting for the next change. Adding the same
                    // handler twice makes it run twice on every later change.
                    value(this, new EventArgs()); // Call new subscriber with old mode too to initialize it
                }
                catch (Exception e)
                {
                    ExceptionHelp.GenerateException(this, "ModeChange", e);
                }
            }
            // Removing a handler that was never added leaves the subscriber list unchanged.
            remove { this._ModeChangeSubscribers -= value; }
        }    

     
    }

    #endregion
}
