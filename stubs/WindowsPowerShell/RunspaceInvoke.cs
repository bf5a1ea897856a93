// Stand-in for Windows PowerShell 5.1's RunspaceInvoke, which PowerShell 7 no longer has: runs
// scripts in a PowerShell 7 runspace of its own and returns their output. The runspace is opened
// at the first Invoke and stays open until Dispose, because a script block it makes is invoked
// later in other runspaces.
using System.Collections.ObjectModel;

namespace System.Management.Automation.Runspaces
{
    public class RunspaceInvoke : IDisposable
    {
        Runspace runspace = null;

        public Collection<PSObject> Invoke(string script)
        {
            if (runspace == null)
            {
                runspace = RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault2());
                runspace.Open();
            }
            using (Pipeline pipeline = runspace.CreatePipeline(script))
            {
                return pipeline.Invoke();
            }
        }

        public void Dispose()
        {
            if (runspace != null)
                runspace.Dispose();
        }
    }
}
