// Stand-in for Windows PowerShell 5.1's RunspaceInvoke, which PowerShell 7 no longer has: runs a
// script in a PowerShell 7 runspace and returns its output. The runspace is opened once and stays
// open, because a script block it makes is invoked later in other runspaces.
using System.Collections.ObjectModel;

namespace System.Management.Automation.Runspaces
{
    public class RunspaceInvoke
    {
        static Runspace runspace = null;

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
    }
}
