/*
 * Gives a request access to the local project service, a logger and an execution displayee built
 * over that service. The displayee gets physics through a callback on the user service, not a
 * fixed flag.
 */
using Hi.MachiningProcs;
using SyleMex_webservice.Disp;
using SyleMex_webservice.Environments;
using Microsoft.Extensions.Logging;
using System;


namespace SyleMex_webservice.Common;

public class ProjectDisplayeeService : IDisposable
{
    private bool disposedValue;

    /// <summary>
    /// 'Service program instance'
    /// </summary>
    public LocalProjectService ProjectService { get; }

    public ILogger<ProjectDisplayeeService> Logger { get; }

    /// <summary>
    /// The displayee of the project's execution; physics follows the user's setting.
    /// </summary>
    internal ExecutionDisplayee ExecutionDisplayee { get; }

    public ProjectDisplayeeService(LocalProjectService localProjectService, UserService userService, ILogger<ProjectDisplayeeService> logger)
    {
        ProjectService = localProjectService;
        Logger = logger;
        // The lambda reads userService.EnablePhysics at each call, so a later change to the user's
        // setting is seen.
        ExecutionDisplayee = new ExecutionDisplayee(localProjectService, () => userService.EnablePhysics);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Only the first call sets the flag; later calls do nothing.
        if (!disposedValue)
        {
            disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
