// SKELETON (issue 7)
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using PelviMex.Models;
namespace PelviMex.UI.Views
{
    public class RestoreView : UserControl
    {
        public RestoreView(Action<BackupSnapshot> restoreSnapshot, Action refreshSnapshots, Action createRestorePoint) { }
        public void RenderSnapshots(List<BackupSnapshot> snapshots) { }
        public void UpdateLicenseState(bool isPro) { }
        public void SetBusy(bool busy) { }
        public void SetRestorePointBusy(bool busy) { }
        public void ShowFeedback(string message, bool isSuccess) { }
    }
}
