/*
 * Shows a dialog with one centred progress message for a backup, a restore or the preparation of a
 * restore from USB, chosen by the GUI mode given at construction. The mode never changes
 * afterwards. The constructor hooks MainPanel's Paint event, and on each repaint the handler sets
 * the dialog title and draws the message with a black brush the view owns. Dispose releases that
 * brush before the base dispose runs. OpenDialog does nothing and CloseDialog always hands back a
 * null result.
 */
using System;
using System.Drawing;
using System.Data;
using System.Windows.Forms;

using DRAVEVIO.Robotics.Dcl;
using DRAVEVIO.Robotics.Dcl.Cfg;
using DRAVEVIO.Robotics.Taf.Base;
using DRAVEVIO.Robotics.Tps.Base;
using DRAVEVIO.Robotics.Tps.Resources;
using DRAVEVIO.Robotics.Tps.Windows;
using DRAVEVIO.Robotics.Tps.Windows.Forms;
using DRAVEVIO.Robotics.TpsResServer;

namespace DRAVEVIO.Robotics.Tps.Views
{
    internal class ProgressView : GTPUMasterDialog, ITacDialog
    {
        #region 1. Members

        TpsResourceManager _tpsRM;
        /// <summary>
        /// Set once in the constructor and read only by the paint handler to pick the title and
        /// message keys.
        /// </summary>
        ModeManager.GuiModes _guiMode;
        /// <summary>
        /// Created once in the constructor and reused on every paint; Dispose releases it.
        /// </summary>
        SolidBrush _brush;

        #endregion

        #region 2. Construction and Destruction
        public ProgressView(ModeManager.GuiModes guiMode)
        {
            try
            {
                _guiMode = guiMode;
                _tpsRM = new TpsResourceManager();

                this._brush = new SolidBrush(Color.Black);

                this.Text = "";
                // Title and message are both set inside this handler, so the title stays empty
                // until MainPanel first paints.
                MainPanel.Paint += new PaintEventHandler(MainPanel_Paint);
            }
            catch (GeneralException ge)
            {
                // A GeneralException is passed on through ReThrowException, while any other
                // exception goes to GenerateException; the specific clause has to come first.
                ExceptionHelp.ReThrowException(this, "ProgressView", ge);
            }
            catch (Exception e)
            {
                ExceptionHelp.GenerateException(this, "ProgressView", e);
            }
        }
        #endregion

        #region 5. Eventhandling

        #region 5.1 Form Events
        protected override void Dispose(bool dispose)
        {
            try
            {
                // The brush is released before the base dispose runs.
                _brush.Dispose();
                base.Dispose(dispose);
            }
            catch (Exception e)
            {
                ExceptionHelp.GenerateException(this, "Dispose", e);
            }
        }
        #endregion

        #region Open/Close Dialog

        public void OpenDialog()
        {
        }
        /// <summary>
        /// Called when the CloseDialog method is called
        /// </summary>
        public void CloseDialog(out object dialogResultObject)
        {
            // The out parameter has to be assigned; this view returns no result.
            dialogResultObject = null;
        }
        /// <summary>
        /// Draws Progress message on the panel
        /// </summary>
        private void MainPanel_Paint(object sender, PaintEventArgs pe)
        {
            try
            {
                // Backup and BackupInProgress share the backup texts; every other mode, including
                // Welcome and Unknown, falls to the restore branch.
                if (_guiMode == ModeManager.GuiModes.BackupInProgress || _guiMode == ModeManager.GuiModes.Backup)
                {
                    Text = _tpsRM.GetString("VIEWBR_TXT_BTITLE");
                    // Measuring the text lets it be drawn centred: a 200 pixel wide string on a
                    // 640 pixel wide panel starts at x = (640 - 200) / 2 = 220. The centring uses
                    // the size of MainPanel, on which it draws.
                    SizeF strlenBackup = pe.Graphics.MeasureString(_tpsRM.GetString("VIEWBR_TXT_BPROGRESS"), TpsFont.Font14b);
                    pe.Graphics.DrawString(_tpsRM.GetString("VIEWBR_TXT_BPROGRESS"), TpsFont.Font14b, _brush, (MainPanel.Width - strlenBackup.Width) / 2, (MainPanel.Height - strlenBackup.Height) / 2);
                }
                else
                {
                    Text = _tpsRM.GetString("VIEWBR_TXT_RTITLE");
                    // PrepareRestoreFromUSB keeps the restore title but draws a different message
                    // key.
                    if (_guiMode == ModeManager.GuiModes.PrepareRestoreFromUSB)
                    {
                        SizeF strlenRestore = pe.Graphics.MeasureString(_tpsRM.GetString("VIEWBR_TXT_CPROGRESS"), TpsFont.Font14b);
                        pe.Graphics.DrawString(_tpsRM.GetString("VIEWBR_TXT_CPROGRESS"), TpsFont.Font14b, _brush, (MainPanel.Width - strlenRestore.Width) / 2, (MainPanel.Height - strlenRestore.Height) / 2);
                    }
                    else
                    {
                        SizeF strlenRestore = pe.Graphics.MeasureString(_tpsRM.GetString("VIEWBR_TXT_RPROGRESS"), TpsFont.Font14b);
                        pe.Graphics.DrawString(_tpsRM.GetString("VIEWBR_TXT_RPROGRESS"), TpsFont.Font14b, _brush, (MainPanel.Width - strlenRestore.Width) / 2, (MainPanel.Height - strlenRestore.Height) / 2);
                    }
                }
            }
            catch (Exception e)
            {
                // Paint errors go to HandleException, unlike the other catch blocks here, which
                // use GenerateException or ReThrowException.
                ExceptionHelp.HandleException(this, "MainPanel_Paint", e);
            }
        }
        #endregion
        #endregion

    }
}
