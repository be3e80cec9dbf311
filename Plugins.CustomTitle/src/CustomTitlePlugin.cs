/*
 * Ties the jump-list retriever's enabled flag to the global app settings and prepares the local
 * custom-title rules file when the plugin is constructed. The constructor applies the current
 * settings snapshot once, subscribes for later changes, migrates an old rules file from the data
 * directory, then writes Resource.LocalizedText as the rules file if none exists yet. File errors
 * are logged rather than thrown. Dispose ends the settings subscription and disposes the title
 * retriever.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;

namespace Plugins.CustomTitle;

[Plugin]
public class CustomTitlePlugin : IDisposable
{
    private readonly CustomTitleRetreiver _customTitleRetreiver;
    private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
    private readonly IDisposable _appSettingsSubscription;

    public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever, CustomTitleRetreiver customTitleRetreiver)
    {
        _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            
        _customTitleRetreiver = customTitleRetreiver;

        var globalAppSettingsSnapshot = appSettings.GetSnapshot();
        // Applied once here so the flag is set before any update arrives; the subscription below
        // only reports later changes.
        OnAppSettingsUpdated(globalAppSettingsSnapshot);
            
        _appSettingsSubscription = appSettings.SafeSubscribe(OnAppSettingsUpdated);
            
        var dataDir = globalAppSettingsSnapshot.DataDir();
            
        // Migration runs before creation so that an existing old file is moved into place instead
        // of being shadowed by freshly written default text.
        MigrateFile(Path.Combine(dataDir, "ct.rules.json"), _customTitleRetreiver.GetLocalRulesFilePath());
        CreateLocalRuleFromGlobalIfItDoesntExist(_customTitleRetreiver.GetLocalRulesFilePath());
        
    }
        
    private void OnAppSettingsUpdated(IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        // A missing or null setting counts as disabled.
        var isEnabled = appSettingsSnapshot.Get<bool?>(AppSettingsKeys.IsEnabled) ?? false;
            
        _jumpListRecentFileRetriever.SetIsEnabled(isEnabled);
    }
        
    private void MigrateFile(string oldPath, string newPath)
    {
        try
        {
            if (File.Exists(oldPath))
            {
                // Cases in order: an old file equal to Resource.LocalizedText is deleted;
                // otherwise it is moved if the new path is free, or replaces a new file that still
                // holds Resource.LocalizedText. If both files exist and neither matches that text,
                // both stay untouched.
                if (File.ReadAllText(oldPath) == Resource.LocalizedText)
                {
                    File.Delete(oldPath);
                }
                else if (File.Exists(newPath) == false)
                {
                    EnsureDirExists(newPath);
                    File.Move(oldPath, newPath);
                }
                else if (File.ReadAllText(newPath) == Resource.LocalizedText)
                {
                    // File.Move throws when the destination exists, so the default copy is deleted
                    // first.
                    File.Delete(newPath); 
                    File.Move(oldPath, newPath);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged and swallowed, so plugin construction goes on with whatever
            // files exist.
            ApplicationLog.WriteError(ex);
        }
            
    }
        
    private void CreateLocalRuleFromGlobalIfItDoesntExist(string rulesPath)
    {
        try
        {
            if(File.Exists(rulesPath) == false)
            {
                EnsureDirExists(rulesPath);
                File.WriteAllText(rulesPath, Resource.LocalizedText);
                ApplicationLog.WriteInfo("Custom Title plugin loaded, using rules file at {rulesFile}", rulesPath);
            }
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }
    
    private static void EnsureDirExists(string newPath)
    {
        string newRulesDir = Path.GetDirectoryName(newPath);
        // Path.GetDirectoryName returns null for a root path, so no directory is created then.
        if (newRulesDir != null && Directory.Exists(newRulesDir) is false)
        {
            Directory.CreateDirectory(newRulesDir);
        }
    }

    public void Dispose()
    {
        _appSettingsSubscription.Dispose();
        _customTitleRetreiver.Dispose();
    }
}
