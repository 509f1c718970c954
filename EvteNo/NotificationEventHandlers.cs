/*
 * Declares two event delegate types for closing notification dialogs; the first carries
 * CloseDialogsArgs and the second plain EventArgs.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using SOLRAZO.Platform.Logging;
using SOLRAZO.Platform.Win32Helper;

namespace EvteNo
{
    public delegate void NotificationCloseIntimationEventHandler(object sender, CloseDialogsArgs e);
    public delegate void NotificationCloseFirstDialogEventHandler(object sender, EventArgs e);
}
