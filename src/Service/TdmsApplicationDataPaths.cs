/*
 * Builds the application's directory and file paths under the current user's Local AppData folder.
 * There is a root folder, Settings and Diagnostics subfolders below it, and the folder-settings
 * JSON file inside Settings. Each property recomputes its path on every read, and none of them
 * creates a directory or checks that one exists.
 */
using System;
using System.IO;

namespace TdmsLite.Service;

/// <summary>
/// Centralizes application-owned filesystem paths below Local AppData.
/// File-specific persistence remains outside this helper.
/// </summary>
internal static class TdmsApplicationDataPaths
{
    private const string ApplicationDirectoryName = "TdmsSlice";
    private const string SettingsDirectoryName = "Settings";
    private const string DiagnosticsDirectoryName = "Diagnostics";

    internal const string FolderSettingsFileName = "folder-settings.json";

    /// <summary>
    /// The path is built fresh on each get, so every other property follows whatever GetFolderPath
    /// returns at the time of the call.
    /// </summary>
    internal static string RootDirectoryPath
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                ApplicationDirectoryName);
        }
    }

    internal static string SettingsDirectoryPath
    {
        get
        {
            return Path.Combine(RootDirectoryPath, SettingsDirectoryName);
        }
    }

    internal static string DiagnosticsDirectoryPath
    {
        get
        {
            return Path.Combine(RootDirectoryPath, DiagnosticsDirectoryName);
        }
    }

    internal static string FolderSettingsFilePath
    {
        get
        {
            return Path.Combine(SettingsDirectoryPath, FolderSettingsFileName);
        }
    }
}
