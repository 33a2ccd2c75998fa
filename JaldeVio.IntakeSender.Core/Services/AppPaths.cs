/*
 * Works out where the app keeps its data. If no root is given it uses a JaldeVio\IntakeSender
 * folder under the user's local application data, then puts settings.json in that folder and
 * creates the folder.
 */
using System;
using System.IO;

namespace JaldeVio.IntakeSender.Core.Services;

public sealed class AppPaths
{
    public AppPaths(string? rootDirectory = null)
    {
        RootDirectory = string.IsNullOrWhiteSpace(rootDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldeVio", "IntakeSender")
            : Path.GetFullPath(rootDirectory);
        SettingsFilePath = Path.Combine(RootDirectory, "settings.json");
        Directory.CreateDirectory(RootDirectory);
    }

    public string RootDirectory { get; }
    public string SettingsFilePath { get; }
}
