/*
 * Provides a pendant view that backs up the controller system to a folder and restores it from
 * one. The view is a mode machine: _modeMgr holds the current GuiModes value, each change runs
 * ModeUpdate to swap controls and command-bar items, and MainPanel_Paint draws the heading and
 * text for that mode. A backup starts in ActionItem_Click through CreateBackup and ends in
 * _OnBackupFinished, which moves to the UI thread. A restore goes from ActionItem_Click through a
 * Yes/No box to _OnMessageBoxAnswer, which takes mastership and calls Restore with the include,
 * ignore and controller-settings filters. Default path, name and naming rules come from controller
 * configuration.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Reflection;
using System.IO;
using System.ComponentModel;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Collections.Generic;

using Microsoft.Win32;

using DRAVEVIO.Robotics.GTPU.Windows.Forms;
using DRAVEVIO.Robotics.Taf.Base;
using DRAVEVIO.Robotics.Tps.Resources;
using DRAVEVIO.Robotics.Tps.Windows.Forms;
using DRAVEVIO.Robotics.Tps;
using DRAVEVIO.Robotics.Tps.Controls;
using DRAVEVIO.Robotics.Dcl;
using DRAVEVIO.Robotics.Dcl.Cfg;
using static DRAVEVIO.Robotics.Dcl.Controller;
using DRAVEVIO.Robotics.Dcl.Rapid;
using DRAVEVIO.Robotics.Tps.Settings;
using DRAVEVIO.Robotics.WinCore;
using DRAVEVIO.Robotics.WinCore.TPAppFwk.Base;
using DRAVEVIO.Robotics.WinCore.TPAppFwkRuntime;

namespace DRAVEVIO.Robotics.Tps.Views
{
    /// <summary>
    /// The two attributes register the view with the host framework. The first is for its taskbar
    /// button and the second for its start-panel entry, which names the assembly and class to load
    /// and the resource texts and images to show.
    /// </summary>
    [TacAttribute(TacContainerType.TASKBAR_BUTTON, "VIEWBR_TXT_TASKBAR", "Backup16x16.png")]
    [TacStartPanelInfoAttribute("VIEWBR_TXT_ABBMENU",
                                "TpsViewBackupAndRestore.dll",
                                "DRAVEVIO.Robotics.Tps.Views.TpsViewBackupAndRestore",
                                ImagePath   ="Backup32x32.png",
                                ItemTag     = TacStartPanelItemTag.ITEM_0,
                                EnabledInSysFail = true)]
    public class TpsViewBackupAndRestore : GTPUMasterDialog, ITacSetup, ITacActivation, ITacDialog
	{
        #region Fields and Properties

		/// <summary>
		/// Holds the controls built by the _Create helper methods so Dispose can dispose them.
		/// Dispose casts each entry to Control, so anything else added here would fail that cast.
		/// </summary>
		private System.Collections.ArrayList _components = new System.Collections.ArrayList();
		/// <summary>
		/// Configuration URL for one backup default. {0} is the controller URL and {1} the
		/// parameter name, such as backup_name, which CfgBackupUrl fills in.
		/// </summary>
		private const string CfgBackupFormat = "{0}/CONFIG/MMC/BACKUP_DEFAULT/Backup/{1}";
		/// <summary>
		/// Parameter names under the backup defaults entry. unique_name and disable_name_change
		/// hold the text 0 or 1 and are parsed by ToBool.
		/// </summary>
		private const string BackupNameParam = "backup_name";
		private const string BackupPathParam = "backup_path";
		private const string UniqueNameParam = "unique_name";
		private const string DisableChangeParam = "disable_name_change";

		/// <summary>
		/// One brush is shared by all painting helpers, so each helper sets its Color before
		/// drawing borders or text.
		/// </summary>
		private SolidBrush _brush = new SolidBrush(Color.Black);
		private int _borderw = 1;
		private Color _textcolor = Color.Black;
		private Color _bordercolor = Color.Black;
		/// <summary>
		/// Include filter passed to every Restore call. It starts at Default and changes only when
		/// OK is pressed in RestoreAdvanced mode.
		/// </summary>
		private RestoreInclude _restore_include_filter = RestoreInclude.Default;
		/// <summary>
		/// Default backup and restore folder resolved by _AddOrRemoveBackupControls, kept without
		/// the ctrl: prefix for display. Cancel and a failed or declined restore put it back into
		/// the path box.
		/// </summary>
		private string path2dir = string.Empty;
		/// <summary>
		/// For a backup to a /USB path, tmpBackupDir is the controller-side folder the backup is
		/// written to and orgBackupDir the requested USB folder. _OnBackupFinishedUpdate copies one
		/// to the other and then clears both along with backupFromUSB.
		/// </summary>
		private string tmpBackupDir,orgBackupDir;
		private bool backupFromUSB;
		/// <summary>
		/// True between a successful RequestMaster pair in _OnMessageBoxAnswer and the matching
		/// ReleaseMaster pair. Several finally blocks test it so the two resources are released
		/// once and the flag is cleared.
		/// </summary>
		private bool _masterTakenByRestore = false;

        /// <summary>
        /// Text of the UASViewLevel level setting. It is compared with UASViewLevelTypes names to
        /// decide whether to create or show the picture buttons and the no-access message.
        /// </summary>
        private string _uasViewLevel = string.Empty;
    
		/// <summary>
		/// Local class resource manager.
		/// </summary>
		private TpsResourceManager _tpsRM;
		/// <summary>
		/// _dclFileSystem.CurrentDirectory is shared state: several methods set it to the chosen
		/// folder and later code reads it back. For example, ActionItem_Click tests it for a /USB
		/// prefix before a backup.
		/// </summary>
		private FileSystem _dclFileSystem;
		private Controller _dclController;
		private Cfg _cfg;
		/// <summary>
		/// This ModeManager will tell the app what mode to be in.
		/// </summary>
		private ModeManager _modeMgr;
		/// <summary>
		/// Because we are doing an asynch load, we are using this to let the 
		/// thread know to switch modes and invalidate on button click.
		/// </summary>
		private bool _bThreadSwitch = false; 
		/// <summary>
		/// True while _OnBackupFinished is subscribed to BackupFinished. Dispose, Uninstall and the
		/// error paths read it so the handler is removed when a backup is abandoned or the view
		/// goes away.
		/// </summary>
		private bool _bBackupFinishedEventOn = false; 
		private TpsCtrlPicButtonEx _picButtonBackup;
		private TpsCtrlPicButtonEx _picButtonRestore;
		private TpsLabel _lblBackup;
		private TpsLabel _lblRestore;
		/// <summary>
		/// _pathTextBox shows the folder without ctrl:, _nameTextBox the backup name, and
		/// _createdAtTB the full target as path, name and slash. A restore reads its folder from
		/// _pathTextBox, while a backup reads its target from _createdAtTB.
		/// </summary>
		private TextBox _pathTextBox;
        /// <summary>
        /// Check box on the controller-settings restore screen. Its Click handler maps Checked to
        /// the Default or None controller-settings filter.
        /// </summary>
        private DRAVEVIO.Robotics.Tps.Windows.Forms.CheckBox _cbIncludeCS;
        /// <summary>
        /// Menu item that opens the controller-settings restore screen. _UpdateCmdBar adds it only
        /// on the plain Restore screen.
        /// </summary>
        private DRAVEVIO.Robotics.Tps.Windows.Forms.MenuItem _cmdBarAdvancedRestoreSettings;
        private DRAVEVIO.Robotics.Tps.Windows.Forms.Button _cmdFileBrowser;
		/// <summary>
		/// Non-null only while the folder browser is open. _OnCmdFileBrowserClick uses that to
		/// avoid opening a second browser.
		/// </summary>
		private GTPUFolderBrowserDialog _browserDlg;
        /// <summary>
        /// Progress dialog opened through the host site during a backup and during USB restore
        /// preparation. It is null when no dialog is open.
        /// </summary>
        ProgressView _prgView;

		private TextBox _nameTextBox;
		private DRAVEVIO.Robotics.Tps.Windows.Forms.Button _cmdAlphapad;
		private TextBox _createdAtTB;

		private Panel _pnlinclude;
		private Label _rblblTitle;
		private RadioButton _rbIncludeAll;
		private RadioButton _rbIncludeCfg;
		private RadioButton _rbIncludeModules;
		private Panel _pnlignore;
		private Label _lblTitle;
		private RadioButton _rdIgnoreAll;
		private RadioButton _rdIgnoreNone;
		private RadioButton _rdOptions;
		private System.Windows.Forms.CheckBox _chkSystemID;
		private System.Windows.Forms.CheckBox _chkTemplateID;
		/// <summary>
		/// True while the controller-settings restore screen is shown. That screen has no GuiModes
		/// value of its own: the mode stays Restore, and this flag switches the heading, message,
		/// controls and command bar.
		/// </summary>
		private bool isAdvanceRestoreSettings = false;
		/// <summary>
		/// Ignore flags passed to Restore. Besides the advanced screen, _OnMessageBoxAnswer ORs in
		/// SystemID or TemplateID when the controller reports an ID mismatch, and resets the flags
		/// to None when the user declines.
		/// </summary>
		private RestoreIgnore _restore_ignore_filter = RestoreIgnore.None;
        /// <summary>
        /// Controller-settings filter passed to Restore. The _last_ field keeps the value from
        /// before the controller-settings screen was opened, so Cancel can put it back.
        /// </summary>
        private RestoreIncludeControllerSettings _restore_include_controller_setting_filter = RestoreIncludeControllerSettings.None;
        private RestoreIncludeControllerSettings _last_restore_include_controller_setting_filter = RestoreIncludeControllerSettings.None;
        /// <summary>
        /// Host site given to Install. The progress dialog opens and closes through it, so Install
        /// must have run before a backup or a USB restore starts.
        /// </summary>
        private ITafSite _itafSite = null;
        private TpsFPSystemSettings _tpsFPSystemSettings;
        private FPBackRestoreSysSettings _fpSysSettings;
        /// <summary>
        /// Results of CheckUASRights, where null means the right is not granted. _grantCfg gates
        /// WriteCfg, and the other two gate the picture buttons and the no-access text.
        /// </summary>
        private Grant _grantBackup;
        private Grant _grantRestore;
        private Grant _grantCfg;
        /// <summary>
        /// Task objects of type TT_NORMAL whose execution changes update the action item. The
        /// constructor leaves the list null in controller restore state or when no tasks are
        /// reported.
        /// </summary>
        private ArrayList _rapidTasks;
        private Rapid _rapid;
        private DRAVEVIO.Robotics.Tps.Windows.Forms.MainMenu _mainMenu;
        private List<StorageDeviceInfo> _storageDevices;
        /// <summary>
        /// Origin of the mode message text; each message draw sets it to 10 and 8.
        /// </summary>
        private int _ybias = 0;
		private int _xbias = 0;
        /// <summary>
        /// Set by ActionItem_Click in restore mode when the chosen path lies on a REMOVABLE, USB or
        /// PCMCIA device. On WinCE, _OnMessageBoxAnswer then copies the backup to _tempBackupDir
        /// before restoring.
        /// </summary>
        private bool _removeableStorage = false;
        /// <summary>
        /// True once a removable backup has been copied to _tempBackupDir. Error paths use it to
        /// delete that copy, and setting it false makes the next attempt copy again.
        /// </summary>
        private bool _bRemovableBackupCopied = false;
        /// <summary>
        /// HOME and TEMP environment values read before a non-WinCE restore. Each .dll file is
        /// moved from the first folder into the second.
        /// </summary>
        private string _tempPath = null;
        private string _homePath = null;
        /// <summary>
        /// Controller folder that receives WinCE removable-restore copies. It is built from the
        /// name of the first FIXED storage device.
        /// </summary>
        private string _tempBackupDir = string.Empty;
        private string disk = string.Empty;

        #endregion
        #region Constructor

		/// <summary>
		/// Builds the view and picks the start mode from controller state: Restore when the
		/// controller is already in restore state, BackupInProgress when a backup is running,
		/// otherwise Welcome. The order matters. InitializeComponent sets the 640 by 390 size that
		/// the _Create helpers lay out against, and _GetUASInfo must run before
		/// _CreatePictureButtons, which uses the grants to decide whether to create each button.
		/// </summary>
		public TpsViewBackupAndRestore()
        {
            try
            {
                _tpsRM = new TpsResourceManager();
                _mainMenu = new DRAVEVIO.Robotics.Tps.Windows.Forms.MainMenu();
                InitializeComponent();
                // The controller and file system objects created here are released either in
                // Dispose or in Uninstall.
                _dclController = new Controller();
                _dclFileSystem = new FileSystem();

                _cfg = new Cfg();

                _tpsFPSystemSettings = new TpsFPSystemSettings(string.Empty);
                _fpSysSettings = new FPBackRestoreSysSettings();
                // The storage list is scanned for the first FIXED device. If none is found, disk
                // stays empty and the temp folder becomes ctrl:/temp/TempBACKUP/.
                _storageDevices = _dclController.GetStorageDevices();
                foreach (StorageDeviceInfo info in _storageDevices)
                {
                    if (info.Type == StorageDeviceType.FIXED)
                    {
                        disk = info.Name;
                        break;
                    }
                }
                _tempBackupDir = "ctrl:" + disk + "/temp/TempBACKUP/";
                _GetUASInfo();
                _CreateCmdBarAndCmdItems();
                _CreatePictureButtons();
                _CreateTextBoxAndBtns();
                // XML_FILE_CHANGED messages rerun the access checks through
                // UpdatePanelOnUASChange.
                TafReflector.SubscribeCategory(this, UpdatePanelOnUASChange, new string[] { "XML_FILE_CHANGED" });

                // Set up the controller events and the initial looks.
                if (_dclController.State == Controller.StateType.Restore)
                {
                    // In controller restore state no task watching is set up. The action item is
                    // enabled and Cancel disabled, so the view offers only going forward with a
                    // restore.
                    _modeMgr = new ModeManager(ModeManager.GuiModes.Restore);
                    _modeMgr.ModeChange += new EventHandler(_OnModeChange);
                    MainPanel.Paint += new PaintEventHandler(MainPanel_Paint);
                    ActionItem.Enabled = true;
                    CancelItemEnabled = false;
                }
                else
                {
                    if (_dclController.BackupInProgress)
                    {
                        _modeMgr = new ModeManager(ModeManager.GuiModes.BackupInProgress);
                    }
                    else
                    {
                        _modeMgr = new ModeManager(ModeManager.GuiModes.Welcome);
                    }

                    _modeMgr.ModeChange += new EventHandler(_OnModeChange);
                    MainPanel.Paint += new PaintEventHandler(MainPanel_Paint);
                    // Only TT_NORMAL tasks are kept for watching. Any other task wrapper is
                    // disposed right after the type check.
                    _rapid = new Rapid();
                    if (null != _rapid)
                    {
                        TaskInfo[] tasks = _rapid.Tasks;
                        if (tasks.Length > 0)
                        {
                            // The list is created only when the controller reports at least one
                            // task.
                            _rapidTasks = new ArrayList();
                            foreach (TaskInfo info in tasks)
                            {
                                Task task = new Task(info);
                                if (null != task)
                                {
                                    if (task.Type == TaskType.TT_NORMAL)
                                    {
                                        _rapidTasks.Add(task);
                                    }
                                    else
                                    {
                                        task.Dispose();
                                    }
                                }
                                else
                                {
                                    DclConsole.WriteLine("TpsCtrlStatusBar: Install Rapid task is null");
                                }
                            }
                            // Handlers are attached after filtering, so disposed wrappers are
                            // never subscribed.
                            foreach (Task task in _rapidTasks)
                            {
                                task.ExecutionStateChange += new Task.ExecutionStateChangeHandler(Rapid_ExecutionChange);
                            }
                        }
                        else
                        {
                            DclConsole.WriteLine("TpsCtrlStatusBar: Install Rapid tasks is empty");
                        }
                    }
                    // Called once directly with null arguments to set the initial enabled state of
                    // the action item. The handler does not use its arguments.
                    Rapid_ExecutionChangeUI(null, null);
                }
            }
            catch (GeneralException ex)
            {
                ExceptionHelp.ReThrowException(this, "TpsViewBackupAndRestore", ex);
            }
            catch (Exception gex)
            {
                ExceptionHelp.GenerateException(this, "TpsViewBackupAndRestore", gex);
            }
        }
        
        #endregion
        #region Helpers

		/// <summary>
		/// Parses a 0/1 configuration flag: "0" gives false and "1" gives true. Anything else,
		/// including the empty string ReadCfg returns on failure, throws
		/// ArgumentOutOfRangeException to the caller.
		/// </summary>
		private bool ToBool( string data )
		{
			bool b = true;

			if (data == "0")
			{
				b = false;
			}
			else if (data == "1")
			{
				b = true;
			}
			else
			{
				throw new ArgumentOutOfRangeException();
			}

			return b;
		}

		/// <summary>
		/// Builds the configuration URL for one parameter. For backup_path this yields the
		/// controller URL followed by /CONFIG/MMC/BACKUP_DEFAULT/Backup/backup_path.
		/// </summary>
		private string CfgBackupUrl( string name )
		{
			return string.Format( CfgBackupFormat, Controller.ControllerUrl, name );
		}

		/// <summary>
		/// Configured default backup name. It is empty when unset or unreadable, and in that case
		/// CreateName builds a name instead.
		/// </summary>
		private string BackupName
		{
			get 
			{
				return ReadBackupSetting( BackupNameParam );
			}
		}

		private string BackupPath
		{
			get 
			{
				return ReadBackupSetting( BackupPathParam );
			}
		}

		/// <summary>
		/// Both flags go through ToBool, so reading either one throws when the stored value is
		/// neither 0 nor 1.
		/// </summary>
		private bool UseUniqueName
		{
			get 
			{
				return ToBool( ReadBackupSetting( UniqueNameParam ) );
			}
		}

 		private bool DisableNameChange
		{
			get 
			{
				return ToBool( ReadBackupSetting( DisableChangeParam ) );
			}
		}

		/// <summary>
		/// Stores the backup path in configuration. It returns false without writing when the
		/// UAS_CFG_WRITE right is absent.
		/// </summary>
		private bool WriteBackupPath(string path)
		{
			return WriteBackupSetting(BackupPathParam, path);
		}

		private string ReadBackupSetting( string parameter )
		{
			return ReadCfg( CfgBackupUrl( parameter ) );
		}

		private bool WriteBackupSetting( string parameter, string data )
		{
			return WriteCfg( CfgBackupUrl( parameter ), data );
		}

		/// <summary>
		/// Reads one configuration value, building the Cfg object first if it is null. Any
		/// exception is handled and an empty string is returned, so callers treat empty as unset.
		/// </summary>
		private string ReadCfg( string url )
		{
			string data = string.Empty;

			try
			{
				CreateCfg();
				if (null != _cfg)
				{
					_cfg.ReadData(url, out data);
				}
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "ReadCfg", ex);
			}

			return data;
		}
		/// <summary>
		/// Builds an Cfg object if one has not been built before
		/// </summary>
		private void CreateCfg()
		{
			if (null == _cfg)
			{
				_cfg = new Cfg();
			}
		}
		/// <summary>
		/// Writes only when _grantCfg is present, and returns true only after WriteData returns
		/// without an exception.
		/// </summary>
		private bool WriteCfg(string url, string data)
		{
			bool b = false;
			try
			{
				if (null != _grantCfg)
				{
					CreateCfg();
					if (null != _cfg)
					{
						_cfg.WriteData(url, data);
						b = true;
					}
				}
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "WriteCfg", ex);
			}

			return b;
		}

		/// <summary>
		/// Returns true as soon as any watched task is in E_START. Exceptions are handled, and the
		/// value found so far is returned.
		/// </summary>
		private bool IsAnyTaskExecuting()
		{
			bool bExecuting = false;
			try
			{
				foreach (Task T in _rapidTasks)
				{
					if (T.ExecutionState == ExecutionState.E_START)
					{
						bExecuting = true;
						break;
					}
				}
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.HandleException(this, "IsAnyTaskExecuting", ex);
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "IsAnyTaskExecuting", ex);
			}	
			return bExecuting;
		}

		/// <summary>
		/// Eventhandler for the cboxIncludeControllerSettings check box.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
		private void _cboxIncludeControllerSettings_Click(object sender, EventArgs e)
		{
			// Keeps the controller-settings filter in step with the check box. Restore and the
			// action text read the filter, not the check box.
			try
			{
                if (_cbIncludeCS.Checked)
                    _restore_include_controller_setting_filter = RestoreIncludeControllerSettings.Default;
                else
                    _restore_include_controller_setting_filter = RestoreIncludeControllerSettings.None;
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "_cboxRestoreControllerSettings_Click", ex);
			}
		}

		/// <summary>
		/// Opens the controller-settings screen. It saves the current filter for Cancel, sets
		/// isAdvanceRestoreSettings, removes its own menu item and reapplies Restore mode so
		/// ModeUpdate and painting switch to the check box layout. In controller restore state,
		/// Cancel is enabled here so the screen can be left.
		/// </summary>
		private void _cmdBarAdvancedRestoreSettings_Click(object sender, EventArgs e)
		{
			try
			{
                if (_dclController.State == Controller.StateType.Restore)
                {
                    CancelItemEnabled = true;
                }
                _last_restore_include_controller_setting_filter = _restore_include_controller_setting_filter;
                isAdvanceRestoreSettings = true;

                _mainMenu.MenuItems.Remove(_cmdBarAdvancedRestoreSettings);
				_modeMgr.Mode = ModeManager.GuiModes.Restore;
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "_cmdBarAdvancedRestoreSettings_Click", ex);
			}
		}

		/// <summary>
		/// Task events arrive off the UI thread. Control.Invoke runs the UI handler synchronously
		/// on the UI thread, so this call waits until that handler has finished.
		/// </summary>
		private void Rapid_ExecutionChange(object sender, Task.ExecutionStateArgs data)
		{
			//fire an event to get on the ui thread, ie use our own event for simplicity.
			Invoke(new EventHandler(Rapid_ExecutionChangeUI), new object[] {sender, data});
		}

		/// <summary>
		/// Task state matters only in Restore mode, where the action item is disabled while any
		/// task executes and enabled otherwise. In other modes the action item is left unchanged.
		/// </summary>
		private void Rapid_ExecutionChangeUI(object sender, EventArgs args)
		{
			try
			{
				bool bExecuting = false;
				
				if(_modeMgr.Mode == ModeManager.GuiModes.Restore)
				{
					bExecuting = IsAnyTaskExecuting();
					ActionItem.Enabled = false;
					// In restore mode, if the task is executing, we cannot do anything
					// The entire system will be restarted anyway.
					if (!bExecuting)
					{
						ActionItem.Enabled = true;
					}
				}
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.HandleException(this, "Rapid_ExecutionChangeUI", ex);
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "Rapid_ExecutionChangeUI", ex);
			}
		}

		/// <summary>
		/// The SystemID and TemplateID check boxes are usable only while the Options radio is
		/// selected. All three ignore radios share this handler.
		/// </summary>
		private void _On_radiosChanged(object sender, EventArgs egs)
		{
			try
			{
				_chkSystemID.Enabled = _rdOptions.Checked;
				_chkTemplateID.Enabled = _rdOptions.Checked;
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "_On_radiosChanged", ex);

			}
		}

		/// <summary>
		/// This function preforms mode dependant handling of paths etc.
		/// </summary>
		/// <returns></returns>
		private void ModeUpdate()
		{
			// Rebuilds the controls for the current mode in a fixed order: picture buttons, path
			// and name controls, advanced panels, then the command bar. It touches controls, so it
			// must run on the UI thread.
			_AddRemovePicButtons();
			_AddOrRemoveBackupControls();
			_AddRemoveAdvancedRestoreControls();
			_UpdateCmdBar();
		}

		/// <summary>
		/// Event handler, called when mode changeover occurs.
		/// </summary>
		/// <returns></returns>
		private void _OnModeChange(object sender, EventArgs e)
		{
			// When raised off the UI thread, the update is deferred: _bThreadSwitch is set, and
			// the invalidation leads MainPanel_Paint to run ModeUpdate on the UI thread. On the UI
			// thread the update runs at once.
			try
			{
				if (this.InvokeRequired)
                {
					_bThreadSwitch = true;
                }
				else
                {
					ModeUpdate();
                }
				Invalidate();
				MainPanel.Invalidate();
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "_OnModeChange", ex);
			}
		}

		/// <summary>
		/// Event handler, called when the backup procedure is finished (with failure or success)
		/// </summary>
		/// <returns></returns>
		private void _OnBackupFinished(object sender, BackupEventArgs e)
		{
			// Runs when the controller reports that the backup finished. It unsubscribes itself
			// first, so each CreateBackup gets one notification, then hands the result to
			// _OnBackupFinishedUpdate on the UI thread.
			try
			{
				_dclController.BackupFinished -= new BackupEventHandler(_OnBackupFinished);
				_bBackupFinishedEventOn = false;
				Invoke(new EventHandler(_OnBackupFinishedUpdate), new object[] { this, e });
			}
			catch (Exception ex)
			{
				ExceptionHelp.HandleException(this, "_OnBackupFinished", ex);
			}
		}

		/// <summary>
		/// Update UI. Always called in the main thread.
		/// </summary>
		/// <returns></returns>
        private void _OnBackupFinishedUpdate(object sender, EventArgs e)
		{
			// The EventArgs is the BackupEventArgs forwarded by _OnBackupFinished. After a
			// successful USB backup, the controller-side copy in tmpBackupDir is copied to the USB
			// folder, and a copy failure shows the device-invalid text with the path. The finally
			// resets the USB fields whether or not the copy worked. Success and failure both
			// return to Welcome, and a failure also shows the backup-failed message.
			try
            {
                BackupEventArgs args = (BackupEventArgs) e;
                _closeProgressDialog();
				if( args.Succeeded == true )
				{
                    if (backupFromUSB)
                    {
                        using (FileSystem fs = new FileSystem())
                        {
                            try
                            {
                                fs.CopyDirectory(tmpBackupDir, orgBackupDir);
                            }
                            catch (Exception ex)
                            {
                                string strMsg = _tpsRM.GetString("VIEWBR_TXT_BACKUPDEVINVALID");
                                strMsg += "\nPath:" + orgBackupDir;
                                GTPUMessageBox.Show(this, null,
                                             strMsg,
                                             MessageBoxIcon.Error,
                                             MessageBoxButtons.OK);
                                ExceptionHelp.HandleException(this, "_OnBackupFinishedUpdate", ex);
                            }
                            finally
                            {
                                tmpBackupDir = string.Empty;
                                orgBackupDir = string.Empty;
                                backupFromUSB = false;
                            }
                        }
                    }
					_modeMgr.Mode = ModeManager.GuiModes.Welcome;
					MainPanel.Invalidate();
				}
				else
				{
					_modeMgr.Mode = ModeManager.GuiModes.Welcome;
                    GTPUMessageBox.Show(this, null, _tpsRM.GetString("VIEWBR_TXT_BACKUPFAILED"), _tpsRM.GetString("VIEWBR_TXT_CMDBACKUP"), MessageBoxIcon.Error, MessageBoxButtons.OK);
				}
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "_OnBackupFinishedUpdate", ex);
			}
		}

		/// <summary>
		/// This method is called when the Item in the command-bar is clicked.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="ce">The <see cref="EventArgs"/> instance containing the event data.</param>
		protected override void ActionItem_Click(object sender, EventArgs ce)
		{
			// Handles the action item in four situations: confirming the controller-settings
			// screen, starting a backup, asking to confirm a restore, and applying the advanced
			// restore choices. Before a backup or restore, the current directory is stored as the
			// last used path.
			string[] pathParts;
			
            string devicePrefix = string.Empty;
	
            try
			{
                // On the controller-settings screen, OK keeps the filter the check box already set
                // and returns to the normal restore screen.
                if (isAdvanceRestoreSettings)
                {
                    isAdvanceRestoreSettings = false;
                    if (_dclController.State == Controller.StateType.Restore)
                    {
                        CancelItemEnabled = false;
                    }
                    _modeMgr.Mode = ModeManager.GuiModes.Restore;
                }
                else
                {
                    _fpSysSettings.SetAndStoreLastPath(_dclFileSystem.CurrentDirectory);
                    if (_modeMgr.Mode == ModeManager.GuiModes.Backup)
                    {
                        // The created-at text is the target. It gets a ctrl: prefix unless the
                        // current directory is on /USB or the text already starts with ctrl:, so
                        // /a/b/name/ becomes ctrl:/a/b/name/.
                        string backupPath = _createdAtTB.Text;
                        if (!_dclFileSystem.CurrentDirectory.StartsWith("/USB") && !_createdAtTB.Text.StartsWith("ctrl:"))
                        {
                            backupPath = string.Format("ctrl:{0}", _createdAtTB.Text);
                        }
                        // Check if the directory is empty.
                        if (_backupDirectoryOK(backupPath))
                        {
                            // A folder that does not exist, or one listing at most two entries,
                            // goes straight to CreateBackup. Otherwise ShowPreBackupMessage either
                            // asks to overwrite an existing backup or warns that the folder is not
                            // empty.
                            CreateBackup(backupPath);
                        }
                        else
                        {
                            ShowPreBackupMessage(backupPath);
                        }
                    }
                    else if (_modeMgr.Mode == ModeManager.GuiModes.Restore)
                    {
                        // Assigning the path box text to CurrentDirectory and reading it back
                        // gives the file system's form of the path, which is then split to find
                        // its storage device.
                        _dclFileSystem.CurrentDirectory = _pathTextBox.Text;
                        string strTmpPath = _dclFileSystem.CurrentDirectory;
                        if (System.Environment.OSVersion.Platform == PlatformID.WinCE || strTmpPath.StartsWith("/USB"))
                        {
                            // On WinCE, and for USB paths, a path such as "/USB1/dir" splits on "/" to "", "USB1",
                            // "dir". devicePrefix becomes "/USB1" and pathParts[1] becomes "/USB1/", which
                            // are compared with the device names.
                            pathParts = Regex.Split(strTmpPath, "/");
                            devicePrefix = string.Format("/{0}", pathParts[1]);
                            pathParts[1] = string.Format("/{0}/", pathParts[1]);
                        }
                        else
                        {
                            // On other platforms the path is split on ":", and the piece after the
                            // first colon gets a colon appended for comparison.
                            pathParts = Regex.Split(strTmpPath, ":");
                            pathParts[1] = string.Format("{0}:", pathParts[1]);
                        }
                        // A path counts as removable when its device entry, matched by full name
                        // or by the /USB prefix, has type REMOVABLE, USB or PCMCIA. The device
                        // list is fetched again here rather than reused from construction.
                        _removeableStorage = false;
                        // Get the first removable storage device
                        _storageDevices = _dclController.GetStorageDevices();
                        foreach (StorageDeviceInfo info in _storageDevices)
                        {
                            if (info.Name == pathParts[1] || (devicePrefix.Length > 0 && info.Name.StartsWith(devicePrefix)))
                            {
                                if (info.Type == StorageDeviceType.REMOVABLE ||
                                    info.Type == StorageDeviceType.USB ||
                                    info.Type == StorageDeviceType.PCMCIA)
                                {
                                    _removeableStorage = true;
                                    break;
                                }
                            }
                        }

                        // A restorable folder must contain BACKINFO. /USB paths on removable
                        // storage are checked with System.IO, and every other path is checked
                        // through the controller file system.
                        string backinfoFolder = string.Format("{0}/BACKINFO", _pathTextBox.Text);
                        bool bDirNotfound = false;
                        if (_removeableStorage)
                        {
                            if (strTmpPath.StartsWith("/USB"))
                            {
                                if (!Directory.Exists(backinfoFolder))
                                {
                                    bDirNotfound = true;
                                }
                            }
                            else if (!_dclFileSystem.DirectoryExists(backinfoFolder))
                            {
                                bDirNotfound = true;
                            }
                        }
                        else if (!_dclFileSystem.DirectoryExists(backinfoFolder))
                        {
                            bDirNotfound = true;
                        }
                        if (bDirNotfound)
                        {
                            // When BACKINFO is absent, acknowledging the error leads to
                            // _OnMessageBoxRestoreNoDirectory, which resets the copy flag and
                            // ignore filter and stays in Restore.
                            GTPUMessageBox.Show(this, new MessageBoxEventHandler(_OnMessageBoxRestoreNoDirectory), _tpsRM.GetString("VIEWBR_TXT_RWARNING_NOFOLDER"), _tpsRM.GetString("VIEWBR_TXT_RHWARNING"), MessageBoxIcon.Error, MessageBoxButtons.OK);
                        }
                        else
                        {
                            // The warning text depends on removable storage and the title on
                            // whether controller settings are included. The Yes/No answer goes to
                            // _OnMessageBoxAnswer, which performs the restore. No box is shown if
                            // either resource string is null or empty.
                            string restoreMessage = _removeableStorage ? _tpsRM.GetString("VIEWBR_TXT_RWARNING_REMOVEABLE") : _tpsRM.GetString("VIEWBR_TXT_RWARNING");
                            string restoreTitle = _restore_include_controller_setting_filter == RestoreIncludeControllerSettings.Default ? _tpsRM.GetString("VIEWBR_TXT_EXTENDED_RESTORE_RHWARNING") : _tpsRM.GetString("VIEWBR_TXT_RHWARNING");

                            if (!string.IsNullOrEmpty(restoreMessage) && !string.IsNullOrEmpty(restoreTitle))
                            {
                                GTPUMessageBox.Show(this, new MessageBoxEventHandler(_OnMessageBoxAnswer), restoreMessage, restoreTitle, MessageBoxIcon.Warning, MessageBoxButtons.YesNo);
                            }
                        }
                    }
                    else if (_modeMgr.Mode == ModeManager.GuiModes.RestoreAdvanced)
                    {
                        // The include radios are exclusive, so one filter is chosen. If none were
                        // checked, the previous filter stays.
                        if (_rbIncludeAll.Checked)
                        {
                            _restore_include_filter = RestoreInclude.Default;
                        }
                        else if (_rbIncludeCfg.Checked)
                        {
                            _restore_include_filter = RestoreInclude.Configuration;
                        }
                        else if (_rbIncludeModules.Checked)
                        {
                            _restore_include_filter = RestoreInclude.Modules;
                        }

                        if (_rdIgnoreAll.Checked)
                        {
                            _restore_ignore_filter = RestoreIgnore.Default;
                        }
                        else if (_rdIgnoreNone.Checked)
                        {
                            _restore_ignore_filter = RestoreIgnore.None;
                        }
                        else if (_rdOptions.Checked)
                        {
                            // Options starts from None and adds each checked ID. With both boxes
                            // checked the filter is SystemID | TemplateID; with only the first
                            // checked it is SystemID.
                            _restore_ignore_filter = RestoreIgnore.None;
                            if (_chkSystemID.Checked)
                            {
                                _restore_ignore_filter |= RestoreIgnore.SystemID;
                            }
                            if (_chkTemplateID.Checked)
                            {
                                _restore_ignore_filter |= RestoreIgnore.TemplateID;
                            }
                        }
                        // Applying the advanced choices returns to the normal restore screen, and
                        // the filters take effect on the next restore.
                        _modeMgr.Mode = ModeManager.GuiModes.Restore;
                    }
                }
			}
			catch(GeneralException gex)
			{
				// Errors reported while starting a backup or restore are turned into text. The
				// progress dialog is closed and the BackupFinished subscription is removed before
				// the view returns to Welcome.
				string strMessage = string.Empty;
				if (ReportForBackupAndRestore(gex.HResult, out strMessage))
				{
                    _closeProgressDialog();
					_dclController.BackupFinished -= new BackupEventHandler(_OnBackupFinished);
					_bBackupFinishedEventOn = false;
					// Delete the new directory if the backup failed
                    if (gex.HResult == (int)ReturnCodeRobAPI.E_CONFIG_IS_NOT_COMPLETE && _modeMgr.Mode == ModeManager.GuiModes.Restore)
                    {
                        // A configuration-incomplete error in Restore mode gets the restore error
                        // text. Every other reported code gets the backup-reject heading followed
                        // by its message. Either box calls _deleteEmptyFolder when acknowledged.
                        GTPUMessageBox.Show(this, new MessageBoxEventHandler(_deleteEmptyFolder), _tpsRM.GetString("VIEWBR_TXT_RESTORINGBACKUP_ERROR"), _tpsRM.GetString("VIEWBR_TXT_CMDRES"), MessageBoxIcon.Error, MessageBoxButtons.OK);
                    }
                    else
                    {
				        GTPUMessageBox.Show(this, new MessageBoxEventHandler(_deleteEmptyFolder), _tpsRM.GetString("VIEWBR_TXT_BACKUPREJECTHEADING") + strMessage, _tpsRM.GetString("VIEWBR_TXT_CMDBACKUP"), MessageBoxIcon.Error, MessageBoxButtons.OK);
                    }
					_modeMgr.Mode = ModeManager.GuiModes.Welcome;
				}
				else
				{
					ExceptionHelp.HandleException(this, "ActionItem_Click", gex);
				}
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "ActionItem_Click", ex);
			}
		}

		/// <summary>
		/// Removes the backup target folder if it is empty after a failed start. It rebuilds the
		/// path the same way ActionItem_Click did and treats a listing of exactly two entries as
		/// empty, the same threshold _backupDirectoryOK uses. CurrentDirectory is left pointing at
		/// that path.
		/// </summary>
		private void _deleteEmptyFolder(object sender, MessageBoxEventArgs er)
		{
			try
			{
				// Delete an empty directory.
				if (er.DialogResult == DialogResult.OK)
				{
                    string backupPath = _createdAtTB.Text;
                    if (!_dclFileSystem.CurrentDirectory.StartsWith("/USB") && !_createdAtTB.Text.StartsWith("ctrl:"))
                    {
                        backupPath = string.Format("ctrl:{0}", _createdAtTB.Text);
                    }
					_dclFileSystem.CurrentDirectory = backupPath;
					// if the directory is empty, delete it
					DclFileInfo[] fis;
					_dclFileSystem.GetFiles("", out fis);

					if (fis.Length == 2)
					{
						_dclFileSystem.RemoveDirectory(backupPath);
					}
				}
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "_deleteEmptyFolder", ex);
			}
		}

		/// <summary>
		/// Resets after the absent-BACKINFO error, so the next attempt starts with no ignore flags
		/// and makes a fresh removable copy.
		/// </summary>
		private void _OnMessageBoxRestoreNoDirectory(object sender, MessageBoxEventArgs me)
		{
            _bRemovableBackupCopied = false;
			_restore_ignore_filter = RestoreIgnore.None;
			_modeMgr.Mode = ModeManager.GuiModes.Restore;
		}
        
        /// <summary>
        /// Carries out the restore after the user answers the confirmation. Yes requests Pc and
        /// Rapid mastership, then calls Restore twice, first with the check-only argument true and
        /// then with false. The first call sits outside any inner try, so an ID mismatch it raises
        /// reaches the outer catch. That catch adds the matching ignore flag and asks again with
        /// this same handler. No, or any outcome that leaves bRetry true, resets the path box and
        /// controller-settings choice in the finally.
        /// </summary>
        private void _OnMessageBoxAnswer(object sender, MessageBoxEventArgs me)
		{
            // bCheckOnly supplies the first Restore argument. bRetry true means the finally resets
            // the path box, check box and controller-settings filter.
            bool bCheckOnly = true;
            bool bRetry = true;
            string message = string.Empty;
            try
			{
				if (me.DialogResult == DialogResult.Yes)
				{
					string path = _pathTextBox.Text;
					
                    try
                    {
                        // Request the master mastership to pan panel, dose panel and robot view
                        _dclController.RequestMaster(MastershipResource.Pc);
                        _dclController.RequestMaster(MastershipResource.Rapid);
                        _masterTakenByRestore = true;
                    }
                    catch (GeneralException gex)
                    {
                        ExceptionHelp.HandleException(this, "_OnMessageBoxAnswer request master", gex);
                        string strMessage = string.Empty;
                        if (ReportForBackupAndRestore(gex.HResult, out strMessage))
                        {
                            // A reported mastership failure shows its message and returns. The
                            // outer finally still runs and resets the path and filters, but skips
                            // the release because _masterTakenByRestore is still false.
                            // Acknowledging the box leads to OnRequestMasterErrorAnswer.
                            GTPUMessageBox.Show(this, new MessageBoxEventHandler(OnRequestMasterErrorAnswer), (gex.HResult == (int)ReturnCodeRobAPI.E_MASTER_REJECT ? strMessage : _tpsRM.GetString("VIEWBR_TXT_RESTOREREJECTHEADING") + strMessage), _tpsRM.GetString("VIEWBR_TXT_RHWARNING"), MessageBoxIcon.Error, MessageBoxButtons.OK);

                            return;
                        }
                    }
                    // Only on WinCE is a backup from removable storage first copied into
                    // _tempBackupDir. On other platforms it is restored in place.
                    if (_removeableStorage && System.Environment.OSVersion.Platform == PlatformID.WinCE)
                    {
                        // The copy is made once per attempt. A retry after an ID mismatch from the
                        // check-only call finds _bRemovableBackupCopied still true and reuses the
                        // existing copy.
                        if (!_bRemovableBackupCopied)
                        {
                            _modeMgr.Mode = ModeManager.GuiModes.PrepareRestoreFromUSB;
                            _launchProgressDialog();
                            Cursor.Current = Cursors.WaitCursor;
                            if (null != _prgView)
                            {
                                _prgView.Refresh();
                            }
                            // Check if temp/BackInfo/ directory exists and copy
                            try
                            {
                                // Any old temp copy is removed first. A not-empty error is
                                // tolerated here, and other errors are passed on through
                                // ReThrowException.
                                _dclFileSystem.RemoveDirectory(_tempBackupDir);
                                _modeMgr.Mode = ModeManager.GuiModes.PrepareRestoreFromUSB;
                            }
                            catch (GeneralException gex)
                            {
                                //  E_FS_DIRECTORY_NOT_EMPTY
                                if (gex.HResult != (int)ReturnCodeRobAPI.E_FS_DIRECTORY_NOT_EMPTY)
                                    ExceptionHelp.ReThrowException(this, "_OnMessageBoxAnswer_RemoveDirectory", gex);
                            }
                            Cursor.Current = Cursors.Default;

                            Cursor.Current = Cursors.WaitCursor;
                            Refresh();
                            _bRemovableBackupCopied = true;

                            // The temp folder is created and the whole backup folder is copied
                            // into it. If the copy fails, the subscription, the temp copy and the
                            // progress dialog are removed and the view returns to Welcome before
                            // the error is rethrown with a copy-failed note.
                            _dclFileSystem.CreateDirectory(_tempBackupDir);
                            try
                            {
                                _dclFileSystem.CopyDirectory(path, _tempBackupDir);
                            }
                            catch (Exception ex)
                            {
                                // Cleanup
                                if (_bBackupFinishedEventOn)
                                {
                                    _dclController.BackupFinished -= new BackupEventHandler(_OnBackupFinished);
                                    _bBackupFinishedEventOn = false;
                                }

                                if (_bRemovableBackupCopied)
                                {
                                    deleteTEMPBackupDir();
                                    _bRemovableBackupCopied = false;
                                }

                                _modeMgr.Mode = ModeManager.GuiModes.Welcome;
                                _closeProgressDialog();

                                Refresh();
                                ExceptionHelp.ReThrowException(this, "_OnMessageBoxAnswer", ex, " Copy from removable disk failed! ");
                            }
                        }
                        _modeMgr.Mode = ModeManager.GuiModes.Restore;

                        _closeProgressDialog();

                        Refresh();

                        // The ctrl: prefix is stripped from the field itself, so from here on
                        // every use of _tempBackupDir, including later deletes, sees the shorter
                        // form. With an empty disk name, ctrl:/temp/TempBACKUP/ becomes
                        // /temp/TempBACKUP/.
                        if (_tempBackupDir.StartsWith("ctrl:"))
                        {
                            _tempBackupDir = _tempBackupDir.Substring(5, _tempBackupDir.Length - 5);
                        }

                        // The first Restore call runs with bCheckOnly true and its last
                        // argument false. The second call below passes false and true. Both use
                        // the copy in _tempBackupDir, not the removable path.
                        _dclController.Restore(bCheckOnly, _tempBackupDir,
                                              _restore_include_filter,
                                               _restore_include_controller_setting_filter,
                                              _restore_ignore_filter, false);

                        // Every later Restore call in this handler gets false for the check-only
                        // argument.
                        bCheckOnly = false;
                        
                        _modeMgr.Mode = ModeManager.GuiModes.RestoreInProgress;

                        _closeProgressDialog();

                        Refresh();

                        // Because the flag is cleared before the real restore, a failure from here
                        // on does not delete the temp copy.
                        _bRemovableBackupCopied = false;
                        try
                        {
                            _dclController.Restore(bCheckOnly, _tempBackupDir,
                                                   _restore_include_filter,
                                                _restore_include_controller_setting_filter,
                                                    _restore_ignore_filter, true);
                        }
                        catch (GeneralException gex)
                        {
                            ExceptionHelp.HandleException(this, "_OnMessageBoxAnswer request master", gex);
                            string strMessage = string.Empty;
                            if (ReportForBackupAndRestore(gex.HResult, out strMessage))
                            {
                                // A reported failure of the real restore shows a message and
                                // returns, and the inner finally releases mastership first.
                                // E_UAS_REJECT shows only its own message, while other codes get
                                // the restore-reject heading in front.
                                GTPUMessageBox.Show(this, new MessageBoxEventHandler(OnRequestMasterErrorAnswer), (gex.HResult == (int)ReturnCodeRobAPI.E_UAS_REJECT ? strMessage : _tpsRM.GetString("VIEWBR_TXT_RESTOREREJECTHEADING") + strMessage), _tpsRM.GetString("VIEWBR_TXT_RHWARNING"), MessageBoxIcon.Error, MessageBoxButtons.OK);

                                return;
                            }
                        }
                        finally
                        {
                            if (_masterTakenByRestore)
                            {
                                // Releases Mastership for pan panel, jog panel and robot view
                                _dclController.ReleaseMaster(MastershipResource.Pc);
                                _dclController.ReleaseMaster(MastershipResource.Rapid);
                                _masterTakenByRestore = false;
                            }
                        }
                    }
                    else
                    {
                        // The local path is restored twice with the same filters. Only the check-only
                        // argument changes between the calls, from true to false.
                        _dclController.Restore(bCheckOnly, path,
                                                    _restore_include_filter,
                                                    _restore_include_controller_setting_filter,
                                                    _restore_ignore_filter, false);

                        bCheckOnly = false;

                        _modeMgr.Mode = ModeManager.GuiModes.RestoreInProgress;

                        Refresh();
                        // On platforms other than WinCE, each .dll in the HOME folder is moved
                        // into the TEMP folder before the real restore, replacing any file of the
                        // same name there.
                        if (System.Environment.OSVersion.Platform != PlatformID.WinCE)
                        {
                            _dclController.GetEnvVariable("HOME", ref _homePath);
                            _dclController.GetEnvVariable("TEMP", ref _tempPath);
                            if (Directory.Exists(_homePath))
                            {
                                string[] sourceFiles = Directory.GetFiles(_homePath, "*.dll");
                                foreach (string sourceFile in sourceFiles)
                                {
                                    string destName = Path.GetFileName(sourceFile);
                                    string destinationFile = Path.Combine(_tempPath, destName);
                                    if (!File.Exists(destinationFile))
                                    {
                                        File.Move(sourceFile, destinationFile);
                                    }
                                    else
                                    {
                                        File.Delete(destinationFile);
                                        File.Move(sourceFile, destinationFile);
                                    }
                                }
                            }
                        }
                        try
                        {
                            _dclController.Restore(bCheckOnly, path,
                                                   _restore_include_filter,
                                                   _restore_include_controller_setting_filter,
                                                    _restore_ignore_filter, false);
                        }
                        catch (GeneralException gex)
                        {
                            ExceptionHelp.HandleException(this, "_OnMessageBoxAnswer request master", gex);
                            string strMessage = string.Empty;
                            if (ReportForBackupAndRestore(gex.HResult, out strMessage))
                            {
                                GTPUMessageBox.Show(this, new MessageBoxEventHandler(OnRequestMasterErrorAnswer), (gex.HResult == (int)ReturnCodeRobAPI.E_UAS_REJECT ? strMessage : _tpsRM.GetString("VIEWBR_TXT_RESTOREREJECTHEADING") + strMessage), _tpsRM.GetString("VIEWBR_TXT_RHWARNING"), MessageBoxIcon.Error, MessageBoxButtons.OK);

                                return;
                            }
                        }
                        finally
                        {
                            // On non-WinCE platforms the release waits five seconds after the
                            // restore call before giving up Pc and Rapid mastership.
                            if (_masterTakenByRestore)
                            {
                                if (System.Environment.OSVersion.Platform != PlatformID.WinCE)
                                {
                                    Thread.Sleep(5000);
                                }
                                // Releases Mastership for pan panel, jog panel and robot view
                                _dclController.ReleaseMaster(MastershipResource.Pc);
                                _dclController.ReleaseMaster(MastershipResource.Rapid);
                                _masterTakenByRestore = false;
                            }
                        }
                    }
                    // Once a restore has started, non-WinCE platforms wait for the controller
                    // connection to go offline, which _dclController_NetConnection handles. On
                    // WinCE the view closes and disposes itself right away.
                    if (System.Environment.OSVersion.Platform != PlatformID.WinCE)
                    {
                        _dclController.NetConnection += new ConnectionHandler(_dclController_NetConnection);
                    }
                    else
                    {
                        CloseMe();
                        Dispose(true);
                    }
				}
				else
				{
                    // Declining resets the copy flag and ignore flags and stays on the restore
                    // screen. bRetry false keeps the chosen path in the box.
                    _bRemovableBackupCopied = false;
					bRetry = false;
					_restore_ignore_filter = RestoreIgnore.None;

					// This assignment leaves the filter as it was: Default stays Default and any
					// other value becomes None.
					_restore_include_controller_setting_filter = _restore_include_controller_setting_filter == RestoreIncludeControllerSettings.Default ? RestoreIncludeControllerSettings.Default : RestoreIncludeControllerSettings.None;
					_modeMgr.Mode = ModeManager.GuiModes.Restore;
				}
			}
			catch(GeneralException gex)
            {
                // Reported errors decide between asking again and giving up. A system ID mismatch
                // adds SystemID to the ignore flags, and a template ID mismatch adds both
                // TemplateID and SystemID. In both cases the user is asked again with the same
                // handler and bRetry is cleared so the path stays. Any other code deletes a
                // flagged temp copy, returns to Welcome and shows the error.
                bool bRestartRestore = false;
                if (ReportForBackupAndRestore(gex.HResult, out message))
				{
					switch( (ReturnCodeRobAPI)gex.HResult )
					{
						case ReturnCodeRobAPI.E_SYSTEM_ID_MISMATCH:
							_restore_ignore_filter |= RestoreIgnore.SystemID;
							bRestartRestore = true;
							break;
						case ReturnCodeRobAPI.E_TEMPLATE_ID_MISMATCH:
							_restore_ignore_filter |= RestoreIgnore.TemplateID;
							_restore_ignore_filter |= RestoreIgnore.SystemID;
							bRestartRestore = true;
							break;
						default:
                            if (_bRemovableBackupCopied)
                            {
                                deleteTEMPBackupDir();
                                _bRemovableBackupCopied = false;
                            }
                            break;
					}
                    if (bRestartRestore)
                    {
						GTPUMessageBox.Show(this, new MessageBoxEventHandler(_OnMessageBoxAnswer), message, _tpsRM.GetString("VIEWBR_TXT_RHWARNING"), MessageBoxIcon.Warning, MessageBoxButtons.YesNo);
						bRetry = false;
					}
					else
					{
                        _bRemovableBackupCopied = false;
						_restore_ignore_filter = RestoreIgnore.None;
						_modeMgr.Mode = ModeManager.GuiModes.Welcome;
						GTPUMessageBox.Show(this, null, (gex.HResult == (int)ReturnCodeRobAPI.E_UAS_REJECT ? message : _tpsRM.GetString("VIEWBR_TXT_RESTOREREJECTHEADING") + message), _tpsRM.GetString("VIEWBR_TXT_RHWARNING"), MessageBoxIcon.Error, MessageBoxButtons.OK);
					}
				}
				else
				{
                    if (_bRemovableBackupCopied)
                    {
                        deleteTEMPBackupDir();
                        _bRemovableBackupCopied = false;
                    }
					ExceptionHelp.HandleException(this, "_OnMessageBoxAnswer", gex);
				}
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "_OnMessageBoxAnswer", ex);
			}
			finally
			{
				// Runs on every exit, including the early returns. It resets the path box to the
				// default folder unless a retry was set up, releases any mastership still held and
				// restores the cursor.
				if (bRetry)
				{
					_pathTextBox.Text = path2dir;
                        if (null != _cbIncludeCS)
                        {
                            _cbIncludeCS.Checked = false;
                        }
                        _restore_include_controller_setting_filter = RestoreIncludeControllerSettings.None;
				}
                // Mastership still held after a failed Restore call is released here
                if (_masterTakenByRestore)
                {
                    _dclController.ReleaseMaster(MastershipResource.Pc);
                    _dclController.ReleaseMaster(MastershipResource.Rapid);
                    _masterTakenByRestore = false;
                }
				Cursor.Current = Cursors.Default;
			}
		}

        /// <summary>
        /// After a mastership or restore rejection, the view leaves the same way as after a started
        /// restore: on non-WinCE it waits for the connection to drop, and on WinCE it closes and
        /// disposes itself.
        /// </summary>
        private void OnRequestMasterErrorAnswer(object sender, MessageBoxEventArgs e)
        {
            try
            {
                if (System.Environment.OSVersion.Platform != PlatformID.WinCE)
                {
                    _dclController.NetConnection += new ConnectionHandler(_dclController_NetConnection);
                }
                else
                {
                    CloseMe();
                    Dispose(true);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelp.HandleException(this, "onUnExcpectedErrorAnswer", ex);
            }
        }

        /// <summary>
        /// Deletes the WinCE temp restore copy. Errors are passed to HandleException rather than
        /// thrown from here.
        /// </summary>
        private void deleteTEMPBackupDir()
        {
            try
            {
                if (null != _dclFileSystem)
                {
                    _dclFileSystem.RemoveDirectory(_tempBackupDir);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelp.HandleException(this, "deleteTEMPBackupDir", ex);
            }
        }

        /// <summary>
        /// Answer to the overwrite question from ShowPreBackupMessage, where the target path
        /// travels in the message box State. Yes starts CreateBackup on that path. If no path is
        /// found, an ArgumentException is raised and handled below.
        /// </summary>
        private void _OnOverwriteBackupAck(object sender, MessageBoxEventArgs me)
		{
			try
			{
				if (DialogResult.Yes == me.DialogResult)
				{
					string path = me.State as string;
					if (null != path)
					{
                        try
                        {
                            Cursor.Current = Cursors.WaitCursor;
                        }
                        finally
                        {
                            Cursor.Current = Cursors.Default;
                        }
                        CreateBackup(path);
					}
					else
					{
						throw new ArgumentException(" Could not get path to Backup! ");
					}
				}
			}
			catch(GeneralException gex)
			{
				string strMessage = string.Empty;
				if (ReportForBackupAndRestore(gex.HResult, out strMessage))
				{
					_closeProgressDialog();
					_dclController.BackupFinished -= new BackupEventHandler(_OnBackupFinished);
					_bBackupFinishedEventOn = false;
					_modeMgr.Mode = ModeManager.GuiModes.Welcome;
					GTPUMessageBox.Show(this, null, _tpsRM.GetString("VIEWBR_TXT_BACKUPREJECTHEADING") + strMessage, _tpsRM.GetString("VIEWBR_TXT_CMDBACKUP"), MessageBoxIcon.Error, MessageBoxButtons.OK);
				}
				else
				{
					ExceptionHelp.HandleException(this, "ActionItem_Click", gex);
				}
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "_OnOverwriteBackupAck", ex);
			}
		}
		
        /// <summary>
		/// This method is called when the Exit item in the command-bar is clicked.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="ce">The <see cref="EventArgs"/> instance containing the event data.</param>
		protected override void CancelItem_Click(object sender, EventArgs ce)
		{
			// Cancel depends on the screen. On the controller-settings screen it restores the
			// check box and filter saved when that screen opened and returns to the restore
			// screen. On the advanced screen it returns to restore without applying the radios.
			// Anywhere else it clears the controller-settings choice, resets the path box and
			// returns to Welcome.
			try
			{
                if (isAdvanceRestoreSettings)
                {
                    isAdvanceRestoreSettings = false;
                    if (_last_restore_include_controller_setting_filter == RestoreIncludeControllerSettings.None)
                    {
                        _cbIncludeCS.Checked = false;
                        _restore_include_controller_setting_filter = RestoreIncludeControllerSettings.None;
                    }
                    else
                    {
                        _cbIncludeCS.Checked = true;
                        _restore_include_controller_setting_filter = RestoreIncludeControllerSettings.Default;
                    }
                    if (_dclController.State == Controller.StateType.Restore)
                    {
                        CancelItemEnabled = false;
                    }
                    _modeMgr.Mode = ModeManager.GuiModes.Restore;
                }
                else if (_modeMgr.Mode == ModeManager.GuiModes.RestoreAdvanced)
				{
					_modeMgr.Mode = ModeManager.GuiModes.Restore;
				}
				else
				{
		            _cbIncludeCS.Checked = false;
					_pathTextBox.Text = path2dir;
					_restore_include_controller_setting_filter = RestoreIncludeControllerSettings.None;
					_modeMgr.Mode = ModeManager.GuiModes.Welcome;
				}
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "CancelItem_Click", ex);
			}
        }

		/// <summary>
		/// Clicked when the advanced command item is clicked.
		/// </summary>
		private void _OnCmdBarItemZeroClick(object sender, EventArgs ce)
		{
			// Switches to the advanced include and ignore screen. The choices are applied only
			// when ActionItem_Click sees OK in that mode.
			try
			{
				_modeMgr.Mode = ModeManager.GuiModes.RestoreAdvanced;
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "_OnCmdBarItemZeroClick", ex);
			}
		}
        
        /// <summary>
		/// Evenhandler function, executed when one of the center buttons is clicked
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
		private void _OnPicButtonClick(object sender, EventArgs e)
		{
			// Each picture button's Tag holds the GuiModes it opens. The checks run in order:
			// manual full speed, a running backup, the right for the chosen action, and for
			// restore any executing task. Each failed check shows a message and leaves the mode
			// unchanged. Choosing backup also clears the controller-settings filter.
			try
			{
                if (_dclController.OperatingMode == Controller.OperatingModeType.ManualFullSpeed)
                {
                    GTPUMessageBox.Show(this, null, 
                                    _tpsRM.GetString("COMMON_TXT_INMANAULFULLSPEED"),
                                    _tpsRM.GetString("COMMON_TXT_INMANAULFULLSPEEDTITLE"),
                                    MessageBoxIcon.Warning, 
										MessageBoxButtons.OK);
                    return;
                }
                if (_dclController.BackupInProgress)
                {
                    GTPUMessageBox.Show(this, null, _tpsRM.GetString("VIEWBR_TXT_BACKUPING"), _tpsRM.GetString("COMMON_TXT_SYSINFOCAPTION"), MessageBoxIcon.Information, MessageBoxButtons.OK);
                    return;
                }
                else
                {
                    if (((ModeManager.GuiModes)((TpsCtrlPicButtonEx)sender).Tag) == ModeManager.GuiModes.Restore)
                    {
                        // Check UAS: UAS_RESTORE
                        if (null == _grantRestore)
                        {
                            GTPUMessageBox.Show(this, null,
                                                _tpsRM.GetString("VIEWUAS_TXT_ACCDENIEDMSG"),
                                                _tpsRM.GetString("VIEWUAS_TXT_ACCDENIED"),
                                                MessageBoxIcon.Information, MessageBoxButtons.OK);
                            return;
                        }

                        // check for running tasks with impact
                        if (IsAnyTaskExecuting())
                        {
                            GTPUMessageBox.Show(this, null, _tpsRM.GetString("VIEWBR_TXT_TASKRUNNING"), _tpsRM.GetString("COMMON_TXT_SYSINFOCAPTION"), MessageBoxIcon.Information, MessageBoxButtons.OK);
                            return;
                        }
                        _modeMgr.Mode = (ModeManager.GuiModes)((TpsCtrlPicButtonEx)sender).Tag;

                        // The action item is enabled on entering either screen so the operation
                        // can be started from it.
                        ActionItem.Enabled = true;
                    }
                    else // Backup mode
                    {
                        // Check UAS: UAS_BACKUP
                        if (null == _grantBackup)
                        {
                            GTPUMessageBox.Show(this, null,
                                                _tpsRM.GetString("VIEWUAS_TXT_ACCDENIEDMSG"),
                                                _tpsRM.GetString("VIEWUAS_TXT_ACCDENIED"),
                                                MessageBoxIcon.Information, MessageBoxButtons.OK);
                            return;
                        }

                        _restore_include_controller_setting_filter = RestoreIncludeControllerSettings.None;
                        _modeMgr.Mode = (ModeManager.GuiModes)((TpsCtrlPicButtonEx)sender).Tag;

                        ActionItem.Enabled = true;
                    }
                }
            }
			catch (GeneralException gex)
			{
                // A mastership rejection gets its own warning, and other controller errors are
                // handled generally.
                if (gex.HResult == (int)ReturnCodeRobAPI.E_MASTER_REJECT)
                {
                    GTPUMessageBox.Show(this, null, _tpsRM.GetString("VIEWBR_TXT_RESTOREREJECMASTERTHEADING"),
                                    _tpsRM.GetString("VIEWBR_TXT_RHWARNING"), MessageBoxIcon.Warning, MessageBoxButtons.OK);
                }
                else
                {
                    ExceptionHelp.HandleException(this, "_OnPicButtonClick", gex);
                }
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "_OnPicButtonClick", ex);
			}
		}
        
        /// <summary>
		/// File browser dialog
		/// </summary>
		private void _OnCmdFileBrowserClick(object sender, EventArgs e)
		{
			try
			{
				// Launch the folder browser.
				if(null == _browserDlg)
				{
					// The dialog starts in the configured default folder when UseDefaultPath finds
					// one, otherwise in the current directory of the file system. The result
					// arrives in _OnBrowserDlgClosed.
					_browserDlg = new GTPUFolderBrowserDialog();
					string path = string.Empty;
					if (UseDefaultPath(ref path))
					{
						_browserDlg.InitialDirectory = path;
						_browserDlg.SelectedPath = path;
					}
					else
					{
						_browserDlg.InitialDirectory = _dclFileSystem.CurrentDirectory;
						_browserDlg.SelectedPath = _dclFileSystem.CurrentDirectory;
					}
					_browserDlg.Title = _tpsRM.GetString("COMMON_TXT_FDLGOPENDIRTITLE");
					_browserDlg.Closed += new EventHandler(_OnBrowserDlgClosed);
					_browserDlg.ShowMe(this);
				}
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "_OnCmdFileBrowserClick", ex);
			}
		}

		/// <summary>
		/// On OK, the selected folder gets a trailing slash and is handled in one of three ways. A
		/// /USB path is shown and used as is. A path without ctrl: is shown as is and used with the
		/// prefix. A ctrl: path is shown without its first five characters, so ctrl:/a/b/ shows
		/// /a/b/. In backup mode the name is made unique for the new folder. The dialog is disposed
		/// and cleared whether OK or Cancel was pressed.
		/// </summary>
		private void _OnBrowserDlgClosed(object sender, EventArgs e)
		{
			try
			{
				string selectedDirectory = string.Empty;

				if (null != _browserDlg)
				{
					//	Check if Cancel button is pressed or not.
					if (DialogResult.OK == _browserDlg.DialogResult)
					{
						selectedDirectory = _browserDlg.SelectedPath;
						if (!selectedDirectory.EndsWith("/"))
						{
							selectedDirectory += "/";
						}
						if (selectedDirectory.StartsWith("/USB"))
						{
							_getPathTextBoxHeight(selectedDirectory);
							_pathTextBox.Text = selectedDirectory;
						}
						else if (!selectedDirectory.StartsWith("ctrl:"))
                        {
							_getPathTextBoxHeight(selectedDirectory);
							_pathTextBox.Text = selectedDirectory;
							selectedDirectory = string.Format("ctrl:{0}", selectedDirectory);
						}
						else
						{
							_getPathTextBoxHeight(selectedDirectory.Substring(5));
							_pathTextBox.Text = selectedDirectory.Substring(5);
						}
						_dclFileSystem.CurrentDirectory = selectedDirectory;
						if (_modeMgr.Mode == ModeManager.GuiModes.Backup)
						{
							string path = _pathTextBox.Text;
							string name = CreateUniqueName(path, _nameTextBox.Text);
							UpdateTextBoxes(path, name);
						}
					}
					//	Dispose browser object anyway
					try
					{
						if (null != _browserDlg)
						{
							_browserDlg.Dispose();
						}
						_browserDlg = null;
					}
					catch(Exception ex)
					{
						ExceptionHelp.HandleException(this, "_OnBrowserDlgClosed", ex);
					}
				}
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "_OnBrowserDlgClosed", ex);
			}
		}

		/// <summary>
		/// Opens the on-screen keyboard with the current backup name. _OnAlphapadClosing validates
		/// the entry and _OnAlphapadClosed applies it.
		/// </summary>
		private void _OnCmdAlphapadClick(object sender, EventArgs e)
		{
			try
			{
				// Launch the alphapad.
				AlphaPad alphapad = new AlphaPad();
				alphapad.SelectedText = _nameTextBox.Text;
				alphapad.Enabled = true;
				alphapad.Text = _tpsRM.GetString("VIEWBR_TXT_FDLGBACKUPTITLE");
				alphapad.Closing += new CancelEventHandler(_OnAlphapadClosing);
				alphapad.Closed += new EventHandler(_OnAlphapadClosed);
				alphapad.ShowMe(this);
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "_OnCmdAlphapadClick", ex);
			}
		}

		/// <summary>
		/// On OK, cancels the close when the name is empty or contains a character rejected by
		/// _backupFolderNameOK, so the keyboard stays open for correction.
		/// </summary>
		private void _OnAlphapadClosing(object sender, CancelEventArgs e)
		{
			try
			{
				AlphaPad alpha = sender as AlphaPad;
				if (DialogResult.OK == alpha.DialogResult)
				{
					if (!_backupFolderNameOK(alpha.SelectedText) || alpha.SelectedText == string.Empty)
					{
						GTPUMessageBox.Show(this, null, _tpsRM.GetString("COMMON_TXT_FDLGERRFOLDER"), _tpsRM.GetString("VIEWBR_TXT_RHWARNING"), MessageBoxIcon.Error, MessageBoxButtons.OK);
						e.Cancel = true;
					}
				}
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "_OnAlphapadClosing", ex);
			}
		}

		/// <summary>
		/// Applies an accepted name: one trailing slash is removed and the created-at path is
		/// rebuilt as path, name and slash. The keyboard is disposed whatever the result.
		/// </summary>
		private void _OnAlphapadClosed(object sender, EventArgs e)
		{
			try
			{
				AlphaPad alpha = sender as AlphaPad;
				if (DialogResult.OK == alpha.DialogResult)
				{
					string name = alpha.SelectedText;
					if (name.EndsWith("/"))
						name = name.Remove(name.Length - 1,1);

					_nameTextBox.Text = name;
					_createdAtTB.Text = string.Format("{0}{1}/", _pathTextBox.Text, _nameTextBox.Text);
				}
				alpha.Dispose();
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "_OnAlphapadClosed", ex);
			}
		}

		/// <summary>
		/// Builds the advanced restore screen: an include panel at x 36 and an ignore panel at x
		/// 348, each 256 by 280. The defaults are Include all and Ignore all, with both ID check
		/// boxes disabled until Options is chosen. The panels go into _components and are shown by
		/// _AddRemoveAdvancedRestoreControls.
		/// </summary>
		private void _CreateAdvancedRestoreView()
		{
			try
			{
				/////////////////////////////////
				// 	Restore Include panel
				_pnlinclude = new Panel();
				_pnlinclude.Size = new Size(256, 280);
				_pnlinclude.Location = new Point(36, 40);
				_components.Add(_pnlinclude);

				_rblblTitle = new Label();
				_rblblTitle.Font = TpsFont.Font12b;
				_rblblTitle.Text = _tpsRM.GetString("VIEWBR_TXT_INCLUDE");
				_rblblTitle.Size = new Size(208, 24);
				_rblblTitle.Location = new Point(16, 16);
				_pnlinclude.Controls.Add(_rblblTitle);

				_rbIncludeAll = new RadioButton();
				_rbIncludeAll.Font = TpsFont.Font12b;
				_rbIncludeAll.Text = _tpsRM.GetString("VIEWBR_TXT_SELIALL");
				_rbIncludeAll.Size = new Size(176, 24);
				_rbIncludeAll.Location = new Point(40, 56);
				_rbIncludeAll.Checked = true;
				_pnlinclude.Controls.Add(_rbIncludeAll);

				_rbIncludeCfg = new RadioButton();
				_rbIncludeCfg.Font = TpsFont.Font12b;
				_rbIncludeCfg.Text = _tpsRM.GetString("VIEWBR_TXT_SELICFG");
				_rbIncludeCfg.Size = new Size(176, 24);
				_rbIncludeCfg.Location = new Point(40, 104);
				_rbIncludeCfg.Checked = false;
				_pnlinclude.Controls.Add(_rbIncludeCfg);

				_rbIncludeModules = new RadioButton();
				_rbIncludeModules.Font = TpsFont.Font12b;
				_rbIncludeModules.Text = _tpsRM.GetString("VIEWBR_TXT_SELIMOD");
				_rbIncludeModules.Size = new Size(176, 24);
				_rbIncludeModules.Location = new Point(40, 144);
				_pnlinclude.Controls.Add(_rbIncludeModules);

				/////////////////////////////////
				// Restore Ignore panel
				_pnlignore = new Panel();
				_pnlignore.Size = new Size(256, 280);
				_pnlignore.Location = new Point(348, 40);
				_components.Add(_pnlignore);

				_lblTitle = new Label();
				_lblTitle.Font = TpsFont.Font12b;
				_lblTitle.Text = _tpsRM.GetString("VIEWBR_TXT_IGNORE");
				_lblTitle.Size = new Size(208, 24);
				_lblTitle.Location = new Point(16, 16);
				_pnlignore.Controls.Add(_lblTitle);

				_rdIgnoreAll = new RadioButton();
				_rdIgnoreAll.Font = TpsFont.Font12b;
				_rdIgnoreAll.Text = _tpsRM.GetString("VIEWBR_TXT_SELMALL");
				_rdIgnoreAll.Size = new Size(176, 24);
				_rdIgnoreAll.Location = new Point(40, 56);
				_rdIgnoreAll.Checked = true;
				_rdIgnoreAll.CheckedChanged += new EventHandler(_On_radiosChanged);
				_pnlignore.Controls.Add(_rdIgnoreAll);

				_rdIgnoreNone = new RadioButton();
				_rdIgnoreNone.Font = TpsFont.Font12b;
				_rdIgnoreNone.Text = _tpsRM.GetString("VIEWBR_TXT_SELMNONE");
				_rdIgnoreNone.Size = new Size(176, 24);
				_rdIgnoreNone.Location = new Point(40, 96);
				_rdIgnoreNone.Checked = false;
				_rdIgnoreNone.CheckedChanged += new EventHandler(_On_radiosChanged);
				_pnlignore.Controls.Add(_rdIgnoreNone);

				_rdOptions = new RadioButton();
				_rdOptions.Font = TpsFont.Font12b;
				_rdOptions.Text = _tpsRM.GetString("VIEWBR_TXT_SELMOPT");
				_rdOptions.Size = new Size(176, 24);
				_rdOptions.Location = new Point(40, 136);
				_rdOptions.Checked = false;
				_rdOptions.CheckedChanged += new EventHandler(_On_radiosChanged);
				_pnlignore.Controls.Add(_rdOptions);

				_chkSystemID = new System.Windows.Forms.CheckBox();
				_chkSystemID.Font = TpsFont.Font12b;
				_chkSystemID.Text = _tpsRM.GetString("VIEWBR_TXT_SELMOPT1");
				_chkSystemID.Size = new Size(144, 24);
				_chkSystemID.Location = new Point(64, 160);
				_chkSystemID.Enabled = false;
				_chkSystemID.Checked = false;
				_pnlignore.Controls.Add(_chkSystemID);

				_chkTemplateID = new System.Windows.Forms.CheckBox();
				_chkTemplateID.Font = TpsFont.Font12b;
				_chkTemplateID.Text = _tpsRM.GetString("VIEWBR_TXT_SELMOPT2");
				_chkTemplateID.Size = new Size(144, 24);
				_chkTemplateID.Location = new Point(64, 200);
				_chkTemplateID.Enabled = false;
				_chkTemplateID.Checked = false;
				_pnlignore.Controls.Add(_chkTemplateID);
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "_CreateAdvancedRestoreView", ex);
			}
		}

		/// <summary>
		/// helper function for creation of the dialog. Purely view oriented.
		/// A lot of hard coded stuff in here.
		/// </summary>
        private void _CreatePictureButtons()
		{
			try
			{
				// With the 640-wide view, the backup button is centred on x 195 and the restore
				// button on x 640 - 195 = 445. Both are vertically centred and raised 20 pixels,
				// with their labels 8 pixels below.
				int centerLine = 195; // the x-coordinates for the center of the picbuttons.
				int rcenterLine = Width - centerLine;
				int yUnder = 8;
				int lblWidth = 244;
				int lblHeight = 35;


				// A button is created when its right is granted or when the view level is not
				// View. Only an absent right combined with the View level leaves it uncreated, and
				// then its field stays null.
				if ((null != _grantBackup) || ((null == _grantBackup) && (!(UASViewLevelTypes.View.ToString().Equals(_uasViewLevel)))))
				{
					_picButtonBackup = new TpsCtrlPicButtonEx();
                    _picButtonBackup.Name = "BacResBacBtn";
					_picButtonBackup.TextPos = TpsCtrlPicButtonEx.TpsCtrlPicButtonExTextPos.BOTTOM;
					_picButtonBackup.UpImage = _tpsRM.GetImage("TpsBackup.png");
					_picButtonBackup.DownImage = null;
					_picButtonBackup.Tag = ModeManager.GuiModes.Backup;
					_picButtonBackup.Location = new Point(centerLine - _picButtonBackup.Width / 2, (Height - _picButtonBackup.Height) / 2 - 20);
					_picButtonBackup.ConnectionLinePos = TpsCtrlPicButtonEx.TpsCtrlPicButtonExConnectionLinePos.NO_LINE;
					_picButtonBackup.Click += new EventHandler(_OnPicButtonClick);
					_components.Add(_picButtonBackup);

					_lblBackup = new TpsLabel();
					_lblBackup.WordWrap = true;
					_lblBackup.Font = TpsFont.Font10b;
					_lblBackup.TextAlignment = ContentAlignment.TopCenter;
					_lblBackup.Width = lblWidth;
					_lblBackup.Height = lblHeight;
					_lblBackup.Location = new Point(centerLine - _lblBackup.Width / 2, _picButtonBackup.Bottom + yUnder);
					_lblBackup.Text = _tpsRM.GetString("VIEWBR_TXT_BBACKUP");
					_components.Add(_lblBackup);
				}
				
				if ((null != _grantRestore) || ((null == _grantRestore) && ( !(UASViewLevelTypes.View.ToString().Equals(_uasViewLevel)) )))
				{
					_picButtonRestore = new TpsCtrlPicButtonEx();
                    _picButtonRestore.Name = "BacResResBtn";
					_picButtonRestore.TextPos = TpsCtrlPicButtonEx.TpsCtrlPicButtonExTextPos.BOTTOM;
					_picButtonRestore.UpImage = _tpsRM.GetImage("TpsRestore.png");
					_picButtonRestore.DownImage = null;
					_picButtonRestore.Tag = ModeManager.GuiModes.Restore;
					_picButtonRestore.Location = new Point(rcenterLine - _picButtonRestore.Width / 2, (Height - _picButtonRestore.Height) / 2 - 20);
					_picButtonRestore.ConnectionLinePos = TpsCtrlPicButtonEx.TpsCtrlPicButtonExConnectionLinePos.NO_LINE;
					_picButtonRestore.Click += new EventHandler(_OnPicButtonClick);
					_components.Add(_picButtonRestore);

					_lblRestore = new TpsLabel();
					_lblRestore.WordWrap = true;
					_lblRestore.Font = TpsFont.Font10b;
					_lblRestore.TextAlignment = ContentAlignment.TopCenter;
					_lblRestore.Width = lblWidth;
					_lblRestore.Height = lblHeight;
					_lblRestore.Location = new Point(rcenterLine - _lblRestore.Width / 2, _picButtonRestore.Bottom + yUnder);
					_lblRestore.Text = _tpsRM.GetString("VIEWBR_TXT_BRESTORE");
					_components.Add(_lblRestore);
				}
			}
			catch(GeneralException gex)
			{
				ExceptionHelp.ReThrowException(this, "_CreatePictureButtons", gex);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "_CreatePictureButtons", ex);
			}
		}

        /// <summary>
        /// Reads the restore, backup and configuration-write rights and the view level; a grant is
        /// null when the right is not given. It runs at construction and again on each access
        /// change.
        /// </summary>
        private void _GetUASInfo()
        {
            try
            {
                _grantRestore = _dclController.CheckUASRights("UAS_RESTORE");
                _grantBackup = _dclController.CheckUASRights("UAS_BACKUP");
                _grantCfg = _dclController.CheckUASRights("UAS_CFG_WRITE");

                _uasViewLevel = _tpsFPSystemSettings.GetProperty("UASViewLevel", "level");
            }
            catch (GeneralException ex)
            {
                ExceptionHelp.ReThrowException(this, "_GetUASInfo", ex);
            }
            catch (Exception ex)
            {
                ExceptionHelp.GenerateException(this, "_GetUASInfo", ex);
            }
        }

		/// <summary>
		/// Creates the cmd bar and cmd items.
		/// </summary>
		/// <returns></returns>
		private void _CreateCmdBarAndCmdItems()
		{
			try
			{
				// Both command items start enabled, and the constructor then adjusts Cancel for
				// controller restore state.
				ActionItemEnabled = true;
				CancelItemEnabled = true;
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "_CreateCmdBarAndCmdItems", ex);
			}
		}
        
        /// <summary>
		/// Helper function for creating various buttons and texboxes.
		/// </summary>
		private void _CreateTextBoxAndBtns()
		{
			// Creates the path, name and created-at boxes and the browse and keyboard buttons.
			// With Width 640, the path box is 448 wide, the created-at box 448 + 128 = 576 wide,
			// and each button 108 wide. The path box sits at x (640 - 556) / 2 = 42, y 160, with
			// the name box 60 above it and the created-at box 60 below.
			try
			{
				// Create textbox.
				_pathTextBox = new TextBox();
				_pathTextBox.Multiline = true;
				_pathTextBox.WordWrap = true;
				_pathTextBox.ScrollBars = ScrollBars.Vertical;
				_pathTextBox.Font=TpsFont.Font13;
				_pathTextBox.TextAlign = HorizontalAlignment.Left;
				_pathTextBox.ReadOnly = true;
				_pathTextBox.BackColor = Color.White;
				Graphics g = CreateGraphics();
				g.MeasureString("Default",_pathTextBox.Font);
				_pathTextBox.Size = new Size( (70*Width)/100, 40 );
				
				_nameTextBox = new TextBox();
				_nameTextBox.Font=TpsFont.Font13;
				_nameTextBox.TextAlign = HorizontalAlignment.Left;
				_nameTextBox.Size = _pathTextBox.Size;
				_nameTextBox.ReadOnly = true;
				_nameTextBox.BackColor = Color.White;
				_nameTextBox.ScrollBars = ScrollBars.Vertical;
				_nameTextBox.Multiline = true;
				_nameTextBox.WordWrap = true;
				
				_createdAtTB = new TextBox();
				_createdAtTB.Font = TpsFont.Font13;
				_createdAtTB.TextAlign = HorizontalAlignment.Left;
				_createdAtTB.ReadOnly = true;
				_createdAtTB.Size =  new Size( _pathTextBox.Size.Width+(20*Width)/100, _pathTextBox.Size.Height);		
				_createdAtTB.ScrollBars = ScrollBars.Vertical;
				_createdAtTB.Multiline = true;
				_createdAtTB.WordWrap = true;

				_components.Add( _pathTextBox );
				_components.Add( _nameTextBox );
				_components.Add( _createdAtTB );

				// Create buttons.
				_cmdFileBrowser = new DRAVEVIO.Robotics.Tps.Windows.Forms.Button();
                _cmdFileBrowser.Name = "BacResFileBrwBtn";
				_cmdFileBrowser.Font = TpsFont.Font14b;
				_cmdFileBrowser.Text = "...";
				_cmdFileBrowser.Size = new Size((17*Width)/100, _nameTextBox.Height);
				_cmdFileBrowser.Click +=new EventHandler(_OnCmdFileBrowserClick);

                // The controller-settings check box is not put in _components. Dispose unhooks and
                // disposes it separately, as it does the menu item.
                _cbIncludeCS = new DRAVEVIO.Robotics.Tps.Windows.Forms.CheckBox();
                _cbIncludeCS.Checked = false;
                _cbIncludeCS.Font = TpsFont.Font12b;
				_cbIncludeCS.Location = new Point(42, 150);
				_cbIncludeCS.Size = new Size(300, 36);
                _cbIncludeCS.Text = _tpsRM.GetString("VIEWBR_TXT_CONTROLLER_SETTING_TITLE");
				_cbIncludeCS.Click += new EventHandler(_cboxIncludeControllerSettings_Click);
                _cmdBarAdvancedRestoreSettings = new DRAVEVIO.Robotics.Tps.Windows.Forms.MenuItem();
                _cmdBarAdvancedRestoreSettings.Width = 200;
                _cmdBarAdvancedRestoreSettings.Click += new EventHandler(_cmdBarAdvancedRestoreSettings_Click);

				_cmdAlphapad = new DRAVEVIO.Robotics.Tps.Windows.Forms.Button();
                _cmdAlphapad.Name = "BacResAlphaPadBtn";
				_cmdAlphapad.Font = TpsFont.Font14;
				_cmdAlphapad.Text = _tpsRM.GetString("COMMON_TXT_FDLGABC");
				_cmdAlphapad.Size = _cmdFileBrowser.Size;
				_cmdAlphapad.Click +=new EventHandler(_OnCmdAlphapadClick);

				// Set the view layout.
				_pathTextBox.Location = new Point((Width - (_pathTextBox.Width + _cmdFileBrowser.Width)) / 2, 160);
				_cmdFileBrowser.Location = new Point(_pathTextBox.Right + 5, _pathTextBox.Top);

				_nameTextBox.Location = new Point(_pathTextBox.Location.X, _pathTextBox.Location.Y - 60);
				_cmdAlphapad.Location = new Point(_nameTextBox.Right+5, _nameTextBox.Top);

				_createdAtTB.Location = new Point(_pathTextBox.Location.X, _pathTextBox.Location.Y + 60);


				_components.Add( _cmdFileBrowser );
				_components.Add( _cmdAlphapad );

			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "_CreateTextBoxAndBtns", ex);
			}
		}

		/// <summary>
		/// Translates a backup or restore error code into a message for the user.
		/// </summary>
		private bool ReportForBackupAndRestore(int hRes, out string message)
		{
			// Maps a controller return code to its resource text. Every code returns true,
			// including codes not listed, which are traced and leave the message empty. The two
			// file-system codes share the remote-file text.
			bool bReport = true;
			message = string.Empty;
			try
			{
				switch ((ReturnCodeRobAPI)hRes)
				{
					case ReturnCodeRobAPI.E_SYSTEM_ID_MISMATCH:
						message = _tpsRM.GetString("VIEWBR_TXT_RESTORESYSTEMIDMISMATCH");
						break;
					case ReturnCodeRobAPI.E_TEMPLATE_ID_MISMATCH:
						message = _tpsRM.GetString("VIEWBR_TXT_RESTORETEMPLATEIDMISMATCH");
						break;
					case ReturnCodeRobAPI.E_RESTORE_DIR_NOT_COMPLETE:
						message = _tpsRM.GetString("VIEWBR_TXT_RESTOREDIRNOTCOMPL");
						break;
					case ReturnCodeRobAPI.E_RESTORE_CFG_NOK:
						message = _tpsRM.GetString("VIEWBR_TXT_RESTORECFGNOK");
						break;
					case ReturnCodeRobAPI.E_CONFIG_IS_NOT_COMPLETE:
						message = _tpsRM.GetString("VIEWBR_TXT_RESTOREJBYSAFETY");
						break;
					case ReturnCodeRobAPI.E_FS_DIRECTORY_NOT_EMPTY:
					case ReturnCodeRobAPI.E_FS_REMOTE_ERROR:
						message = _tpsRM.GetString("VIEWBR_TXT_BACKUPREMOTEFILEERR");
						break;
					case ReturnCodeRobAPI.E_MAX_LIMIT:
						message = _tpsRM.GetString("VIEWBR_TXT_MAXLIMITERR");
						break;
					case ReturnCodeRobAPI.E_EXECUTION_STATE_REJECT:
						message = _tpsRM.GetString("VIEWBR_TXT_RESTOREJEXESTATE");
						break;
					case ReturnCodeRobAPI.E_BACKUP_GENERAL_FILE_ERROR:
						message = _tpsRM.GetString("VIEWBR_TXT_BACKUPGENERALFILEERR");
						break;
					case ReturnCodeRobAPI.E_BACKUP_DEVICE_FULL:
						message = _tpsRM.GetString("VIEWBR_TXT_BACKUPDEVFULL");
						break;
					case ReturnCodeRobAPI.E_RESTORE_INVALID_PATH:
						message = _tpsRM.GetString("VIEWBR_TXT_RESTOREINVALIDPATH");
						break;
					case ReturnCodeRobAPI.E_BACKUP_DEVICE_INVALID:
						message = _tpsRM.GetString("VIEWBR_TXT_BACKUPDEVINVALID");
						break;
					case ReturnCodeRobAPI.E_BACKUP_UNABLE_CREATE_DIR:
						message = _tpsRM.GetString("VIEWBR_TXT_BACKUPUNABLECREATEDIR");
						break;
					case ReturnCodeRobAPI.E_RESTORE_DIR_NOT_EXIST:
						message = _tpsRM.GetString("VIEWBR_TXT_RESTOREDIRNOTEXIST");
						break;
					case ReturnCodeRobAPI.E_BACKUP_DIR_NOT_EMPTY:
						message = _tpsRM.GetString("VIEWBR_TXT_BACKUPDIRNOTEMPTY");
						break;
					case ReturnCodeRobAPI.E_PATH_TOO_LONG:
						message = _tpsRM.GetString("VIEWBR_TXT_PATHTOOLONG");
						break;
					case ReturnCodeRobAPI.E_CFG_VERSION_ERROR:
						message = _tpsRM.GetString("VIEWBR_TXT_CFGVERSONERR");
						break;
					case ReturnCodeRobAPI.E_RESTORE_CS_ERROR:
						message = _tpsRM.GetString("VIEWBR_TXT_RESTOR_CS_ERROR");
						break;
					case ReturnCodeRobAPI.E_MODE_REJECT:
						message = _tpsRM.GetString("VIEWBR_TXT_RESTOR_MODE_REJECT_ERROR");
						break;
					case ReturnCodeRobAPI.E_RESTORE_MASTER_REJECT:
						message = _tpsRM.GetString("VIEWBR_TXT_RESTOR_MASTER_REJECT_ERROR");
						break;
					case ReturnCodeRobAPI.E_BACKUP_IN_PROGRESS:
						message = _tpsRM.GetString("VIEWBR_TXT_BACKUP_IN_PROGRESS_ERROR");
						break;
					case ReturnCodeRobAPI.E_UAS_REJECT:
						message = _tpsRM.GetString("VIEWBR_TXT_EXTENDED_RESTORE_UAS_REJECT_ERROR");
						break;
					case ReturnCodeRobAPI.E_MASTER_REJECT:
						message = _tpsRM.GetString("VIEWBR_TXT_EXTENDED_RESTORE_SYS_CTRL_E_RESOURCE_HELD");
						break;
					default:
						NetTrace.Write("[TpsViewBackupAndRestore] ReportForBackupAndRestore hRES = {0}\n", hRes);
						bReport = true;
						break;
				}
			}
			catch(GeneralException gex)
			{
				ExceptionHelp.ReThrowException(this, "ReportForBackupAndRestore", gex);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "ReportForBackupAndRestore", ex);
			}
			return bReport;
		}

		/// <summary>
		/// Uses the configured default name when one is set. Otherwise it builds the system name,
		/// then _Backup_, then the controller date as year digits followed by two-digit month and
		/// day, so month 3 and day 5 end the name in 0305.
		/// </summary>
		private string CreateName()
		{
			string name = BackupName;
			if (name.Length == 0)
			{
				DateTime now = _dclController.Time;
				string date = _formatDate(now.Year, now.Month, now.Day);
				name = string.Format("{0}_Backup_{1}", _dclController.SystemName, date);
			}
			return name;
		}

		/// <summary>
		/// When unique naming is on, tries the name, then name_1, name_2 and so on until no folder
		/// path plus candidate exists. The suffix is always added to the name passed in, so with
		/// name and name_1 taken the result is name_2. A controller error while checking ends the
		/// loop and returns the last candidate. With unique naming off, the name is returned
		/// unchanged.
		/// </summary>
		private string CreateUniqueName(string path, string name)
		{
			string result = name;
			if (UseUniqueName)
			{
				string uniqueName = name;
				try
				{
					int count = 0;
					while (_dclFileSystem.DirectoryExists(path + uniqueName))
					{
						count++;
						uniqueName = string.Format("{0}_{1}", name, count);
					}
				}
				catch(GeneralException)
				{
				}
				finally
				{
					result = uniqueName;
				}
			}
			return result;
		}

		/// <summary>
		/// Keeps the three boxes consistent: path, name, and a created-at value of path, name and
		/// slash. The path box is resized first.
		/// </summary>
		private void UpdateTextBoxes(string path, string name)
		{
			_getPathTextBoxHeight(path);
			_pathTextBox.Text = path;
			_nameTextBox.Text = name;
			_createdAtTB.Text = string.Format("{0}{1}/", path, name);
		}

		/// <summary>
		/// This method is supposed to translate paths from dev:path to C:\\WINCE50\\path
		/// </summary>
		private string ConvertFilePath(string path)
		{
			// Resolves a device-style path through controller environment variables. The device is
			// the text before the first ':' or '/', used only when that separator is at index 2 or
			// later, or the whole path when there is no separator. For DEV:sub with DEV set to X,
			// the result is X/sub with // collapsed, and for DEV: alone it is X. A path like /a/b
			// has its separator at 0 and is returned unchanged, as is any path whose device has no
			// variable.
			string result = path;
			try
			{
				char[] separators;
				separators = new char[]{':','/'};
				int separatorPos = path.IndexOfAny(separators);
				string device = string.Empty;

				if (separatorPos > 1)
				{
					device = path.Substring(0, separatorPos);
				}
				if (separatorPos < 0)
				{
					device = path;
				}
				if ((null != device) && (device.Length > 0))
				{

					//get the url of the target directory
					string sDir = string.Empty;
					_dclController.GetEnvVariable(device, ref sDir);
					if ((null != sDir) && (sDir.Length > 0))
					{
						if (separatorPos < 0)
						{
							result = sDir;
						}
						else
						{
							separatorPos++;
							if (path.Length > separatorPos)
							{
								string end = path.Substring(separatorPos);
								result = string.Format("{0}/{1}", sDir, end);
								result = result.Replace("//","/");
							}
							else //we have a path without a slash, meaning it's "EXEC:" or something like that. 
							{
								result = sDir;
							}
						}
					}
				}
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "ConvertFilePath", ex);
			}
			return result;
		}

		/// <summary>
		/// Gets the configured default path and accepts it only if the folder exists after
		/// conversion, in which case a trailing slash is ensured. Otherwise the path is emptied and
		/// the method returns false.
		/// </summary>
		private bool UseDefaultPath(ref string path)
		{
			bool result = false;
			try
			{
				result = UpdateBackupPath(ref path);

				// Check if the default path exists
				if (result && path != null && path != string.Empty)
				{
					// Change from device:/ to c:/ etc...
					path = ConvertFilePath(path);
					if (_dclFileSystem.DirectoryExists(path))
					{
						if (!path.EndsWith("/"))
						{
							path += "/";
						}
					}
					else
					{
						path = string.Empty;
						result = false;
					}
				}
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "UseDefaultPath", ex);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "UseDefaultPath", ex);
			}
			return result;
		}

		/// <summary>
		/// Returns the backup_path setting if it is set. Otherwise it asks the stored pendant
		/// default, and if one exists and can be written to backup_path, the stored default is
		/// cleared so the value moves into controller configuration once. Returns true when a path
		/// was found, even if the write failed.
		/// </summary>
		private bool UpdateBackupPath(ref string path)
		{
			bool result = false;
			try
			{
				path = BackupPath;
				result = path.Length > 0;
				if (!result)
				{
					result = _fpSysSettings.UseDefaultPath(ref path);
					if (result)
					{
						if (WriteBackupPath(path))
						{
							// if we used defaultpath && We successfully updated restore and backup regkeys
							using (FPDefPathSysSettings fp = new FPDefPathSysSettings())
							{
								fp.SetAndStoreBackupRestoreDefPath(string.Empty);
							}
						}
					}

					
				}
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "UpdateBackupPath", ex);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "UpdateBackupPath", ex);
			}
			return result;
		}

		/// <summary>
		/// Public entry that runs the same lookup, including moving a stored default into
		/// configuration, and discards the result.
		/// </summary>
		public void UpdateBackupSettings()
        {
            string path = string.Empty;
            UpdateBackupPath(ref path); // Ignore return value
        }

		/// <summary>
		/// A folder that does not exist counts as usable. An existing folder is usable only when
		/// its listing has at most two entries, and a null listing counts as not usable. The
		/// current directory is switched for the listing and restored afterwards.
		/// </summary>
		private bool _backupDirectoryOK(string dirPath)
		{
			bool bDirOK = true;
			try
			{
				if (_dclFileSystem.DirectoryExists(dirPath))
				{
					string oldDir = _dclFileSystem.CurrentDirectory;
					_dclFileSystem.CurrentDirectory = dirPath;
					DclFileInfo[] fileInfos;
					_dclFileSystem.GetFiles("", out fileInfos);
					if (fileInfos == null)
					{
						bDirOK = false;
					}
                    else if (fileInfos.Length > 2)
                    {
                        bDirOK = false;
                    }

					_dclFileSystem.CurrentDirectory = oldDir;
				}
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "_backupDirectoryOK", ex);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "_backupDirectoryOK", ex);
			}
			return bDirOK;
		}
        
        /// <summary>
        /// Starts an asynchronous backup. A name starting with a space is rejected with a message.
        /// The finished handler is subscribed before Backup is called. A /USB target is redirected:
        /// the controller writes to the temp USB_BACKUP folder and _OnBackupFinishedUpdate copies
        /// the result to the USB folder.
        /// </summary>
        private void CreateBackup( string backupPath )
        {
            try
            {
                tmpBackupDir = backupPath;
                if (_nameTextBox.Text.Substring(0, 1) == " ")
                {
                    GTPUMessageBox.Show(this, null, _tpsRM.GetString("VIEWBR_TXT_BACKUPINVALIDNAME"), _tpsRM.GetString("COMMON_TXT_WARNING"), MessageBoxIcon.Information, MessageBoxButtons.OK);
                    return;
                }
                _launchProgressDialog();
                
                _dclController.BackupFinished += new BackupEventHandler(_OnBackupFinished);
                _bBackupFinishedEventOn = true;
                if (backupPath.StartsWith("/USB"))
                {
                    // With an empty disk name this folder is ctrl:/temp/USB_BACKUP/. It is created
                    // when absent, and existing contents are left in place.
                    tmpBackupDir = "ctrl:" + disk + "/temp/USB_BACKUP/";
                    orgBackupDir = backupPath;
                    backupFromUSB = true;
                    using (FileSystem fs = new FileSystem())
                    {
                        if (!fs.DirectoryExists(tmpBackupDir))
                        {
                            fs.CreateDirectory(tmpBackupDir);
                        }
                    }
                }
                else
                {
                    backupFromUSB = false;
                }
                _dclController.Backup(tmpBackupDir);
                // The switch to BackupInProgress comes after Backup returns, so a rejected start
                // never reaches it.
                _modeMgr.Mode = ModeManager.GuiModes.BackupInProgress;
            }
            catch (GeneralException gex)
            {
                string strMessage = string.Empty;
                // Reported start errors close the progress dialog, remove the subscription, return
                // to Welcome and offer the empty-folder removal.
                if (ReportForBackupAndRestore(gex.HResult, out strMessage))
                {
                    _closeProgressDialog();
                    _dclController.BackupFinished -= new BackupEventHandler(_OnBackupFinished);
                    _bBackupFinishedEventOn = false;
                    _modeMgr.Mode = ModeManager.GuiModes.Welcome;
                    GTPUMessageBox.Show(this, new MessageBoxEventHandler(_deleteEmptyFolder), _tpsRM.GetString("VIEWBR_TXT_BACKUPREJECTHEADING") + strMessage, _tpsRM.GetString("VIEWBR_TXT_CMDBACKUP"), MessageBoxIcon.Error, MessageBoxButtons.OK);
                }
                else
                {
                    ExceptionHelp.ReThrowException(this, "ExecuteBackup", gex);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelp.GenerateException(this, "ExecuteBackup", ex);
            }
        }

        /// <summary>
        /// A folder holds a backup when it has a BACKINFO folder containing backinfo.txt and also a
        /// system.xml file. A slash is added first when the path ends in neither slash nor
        /// backslash.
        /// </summary>
        private bool ContainsBackup( string backupPath )
        {
            try
            {
                String path = backupPath;
                if ( !path.EndsWith("/") && !path.EndsWith("\\") )
                    path += "/";

                if ( !_dclFileSystem.DirectoryExists( String.Format("{0}BACKINFO", path) ) )
                    return false;

                if ( !_dclFileSystem.FileExists( String.Format("{0}BACKINFO/backinfo.txt", path) ) )
                    return false;

                if ( !_dclFileSystem.FileExists( String.Format("{0}system.xml", path) ) )
                    return false;

            }
            catch (GeneralException ge)
            {
                ExceptionHelp.ReThrowException( this, "ContainsBackup", ge );
            }
            catch (Exception e)
            {
                ExceptionHelp.GenerateException( this, "ContainsBackup", e );
            }
            return true;
        }

        /// <summary>
        /// Called when the target folder is not empty. If the folder holds a backup, the user is
        /// asked to overwrite it and Yes calls CreateBackup with the path; any other content only
        /// produces a warning.
        /// </summary>
        private void ShowPreBackupMessage( string backupPath )
        {
            try
            {
                if ( ContainsBackup( backupPath ) )
                {
                    GTPUMessageBox.Show( this, new MessageBoxEventHandler( _OnOverwriteBackupAck ),
                        _tpsRM.GetString("VIEWBR_TXT_REPLEXISTBACKUP"),
                        _tpsRM.GetString("VIEWBR_TXT_REPLBACKUPCAPT"),
                        MessageBoxIcon.Warning, 
                        MessageBoxButtons.YesNo,
                        backupPath );
                }
                else
                {
                    GTPUMessageBox.Show( this, null, _tpsRM.GetString("VIEWBR_TXT_BACKUPDIRNOTEMPTY"), _tpsRM.GetString("COMMON_TXT_WARNING"), MessageBoxIcon.Warning, MessageBoxButtons.OK);
                }
            }
            catch (GeneralException ge)
            {
                ExceptionHelp.ReThrowException(this, "ShowPreBackupMessage", ge);
            }
            catch (Exception e)
            {
                ExceptionHelp.GenerateException(this, "ShowPreBackupMessage", e);
            }
        }

        #region UI and view Modularization and such.
		/// <summary>
		/// The include and ignore panels are shown only in RestoreAdvanced mode and are removed on
		/// every update in other modes.
		/// </summary>
		private void _AddRemoveAdvancedRestoreControls()
		{
			try
			{

				if (_modeMgr.Mode == ModeManager.GuiModes.RestoreAdvanced)
				{
					MainPanel.Controls.Add(_pnlignore);
					MainPanel.Controls.Add(_pnlinclude);
				}
				else
				{
					MainPanel.Controls.Remove(_pnlignore);
					MainPanel.Controls.Remove(_pnlinclude);
				}
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "_AddRemoveAdvancedRestoreControls", ex);
			}
		}

		/// <summary>
		/// Rejects names containing any of the characters \ / : * ? " &lt; &gt; |. An empty name
		/// passes this check and is rejected by _OnAlphapadClosing instead.
		/// </summary>
		private bool _backupFolderNameOK(string folder)
		{
			bool ok = true;

			try
			{
				if(folder.IndexOf("\\") != -1)
					ok = false;
				if(folder.IndexOf("/") != -1)
					ok = false;
				if(folder.IndexOf(":") != -1)
					ok = false;
				if(folder.IndexOf("*") != -1)
					ok = false;
				if(folder.IndexOf("?") != -1)
					ok = false;
				if(folder.IndexOf("\"") != -1)
					ok = false;
				if(folder.IndexOf("<") != -1)
					ok = false;
				if(folder.IndexOf(">") != -1)
					ok = false;
				if(folder.IndexOf("|") != -1)
					ok = false;
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "_backupFolderNameOK", ex);
			}

			return ok;
		}

		/// <summary>
		/// Shows the path controls only in Backup and Restore modes. In those modes it first
		/// resolves the default folder: the configured default if it exists, else the BACKUP
		/// environment folder, created if absent, else on a controller error the current directory.
		/// The display keeps the path without ctrl:, while the file system gets the prefixed form,
		/// except /USB paths, which are used as is.
		/// </summary>
		private void _AddOrRemoveBackupControls()
		{
			try
			{
				// state dependant handling
				if (_modeMgr.Mode != ModeManager.GuiModes.Backup && _modeMgr.Mode != ModeManager.GuiModes.Restore)
				{
					MainPanel.Controls.Remove(_pathTextBox);
					MainPanel.Controls.Remove(_cmdFileBrowser);
					MainPanel.Controls.Remove(_nameTextBox);
					MainPanel.Controls.Remove(_cmdAlphapad);
					MainPanel.Controls.Remove(_createdAtTB);
                    MainPanel.Controls.Remove(_cbIncludeCS);
				}
				else
				{
					path2dir = string.Empty;
				
					// backup and restore mode
					// try to get path from CONFIG/MMC/BACKUP_DEFAULT

					string path = string.Empty;
					if (UseDefaultPath(ref path))
					{
						path2dir = path;
					}
					else
					{
						// no default path found
						// try to use device:/backup
						try
						{
							_dclController.GetEnvVariable("BACKUP", ref path2dir);
							if (!path2dir.EndsWith("/"))
							{
								path2dir += "/";
							}
							if (!_dclFileSystem.DirectoryExists(path2dir))
							{
								_dclFileSystem.CreateDirectory(path2dir);
							}
							_dclFileSystem.CurrentDirectory = path2dir;
						}
						catch(GeneralException gex)
						{
							path2dir = _dclFileSystem.CurrentDirectory;
							ExceptionHelp.TraceHandledSystemExceptions(this, "_AddOrRemoveBackupControls", gex, string.Format(" Could not resolve if directory '{0}' exist. Path is set to current directory ", path2dir));
						}
					}

					string tmpPath = string.Empty;
					if (!path2dir.StartsWith("/USB"))
					{
						if (path2dir.StartsWith("ctrl:"))
                        {
							tmpPath = path2dir;
							path2dir = path2dir.Substring(5);
                        }
                        else
                        {
                            tmpPath = string.Format("ctrl:{0}",path2dir);
                        }
					}
					else
					{
						tmpPath = path2dir;
					}
					// CurrentDirectory is set to the prefixed default folder before the
					// mode-specific layout, so later reads of it see that folder.
					_dclFileSystem.CurrentDirectory = tmpPath;
					if (_modeMgr.Mode == ModeManager.GuiModes.Restore)
					{
						if (!isAdvanceRestoreSettings)
						{
							_getPathTextBoxHeight(path2dir);
							// A path already in the box is kept, so a folder chosen before opening
							// the controller-settings screen is still there on return.
							_pathTextBox.Text = !string.IsNullOrEmpty(_pathTextBox.Text) ? _pathTextBox.Text : path2dir;
							MainPanel.Controls.Add(_pathTextBox);
							_pathTextBox.BringToFront();
							MainPanel.Controls.Add(_cmdFileBrowser);
							_cmdFileBrowser.BringToFront();
                            MainPanel.Controls.Remove(_cbIncludeCS);
						}
						else
						{
                            MainPanel.Controls.Remove(_pathTextBox);
                            MainPanel.Controls.Remove(_cmdFileBrowser);
                            MainPanel.Controls.Add(_cbIncludeCS);
                            _cbIncludeCS.BringToFront();
						}
					}
					else
					{
						// When name changes are disabled in configuration, the browse and keyboard
						// buttons and both boxes are disabled. The name comes from CreateName and
						// is made unique within the default folder.
						bool enable_change = !DisableNameChange;
						_cmdFileBrowser.Enabled = _cmdAlphapad.Enabled = enable_change;
						_pathTextBox.Enabled = _nameTextBox.Enabled = enable_change;

						string name = CreateName();
						string uname = CreateUniqueName(path2dir, name);
						UpdateTextBoxes(path2dir, uname);

						MainPanel.Controls.Add(_pathTextBox);
						_pathTextBox.BringToFront();
						MainPanel.Controls.Add(_cmdFileBrowser);
						_cmdFileBrowser.BringToFront();
						MainPanel.Controls.Add(_nameTextBox);
						_nameTextBox.BringToFront();
						MainPanel.Controls.Add(_cmdAlphapad);
						_cmdAlphapad.BringToFront();
						MainPanel.Controls.Add(_createdAtTB);
						_createdAtTB.BringToFront();
					}
				}

			}
			catch(GeneralException gex)
			{
				ExceptionHelp.ReThrowException(this, "_AddOrRemoveBackupControls 1", gex);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "_AddOrRemoveBackupControls 2", ex);
			}
		}

		/// <summary>
		/// Joins year, month and day, each passed through _formatInteger, so month 3 and day 5 give
		/// 03 and 05 after the year digits.
		/// </summary>
		private string _formatDate(int year, int month, int day)
		{
			string formatteddate = string.Empty;
			try
			{
				formatteddate = _formatInteger(year) + _formatInteger(month) + _formatInteger(day);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "_formatDate", ex);
			}
			return formatteddate;
		}

		/// <summary>
		/// Pads values below 10 with one leading zero: 7 gives 07 and 12 gives 12.
		/// </summary>
		private string _formatInteger(int integer)
		{
			string result = string.Empty;
			try
			{
				if (integer < 10)
				{
					result = "0" + integer;
				}
				else
				{
					result = integer.ToString();
				}
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "_formatInteger", ex);
			}
			return result;
		}

		/// <summary>
		/// Sets the menu and action text for the mode. In Restore, the advanced item is removed and
		/// then added again so it appears once, and the action text uses the extended-restore
		/// wording when controller settings are included. Modes without a branch get no menu.
		/// </summary>
		private void _UpdateCmdBar()
		{
			try
			{
				// adjust the menu for whatever mode we are in.
				if (_modeMgr.Mode == ModeManager.GuiModes.Backup)
				{
                    _mainMenu.MenuItems.Remove(_cmdBarAdvancedRestoreSettings);
					ActionItem.Text = _tpsRM.GetString("VIEWBR_TXT_CMDBACKUP");
					
					Menu = _mainMenu;
				}
				else if (_modeMgr.Mode == ModeManager.GuiModes.Restore)
				{
					if (!isAdvanceRestoreSettings)
					{
						_cmdBarAdvancedRestoreSettings.Text = _tpsRM.GetString("VIEWRST_TXT_ADVCMD");
						_mainMenu.MenuItems.Remove(_cmdBarAdvancedRestoreSettings);
						_mainMenu.MenuItems.Add(_cmdBarAdvancedRestoreSettings);
						ActionItem.Text = _restore_include_controller_setting_filter == RestoreIncludeControllerSettings.Default ? _tpsRM.GetString("VIEWBR_TXT_EXTENDED_RESTORE_RHWARNING") : _tpsRM.GetString("VIEWBR_TXT_CMDRES");
                        Menu = _mainMenu;
						_cmdFileBrowser.Enabled = true;
					}
					else
					{
						ActionItem.Text = _tpsRM.GetString("COMMON_TXT_OK");

						Menu = _mainMenu;
					}
				}
				else if (_modeMgr.Mode == ModeManager.GuiModes.RestoreAdvanced)
				{
                    _mainMenu.MenuItems.Remove(_cmdBarAdvancedRestoreSettings);
					ActionItem.Text = _tpsRM.GetString("COMMON_TXT_OK");

					Menu = _mainMenu;
				}
				else
				{
					Menu = null;
				}
			}
			catch(GeneralException gex)
			{
				ExceptionHelp.ReThrowException(this, "_UpdateCmdBar", gex);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "_UpdateCmdBar", ex);
			}
		}

		/// <summary>
		/// Picture buttons and labels are on screen only in Welcome and BackupInProgress. A button
		/// that was not created is null here.
		/// </summary>
		private void _AddRemovePicButtons()
		{
			try
			{
				if (_modeMgr.Mode == ModeManager.GuiModes.Welcome || _modeMgr.Mode == ModeManager.GuiModes.BackupInProgress)
				{
					MainPanel.Controls.Add(_picButtonBackup);
					MainPanel.Controls.Add(_picButtonRestore);
					MainPanel.Controls.Add(_lblBackup);
					MainPanel.Controls.Add(_lblRestore);
				}
				else
				{
					MainPanel.Controls.Remove(_picButtonBackup);
					MainPanel.Controls.Remove(_picButtonRestore);
					MainPanel.Controls.Remove(_lblBackup);
					MainPanel.Controls.Remove(_lblRestore);
				}
			}
			catch(GeneralException gex)
			{
				ExceptionHelp.ReThrowException(this, "_AddRemovePicButtons", gex);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "_AddRemovePicButtons", ex);
			}
		}

		/// <summary>
		/// Paints a one-pixel frame as four filled strips along the top, right, bottom and left
		/// edges.
		/// </summary>
		private void _drawBorder(PaintEventArgs pe)
		{
			try
			{
				_brush.Color = _bordercolor;
				pe.Graphics.FillRectangle(_brush, 0, 0, Width, _borderw);
				pe.Graphics.FillRectangle(_brush, Width - _borderw, 0, _borderw, Height);
				pe.Graphics.FillRectangle(_brush, 0, Height - _borderw, Width, _borderw);
				pe.Graphics.FillRectangle(_brush, 0, 0, _borderw, Height);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "_drawBorder", ex);
			}
		}

		/// <summary>
		/// Sets the title and icon from the mode on each paint. The controller-settings restore
		/// screen uses its own title.
		/// </summary>
		private void _drawHeading(PaintEventArgs pe)
		{
			try
			{
				string s = _tpsRM.GetString("VIEWBR_TXT_TITLE");
				Image icon = _tpsRM.GetImage("backup32x32.png");

				switch(_modeMgr.Mode)
				{
					case ModeManager.GuiModes.Backup:
						s = _tpsRM.GetString("VIEWBR_TXT_BTITLE");
						break;

					case ModeManager.GuiModes.Restore:
						s = isAdvanceRestoreSettings ? _tpsRM.GetString("VIEWBR_TXT_CONTROLLER_SETTING_TITLE") : _tpsRM.GetString("VIEWBR_TXT_RTITLE");
						icon = _tpsRM.GetImage("restore16x16.png");
						break;

					case ModeManager.GuiModes.RestoreAdvanced:
						s = _tpsRM.GetString("VIEWBR_TXT_RADVTITLE");
						icon = _tpsRM.GetImage("restore16x16.png");
						break;

					default:
						break;
				}

				Text = s;
				Icon = icon;
			}
			catch(GeneralException gex)
			{
				ExceptionHelp.ReThrowException(this, "_drawHeading", gex);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "_drawHeading", ex);
			}
		}
		/// <summary>
		/// Draws the intro line for the mode at (10, 8). In Welcome and BackupInProgress the text
		/// is empty unless both rights are absent and the level is View, in which case the
		/// no-access text is drawn.
		/// </summary>
		private void _drawMessage(PaintEventArgs pe)
		{
			try
			{
				_xbias = 10;
				_ybias = 8;
				_brush.Color = _textcolor;

                if ((_modeMgr.Mode == ModeManager.GuiModes.Welcome) || (_modeMgr.Mode == ModeManager.GuiModes.BackupInProgress))
                {
                    string strMsg = string.Empty;
                    if ((null == _grantBackup) && (null == _grantRestore) && (UASViewLevelTypes.View.ToString().Equals(_uasViewLevel)))
                    {
                        strMsg = _tpsRM.GetString("VIEWBR_TXT_NOACCESS");
                    }
                    pe.Graphics.DrawString(strMsg, TpsFont.Font12b, _brush, _xbias, _ybias);
                }
				else if (_modeMgr.Mode == ModeManager.GuiModes.Backup)
				{
					pe.Graphics.DrawString(_tpsRM.GetString("VIEWBR_TXT_BWELCOME"), TpsFont.Font12b, _brush, _xbias, _ybias);
				}
				else if (_modeMgr.Mode == ModeManager.GuiModes.Restore)
				{
					if (!isAdvanceRestoreSettings)
					{
						pe.Graphics.DrawString(_tpsRM.GetString("VIEWBR_TXT_RWELCOME"), TpsFont.Font12b, _brush, _xbias, _ybias);
					}
					else
					{
                        pe.Graphics.DrawString(_tpsRM.GetString("VIEWBR_TXT_EXTENDED_RESTORE_WELCOME"), TpsFont.Font12b, _brush, _xbias, _ybias);
					}
				}
			}
			catch(GeneralException gex)
			{
				ExceptionHelp.ReThrowException(this, "_drawMessage", gex);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "_drawMessage", ex);
			}
		}

		/// <summary>
		/// Draws each caption so that its measured bottom meets the top of its box, and centres the
		/// in-progress text in RestoreInProgress. In RestoreAdvanced it draws a one-pixel frame
		/// just outside each panel.
		/// </summary>
		private void _drawMiscStrings(PaintEventArgs pe)
		{
			try
			{
				_brush.Color = _textcolor;

				if (_modeMgr.Mode == ModeManager.GuiModes.Backup)
				{
					SizeF sze = pe.Graphics.MeasureString(_tpsRM.GetString("VIEWBR_TXT_PATHTITLE"), TpsFont.Font10b);
					pe.Graphics.DrawString(_tpsRM.GetString("VIEWBR_TXT_PATHTITLE"), TpsFont.Font10b, _brush, _pathTextBox.Left, _pathTextBox.Top - sze.Height);

					sze = pe.Graphics.MeasureString(_tpsRM.GetString("VIEWBR_TXT_NAMETITLE"), TpsFont.Font10b);
					pe.Graphics.DrawString(_tpsRM.GetString("VIEWBR_TXT_NAMETITLE"), TpsFont.Font10b, _brush, _nameTextBox.Left, _nameTextBox.Top - sze.Height);

					sze = pe.Graphics.MeasureString(_tpsRM.GetString("VIEWBR_TXT_CREATEDATTITLE"), TpsFont.Font10b);
					pe.Graphics.DrawString(_tpsRM.GetString("VIEWBR_TXT_CREATEDATTITLE"), TpsFont.Font10b, _brush, _createdAtTB.Left, _createdAtTB.Top - sze.Height);
				}
				else if (_modeMgr.Mode == ModeManager.GuiModes.Restore )
				{
					if (!isAdvanceRestoreSettings)
					{
						SizeF sze = pe.Graphics.MeasureString(_tpsRM.GetString("VIEWBR_TXT_RPATHTITLE"), TpsFont.Font10b);
						pe.Graphics.DrawString(_tpsRM.GetString("VIEWBR_TXT_RPATHTITLE"), TpsFont.Font10b, _brush, _pathTextBox.Left, _pathTextBox.Top - sze.Height);
					}
				}
				else if (_modeMgr.Mode == ModeManager.GuiModes.BackupInProgress)
				{
				}
                else if (_modeMgr.Mode == ModeManager.GuiModes.RestoreInProgress)
				{
                    SizeF sze = pe.Graphics.MeasureString(_tpsRM.GetString("VIEWBR_TXT_RPROGRESS"), TpsFont.Font14b);
                    pe.Graphics.DrawString(_tpsRM.GetString("VIEWBR_TXT_RPROGRESS"), TpsFont.Font14b, _brush, (Width - sze.Width) / 2, (Height - sze.Height) / 2);
				}
				else if (_modeMgr.Mode == ModeManager.GuiModes.RestoreAdvanced)
				{
					// Borders
					_brush.Color = _bordercolor;
					// _pnlinclude
					pe.Graphics.FillRectangle(_brush, _pnlinclude.Left-1, _pnlinclude.Top-1, _pnlinclude.Width+2, 1);
					pe.Graphics.FillRectangle(_brush, _pnlinclude.Left + _pnlinclude.Width + 1, _pnlinclude.Top-1, 1, _pnlinclude.Height+2);
					pe.Graphics.FillRectangle(_brush, _pnlinclude.Left-1, _pnlinclude.Top + _pnlinclude.Height + 1, _pnlinclude.Width+2, 1);
					pe.Graphics.FillRectangle(_brush, _pnlinclude.Left-1, _pnlinclude.Top-1, 1, _pnlinclude.Height+2);

					// _pnlignore
					pe.Graphics.FillRectangle(_brush, _pnlignore.Left-1, _pnlignore.Top-1, _pnlignore.Width+2, 1);
					pe.Graphics.FillRectangle(_brush, _pnlignore.Left + _pnlignore.Width + 1, _pnlignore.Top-1, 1, _pnlignore.Height+2);
					pe.Graphics.FillRectangle(_brush, _pnlignore.Left-1, _pnlignore.Top + _pnlignore.Height + 1, _pnlignore.Width+2, 1);
					pe.Graphics.FillRectangle(_brush, _pnlignore.Left-1, _pnlignore.Top-1, 1, _pnlignore.Height+2);
				}
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "_drawMiscStrings", ex);
			}
		}

		/// <summary>
		/// Picks the progress dialog mode: Backup and BackupInProgress map to BackupInProgress,
		/// PrepareRestoreFromUSB stays as it is, and any other mode maps to RestoreInProgress. The
		/// dialog opens through the host site saved by Install.
		/// </summary>
		private void _launchProgressDialog()
		{
			try
			{
                ModeManager.GuiModes mode = _modeMgr.Mode;
                if ((_modeMgr.Mode == ModeManager.GuiModes.BackupInProgress) || (_modeMgr.Mode == ModeManager.GuiModes.Backup))
                {
                    mode = ModeManager.GuiModes.BackupInProgress;
                }
                else if(_modeMgr.Mode == ModeManager.GuiModes.PrepareRestoreFromUSB)
                {
                    mode = ModeManager.GuiModes.PrepareRestoreFromUSB;
                }
                else
                {
                    mode = ModeManager.GuiModes.RestoreInProgress;
                }
                _prgView = new ProgressView(mode);
                TacDialogStatus ds;
                TacContainerContext cc;
				// GetContainerContext fills the context this view passes to OpenDialog.
				_itafSite.GetContainerContext(this,out cc);
				((ITafTPDialogSite)_itafSite).OpenDialog(ref  cc, _prgView, out ds );
			}
			catch(Exception ex)
            {
				ExceptionHelp.GenerateException(this, "_launchProgressDialog", ex);
			}
		}

		/// <summary>
		/// Does nothing when no progress dialog is open, so the error paths can call it freely.
		/// Otherwise it closes the dialog, disposes it and clears the field.
		/// </summary>
		private void _closeProgressDialog()
		{
			try
			{
				if (null != _prgView)
				{
					object o;
					TacContainerContext cc;
					_itafSite.GetContainerContext(this,out cc);
					((ITafTPDialogSite)_itafSite).CloseDialog(ref  cc, _prgView, out o);
					_prgView.Dispose();
					_prgView = null;
				}
			}
			catch(Exception ex)
            {
				ExceptionHelp.GenerateException(this, "_closeProgressDialog", ex);
			}

		}

		/// <summary>
		/// Turns a box's scroll bars off when its text fits on one measured line and on otherwise.
		/// The path box is adjusted here only in Backup mode; in other modes _getPathTextBoxHeight
		/// sets its scroll bars.
		/// </summary>
		private void _checkScrollBars()
		{
			try
			{
				Graphics g = CreateGraphics();
				if (_modeMgr.Mode == ModeManager.GuiModes.Backup)
				{
                    if (g.MeasureString(_pathTextBox.Text, _pathTextBox.Font).Width < _pathTextBox.Width)
						_pathTextBox.ScrollBars = ScrollBars.None;
					else
						_pathTextBox.ScrollBars = ScrollBars.Vertical;
				}

				if (g.MeasureString(_nameTextBox.Text, _nameTextBox.Font).Width < _nameTextBox.Width)
					_nameTextBox.ScrollBars = ScrollBars.None;
				else
					_nameTextBox.ScrollBars = ScrollBars.Vertical;

				if (g.MeasureString(_createdAtTB.Text, _createdAtTB.Font).Width < _createdAtTB.Width)
					_createdAtTB.ScrollBars = ScrollBars.None;
				else
					_createdAtTB.ScrollBars = ScrollBars.Vertical;
				g.Dispose();
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "_checkScrollBars", ex);
			}
		}

		/// <summary>
		/// Sizes the path box. In Backup mode it is one measured line plus 2 pixels. In other modes
		/// that height is multiplied by the number of wrapped lines, capped at 4 with a scroll bar.
		/// For text 900 wide in a 448 box, 900 / 448 = 2.01 has a fraction, so lines = 3.01, which
		/// is cast to 3. MainPanel_Paint then clamps the height to 40..100.
		/// </summary>
		private void _getPathTextBoxHeight(string textToFill)
		{
			try
			{
				float lines = 1;
				Graphics g = CreateGraphics();
				SizeF size = g.MeasureString(textToFill,TpsFont.Font13b);
				_pathTextBox.Height = (int)size.Height + 2;

				if (_modeMgr.Mode != ModeManager.GuiModes.Backup)
				{
					float numberOfLines = (size.Width / _pathTextBox.Width);
					float fraction = numberOfLines - (int)numberOfLines;
					if(fraction == 0)
						lines = numberOfLines;
					else
						lines = numberOfLines + 1;
					if(lines > 4)
					{
						_pathTextBox.ScrollBars = ScrollBars.Vertical;
						lines = 4;
					}
					else
					{
						_pathTextBox.ScrollBars = ScrollBars.None;
					}
					_pathTextBox.Height = _pathTextBox.Height * (int)lines;
				}
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "_getPathTextBoxHeight", ex);
			}
		}

		/// <summary>
		/// Paint handler that also applies mode updates deferred from other threads. Afterwards the
		/// path box height is clamped to 40..100 and the scroll bars are refreshed.
		/// </summary>
		protected void MainPanel_Paint(object sender, PaintEventArgs pe)
		{
			try
			{
                _drawHeading(pe);
				_drawMessage(pe);
				_drawMiscStrings(pe);

				if (_bThreadSwitch)
				{
					ModeUpdate();
					_bThreadSwitch = false;
				}
				
				// Adjust the height of the path textbox
				if (_pathTextBox.Height > 100)
				{
					_pathTextBox.Height = 100;
				}
				if (_pathTextBox.Height < 40)
				{
					_pathTextBox.Height = 40;
				}

				// Make scrollbars visible or not
				_checkScrollBars();
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "MainPanel_Paint", ex);
			}
		}

        #endregion
        #endregion
	
		/// <summary>
		/// Releases the view's controls and controller objects once, unhooking the backup, task,
		/// check box and menu handlers before disposing their sources. The null checks skip fields
		/// that Uninstall already cleared.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			try
			{
				if(!IsDisposed)
				{
					// if you have any managed member, dispose it here.
					
					if (disposing)
					{
						#region fields
						_tpsFPSystemSettings = null;
						if (null != _fpSysSettings)
						{
							_fpSysSettings.Dispose();
						}
						_fpSysSettings = null;
						#endregion
						// dispose our components.
						if (_components != null)
						{
							foreach(object obj in _components)
							{
								if (obj != null)
								{
									((Control)obj).Dispose();
								}
							}
						}

						if (null != _cfg)
						{
							_cfg.Dispose();
							_cfg = null;
						}
						if (null != _dclController)
						{
							// The BackupFinished handler is removed only while
							// _bBackupFinishedEventOn says it is still hooked.
							if (_bBackupFinishedEventOn)
							{
								_dclController.BackupFinished -= new BackupEventHandler(_OnBackupFinished);
							}
							_dclController.Dispose();
							_dclController = null;
						}
						if (null != _dclFileSystem)
						{
							_dclFileSystem.Dispose();
							_dclFileSystem = null;
						}
						if (null != _browserDlg)
						{
							_browserDlg.Dispose();
							_browserDlg = null;
						}
						_brush.Dispose();
                        // Each watched task is unhooked and then disposed, and the list itself is
                        // left in place.
                        if (null != _rapidTasks)
                        {
                            foreach (Task T in _rapidTasks)
                            {
                                T.ExecutionStateChange -= new Task.ExecutionStateChangeHandler(Rapid_ExecutionChange);
                                T.Dispose();
                            }
                        }
                        if (null != _rapid)
                        {
                            _rapid.Dispose();
                            _rapid = null;
                        }
                        if (null != _cbIncludeCS)
                        {
    				        _cbIncludeCS.Click -= new EventHandler(_cboxIncludeControllerSettings_Click);
                            _cbIncludeCS.Dispose();
                            _cbIncludeCS = null;
                        }
                        if (null != _cmdBarAdvancedRestoreSettings)
                        {
                            _cmdBarAdvancedRestoreSettings.Click -= new EventHandler(_cmdBarAdvancedRestoreSettings_Click);
                            _cmdBarAdvancedRestoreSettings.Dispose();
                            _cmdBarAdvancedRestoreSettings = null;
                        }
					}
					// base.Dispose runs only on the first call, inside the IsDisposed check.
					base.Dispose (disposing);
				}
			}
			catch(GeneralException gex)
			{
				ExceptionHelp.ReThrowException(this, "Dispose", gex);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "Dispose", ex);
			}
		}

		/// <summary>
		/// Fixes the view size at 640 by 390; the layout helpers compute their positions from it.
		/// </summary>
		private void InitializeComponent()
		{
			this.Size = new Size(640, 390);
		}

		/// <summary>
		/// Releases the controller and file system objects. Dispose later skips them because their
		/// fields are null.
		/// </summary>
		public void Uninstall()
		{
			// As a rule, only dispose objects you have created yourself.
			try
			{
				if (null != _dclController)
				{
					if (_bBackupFinishedEventOn)
					{
						_dclController.BackupFinished -= new BackupEventHandler(_OnBackupFinished);
					}
					_dclController.Dispose();
				}
				_dclController = null;
				
				if (null != _dclFileSystem)
				{
					_dclFileSystem.Dispose();
				}
				_dclFileSystem = null;
			}
			catch(GeneralException gex)
			{
				ExceptionHelp.ReThrowException(this, "Uninstall", gex);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "Uninstall", ex);
			}
		}

		/// <summary>
		/// Keeps the host site for opening dialogs and returns true in every case.
		/// </summary>
		public bool Install(object tafSite, object initData)
		{
			_itafSite = tafSite as ITafSite;
			return true;
		}

		/// <summary>
		/// Activate, Deactivate and OpenDialog do nothing, and CloseDialog returns a null result
		/// object.
		/// </summary>
		public void Activate()
		{
            // Do nothing
		}

		public void Deactivate()
		{
            // Do nothing
		}

        public void OpenDialog()
        {
            // Do nothing
        }

        public void CloseDialog(out object dialogResultObject)
        {
            dialogResultObject = null;
        }

        /// <summary>
        /// Waits for the controller to go offline after a restore. On the first OFFLINE status the
        /// handler removes itself and moves to the UI thread.
        /// </summary>
        private void _dclController_NetConnection(object sender, ConnectionArgs args)
        {
            try
            {
                if (args.Status == ConnectionStatus.OFFLINE)
                {
                    _dclController.NetConnection -= new ConnectionHandler(_dclController_NetConnection);
                    Invoke(new EventHandler(_vcRestartDialog), new object[] { this, EventArgs.Empty });
                }
            }
            catch (GeneralException gex)
            {
                ExceptionHelp.HandleException(this, "_dclController_NetConnection", gex);
            }
            catch (Exception ex)
            {
                ExceptionHelp.HandleException(this, "_dclController_NetConnection", ex);
            }
        }

        /// <summary>
        /// Returns to Welcome and shows the restart message with null passed for the buttons.
        /// Acknowledging it closes and disposes the view.
        /// </summary>
        private void _vcRestartDialog(object sender, EventArgs e)
        {
            try
            {
                _modeMgr.Mode = ModeManager.GuiModes.Welcome;
                MainPanel.Invalidate();

                GTPUMessageBox.Show(this, new MessageBoxEventHandler(_OnVCRestartMessageOK), _tpsRM.GetString("VIEWBR_TXT_VCRESTARTMSG"), _tpsRM.GetString("VIEWBR_TXT_VCRESTARTMSGCAP"), MessageBoxIcon.None, null);
            }
            catch (GeneralException gex)
            {
                ExceptionHelp.HandleException(this, "_vcRestartDialog", gex);
            }
            catch (Exception ex)
            {
                ExceptionHelp.HandleException(this, "_vcRestartDialog", ex);
            }
        }

        private void _OnVCRestartMessageOK(object sender, MessageBoxEventArgs e)
        {
            try
            {
                CloseMe();
                Dispose(true);
            }
            catch (GeneralException gex)
            {
                ExceptionHelp.HandleException(this, "_OnVCRestartMessageOK", gex);
            }
            catch (Exception ex)
            {
                ExceptionHelp.HandleException(this, "_OnVCRestartMessageOK", ex);
            }
        }

        /// <summary>
        /// Draws the same no-access line as _drawMessage, but tests the view level passed in rather
        /// than the field.
        /// </summary>
        private void _DrawMsgOnUpdateUAS(PaintEventArgs pe, string uasViewLevel)
        {
            string strUasViewLevel = uasViewLevel;
            try
            {
                _xbias = 10;
                _ybias = 8;
                _brush.Color = _textcolor;
                string s = string.Empty;
                if ((null == _grantBackup) && (null == _grantRestore) && (UASViewLevelTypes.View.ToString().Equals(strUasViewLevel)))
                {
                    s = _tpsRM.GetString("VIEWBR_TXT_NOACCESS");
                }
                pe.Graphics.DrawString(s, TpsFont.Font12b, _brush, _xbias, _ybias);
            }
            catch (GeneralException gex)
            {
                ExceptionHelp.ReThrowException(this, "_DrawMsgOnUpdateUAS", gex);
            }
            catch (Exception ex)
            {
                ExceptionHelp.GenerateException(this, "_DrawMsgOnUpdateUAS", ex);
            }
        }
        /// <summary>
        /// Access-change handler that acts only in Welcome mode. It rereads the rights and view
        /// level, then hides the picture buttons when both rights are absent at View level and
        /// shows them when both are absent at Administrator level. Other combinations leave
        /// visibility unchanged.
        /// </summary>
        private void UpdatePanelOnUASChange(object sender, TafReflectionMessage msg)
        {
            try
            {
                if (_modeMgr.Mode == ModeManager.GuiModes.Welcome)
                {
                    _GetUASInfo();

                    if ((null == _grantBackup) && (null == _grantRestore) &&
                        (UASViewLevelTypes.View.ToString().Equals(_uasViewLevel)))
                    {
                        foreach (Control ctrl in MainPanel.Controls)
                        {
                            if (ctrl is TpsCtrlPicButtonEx)
                            {
                                ctrl.Visible = false;
                            }
                        }
                    }
                    if ((null == _grantBackup) && (null == _grantRestore) && (UASViewLevelTypes.Administrator.ToString().Equals(_uasViewLevel)))
                    {
                        foreach (Control ctrl in MainPanel.Controls)
                        {
                            if (ctrl is TpsCtrlPicButtonEx)
                            {
                                ctrl.Visible = true;
                            }
                        }
                    }
                }
            }
            catch (GeneralException gex)
            {
                ExceptionHelp.ReThrowException(this, "UpdatePanel", gex);
            }
            catch (Exception ex)
            {
                ExceptionHelp.GenerateException(this, "UpdatePanel", ex);
            }
        }
    }
}
