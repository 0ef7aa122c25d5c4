// SKELETON (issue 4): signatures only, replaced by the real runner.
using System;
using System.Text;
namespace PelviMex.Core.SystemUtil
{
    public static class CommandRunner
    {
        public static string GetSystem32ToolPath(string exe) { throw new NotImplementedException(); }
        public static CommandResult RunHidden(string file, string args, int timeoutMs, Encoding enc, Action<string> onOutput) { throw new NotImplementedException(); }
        public static int? QueryPcieAspmAcValue() { throw new NotImplementedException(); }
        public static bool SetPcieAspmAcValue(int value) { throw new NotImplementedException(); }
    }
}
