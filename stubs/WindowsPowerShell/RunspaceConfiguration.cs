// Stand-in for Windows PowerShell 5.1's RunspaceConfiguration, which PowerShell 7 no longer has.
// It hands on to PowerShell 7's InitialSessionState: a snap-in is loaded as the PowerShell module
// of the same name, found through PSModulePath.
namespace System.Management.Automation.Runspaces
{
    public class RunspaceConfiguration
    {
        InitialSessionState initialSessionState = InitialSessionState.CreateDefault();

        public static RunspaceConfiguration Create()
        {
            return new RunspaceConfiguration();
        }

        public PSSnapInInfo AddPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            initialSessionState.ImportPSModule(new string[] { name });
            return null;
        }

        public static implicit operator InitialSessionState(RunspaceConfiguration configuration)
        {
            return configuration.initialSessionState;
        }
    }
}
