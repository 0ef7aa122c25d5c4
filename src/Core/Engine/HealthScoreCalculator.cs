// SKELETON (issue 6): signatures only, replaced by the real calculator.
using System;
using System.Collections.Generic;
using PelviMex.Models;
namespace PelviMex.Core.Engine
{
    public class HealthScoreResult
    {
        public int Score { get; set; }
        public string Grade { get; set; }
        public string GradeLabel { get; set; }
        public string HeadlineSummary { get; set; }
        public List<ScoreDeduction> Deductions { get; set; }
    }
    public static class HealthScoreCalculator
    {
        public static HealthScoreResult Calculate(HardwareInfo hardware, List<EventFinding> findings, List<StartupItem> startupItems, List<JunkCategory> junkCategories, List<OptimizationItem> optimizationItems) { throw new NotImplementedException(); }
    }
}
