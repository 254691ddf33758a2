using System.Runtime.CompilerServices;
using GaldaVan.Infrastructure.Paths;

namespace GaldaVan.Tests.Infrastructure;

/// <summary>Repository files the tests read, and a temporary data root that deletes itself.</summary>
internal static class TestData
{
    /// <summary>
    /// The repository root: the folder holding GaldaVan.sln above the test binaries, or else the
    /// one three levels above this source file.
    /// </summary>
    public static string RepoRoot { get; } = FindRoot();

    public static string AppResources => Path.Combine(RepoRoot, "007_GaldaVanApp", "src", "Resources");

    private static string FindRoot([CallerFilePath] string sourceFile = "")
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "GaldaVan.sln")))
                return dir.FullName;
        }

        return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(sourceFile)!, "..", "..", ".."));
    }
}

internal sealed class TempRoot : IDisposable
{
    public TempRoot()
    {
        Directory = Path.Combine(Path.GetTempPath(), "galdavan-tests-" + Guid.NewGuid().ToString("N"));
        Paths = new AppPaths(Directory);
    }

    public string Directory { get; }

    public AppPaths Paths { get; }

    public void Dispose()
    {
        try
        {
            System.IO.Directory.Delete(Directory, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
