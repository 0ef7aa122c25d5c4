// SKELETON (issue 7)
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using PelviMex.Models;
namespace PelviMex.UI.Views
{
    public class OptimizerView : UserControl
    {
        public OptimizerView(Action<List<OptimizationItem>> executeOptimizations, Action rescan) { }
        public void Render(HealthReport report) { }
        public void SetDiskHealthWarning(bool isUnhealthy, string details) { }
        public void UpdateLicenseState(bool isPro) { }
        public void SetBusy(bool busy) { }
        public void ShowFeedback(string message, bool isSuccess) { }
    }
}
