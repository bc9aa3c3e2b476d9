/*
 * Declares two modes, Backup as 0 and Restore as 1.
 */
using System.Windows;
using System.Windows.Controls;

namespace AltaVo.Views.Sys
{
    public enum BackupRestoreMode { Backup, Restore }
}
