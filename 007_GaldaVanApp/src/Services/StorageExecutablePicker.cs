using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Microsoft.Win32;

namespace GaldaVan.App.Services;

// Picks an executable with the native Avalonia file dialog, starting in the Steam library folder when one
// is found. Returns null when the dialog is cancelled or the platform can't open files.
public sealed class StorageExecutablePicker : IExecutablePicker
{
    public async Task<string?> PickExecutableAsync(string title, string fileTypeLabel)
    {
        // Only a classic desktop lifetime with a main window can own the dialog. Anything else
        // returns null, the same as a cancel.
        if (global::Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime || lifetime.MainWindow is not { } owner)
            return null;

        IStorageProvider storage = owner.StorageProvider;
        if (!storage.CanOpen) return null;

        IStorageFolder? suggestedFolder = null;
        string? steamCommon = FindSteamCommonFolder();
        if (steamCommon is not null)
            suggestedFolder = await storage.TryGetFolderFromPathAsync(steamCommon);

        IReadOnlyList<IStorageFile> files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = suggestedFolder,
            FileTypeFilter = [new FilePickerFileType(fileTypeLabel) { Patterns = ["*.exe"] }],
        });

        // Single selection, so only the first file matters. TryGetLocalPath gives null for
        // non-local files, so a pick can still return null.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    private static string? FindSteamCommonFolder()
    {
        try
        {
            // The registry read is Windows-only; any failure just means no suggested folder.
            string? steamPath = null;
            if (OperatingSystem.IsWindows())
                steamPath = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;

            // When the registry gives nothing, falls back to the default Program Files (x86)
            // install.
            if (steamPath is null)
                steamPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");

            string commonDir = Path.Combine(steamPath, "steamapps", "common");
            return Directory.Exists(commonDir) ? commonDir : null;
        }
        catch
        {
            return null;
        }
    }
}
