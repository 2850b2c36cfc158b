/*
 * Outcomes a startup gate can report: continue, exit the application, or require a restart.
 */
namespace BridaVio.Futures.Integration.RuntimeHost
{
    public enum RenlevexStartupGateResult
    {
        Continue,
        ExitApplication,
        RestartRequired
    }

}
