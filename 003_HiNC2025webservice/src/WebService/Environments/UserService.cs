/*
 * Keeps one user's UserConfig and the step columns it shows. SaveUserConfig writes the config as
 * XML to UserConfigPath, and LooseSaveUserConfig hands that same save to a LooseRunner that the
 * service owns and disposes. StepPresentAccessDictionary rebuilds a key-to-accessor map on each
 * read. It combines MachiningStep properties carrying PresentAttribute with
 * AdditionalStepPresentAccess. DisplayedStepPresentAccessList picks entries from that map in the
 * order of UserConfig.DisplayedStepPresentKeyList and drops physics keys unless EnablePhysics
 * holds.
 */
using Hi.Cbtr;
using Hi.Common;
using Hi.Licenses;
using Hi.MachiningSteps;
using SyleMex_webservice.Common;
using System.Reflection;

namespace SyleMex_webservice.Environments;

public class UserService : IDisposable
{
    private readonly Microsoft.Extensions.Logging.ILogger? _logger;
    public string? UserConfigPath { get; set; }
    /// <summary>
    /// Physics needs both the user's ShowPhysicsOptions and a logged-in Physics license, and either
    /// one being false turns it off.
    /// </summary>
    public bool EnablePhysics => UserConfig.ShowPhysicsOptions && IsPhysicsLicensed;
    public bool IsPhysicsLicensed => Hi.Licenses.License.IsLoggedIn(AuthFeature.Physics);
    public UserConfig UserConfig { get; set; } = new UserConfig();
    public Dictionary<string, PresentAccess> AdditionalStepPresentAccess { get; set; } = new Dictionary<string, PresentAccess>();
    public object? SelectedItem { get; set; }

    #region SaveConfig
    private LooseRunner SaveConfigLooseRunner;
    #endregion

    public UserService(Microsoft.Extensions.Logging.ILogger? logger)
    {
        _logger = logger;

        SaveConfigLooseRunner = new LooseRunner(logger);

    }

    public UserService(UserConfig userConfig, Microsoft.Extensions.Logging.ILogger? logger)
    : this(logger)
    {
        UserConfig = userConfig;
    }


    public void SaveUserConfig()
    {
        try
        {
            // With no path set, nothing is written.
            if (UserConfigPath is not null)
            {
                // GetFullPath resolves a relative path against the process's current directory.
                // The folder is then created if missing, and the bare file name is passed as
                // relFile.
                var userConfigPath = Path.GetFullPath(this.UserConfigPath);
                var userConfigDir = Path.GetDirectoryName(userConfigPath);
                if (!String.IsNullOrEmpty(userConfigDir)) Directory.CreateDirectory(userConfigDir);
                this.UserConfig.MakeXmlSource(userConfigDir!, Path.GetFileName(userConfigPath), false).Save(userConfigPath);
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, so callers get no signal that the save failed.
            _logger?.LogError(ex, "{Message}", ex.Message);
        }

    }


    public void LooseSaveUserConfig()
    {
        // The cancellation token that TryRun supplies is not used, so a started save runs to its
        // end.
        SaveConfigLooseRunner.TryRun((token) =>
        {
            SaveUserConfig();
        });
    }
    public Dictionary<string, Hi.MachiningSteps.PresentAccess> StepPresentAccessDictionary
    {
        get
        {
            // Reflection runs on every read, so code using the map many times should hold one
            // result, as DisplayedStepPresentAccessList does. Each accessor reads the property
            // from the step object passed to it.
            var dict = typeof(Hi.MachiningSteps.MachiningStep).GetProperties()
            .Where(p => p.GetCustomAttribute<Hi.MachiningSteps.PresentAttribute>() is not null)
            .ToDictionary(
                prop => prop.Name,
                prop => new Hi.MachiningSteps.PresentAccess(prop.GetCustomAttribute<Hi.MachiningSteps.PresentAttribute>()!, (step) =>
                {
                    return prop.GetValue(step);
                })
            );
            // This Dictionary constructor throws ArgumentException on a repeated key, so an
            // AdditionalStepPresentAccess key must not equal a reflected property name.
            return new Dictionary<string, PresentAccess>(AdditionalStepPresentAccess.Concat(dict));
        }
    }
    public List<string> CandidateStepPresentKeyList
    {
        get
        {
            return this.StepPresentAccessDictionary.Keys.ToList();
        }
    }

    public List<KeyValuePair<string, PresentAccess>> DisplayedStepPresentAccessList
    {
        get
        {
            List<string> displayedStepPresentKeyList = this.UserConfig.DisplayedStepPresentKeyList;
            List<KeyValuePair<string, PresentAccess>> presentAccessList = new List<KeyValuePair<string, PresentAccess>>(displayedStepPresentKeyList.Count);
            // The map and the physics flag are taken once before the loop, not once per key.
            var dict = StepPresentAccessDictionary;
            var enablePhysics = EnablePhysics;
            // Example: keys StepIndex, AvgAbsTorque_Nm and Missing, with physics off and IsPhysics
            // true only for the torque key, return one entry, StepIndex. Keys absent from the map
            // are dropped without error.
            foreach (var displayedStepPresentKey in displayedStepPresentKeyList)
            {
                if (!enablePhysics && Common.StepPhysicsKeys.IsPhysics(displayedStepPresentKey)) continue;
                if (dict.TryGetValue(displayedStepPresentKey, out var presentAccess))
                {
                    presentAccessList.Add(new KeyValuePair<string, PresentAccess>(displayedStepPresentKey, presentAccess));
                }
            }
            return presentAccessList;
        }
    }


    #region IDisposable implementation
    private bool disposedValue;

    protected virtual void Dispose(bool disposing)
    {
        // disposedValue makes repeated Dispose calls do nothing.
        if (!disposedValue)
        {
            if (disposing)
            {
                SaveConfigLooseRunner.Dispose();
            }

            disposedValue = true;
        }
    }


    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
    #endregion
}
