/*
 * Serves as the process entry point. It runs the Velopack startup hook, raises the Windows timer
 * resolution for the whole run, resolves the data directory and configures Serilog, then builds
 * the dependency-injection container into App.Services. Before Avalonia starts, it loads settings,
 * applies command-line overrides, and then loads localization, the active preset and
 * firmware-update state, in that order. A failure before logging exists goes to a temp file and
 * stderr, later failures are logged as fatal, and both return exit code 1.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using GaldaVan.App.Composition;
using GaldaVan.App.Views;
using GaldaVan.Application.Orchestration;
using GaldaVan.Application.Services;
using GaldaVan.Core.Settings;
using GaldaVan.Devices.Firmware;
using GaldaVan.Infrastructure.Localization;
using GaldaVan.Infrastructure.Logging;
using GaldaVan.Infrastructure.Paths;
using GaldaVan.Infrastructure.Platform;
using Velopack;

namespace GaldaVan.App;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Called first, before any logging or UI, as Velopack expects for handling its install and
        // update hooks.
        VelopackApp.Build().Run();
        // Raise the Windows timer resolution BEFORE Serilog configure / DI build / Avalonia init.
        // Reverted in the finally below once we exit.
        WindowsTimerResolution.Begin();
        // The outer try makes sure the timer resolution is reverted on every exit path, including
        // the early return when logging setup fails.
        try
        {
            AppPaths paths;
            try
            {
                paths = new AppPaths(ResolvePortableDataRoot());
                Log.Logger = SerilogConfigurator.Configure(paths);
            }
            catch (Exception configEx)
            {
                // Serilog is not configured at this point, so the failure goes through the file
                // and stderr fallback instead of Log.
                ReportStartupFailure(configEx);
                return 1;
            }
            try
            {
                Log.Information("GaldaVan starting up. Data root: {Root}", paths.RootDirectory);

                var services = new ServiceCollection();
                CompositionRoot.Register(services, paths);
                App.Services = services.BuildServiceProvider();

                BootstrapAsync(App.Services).GetAwaiter().GetResult();

                // Blocks until the desktop lifetime ends and returns its exit code; the finally
                // then flushes the log.
                return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "GaldaVan failed to start");
                return 1;
            }
            finally
            {
                Log.CloseAndFlush();
            }
        }
        finally
        {
            WindowsTimerResolution.End();
        }
    }

    private static void ReportStartupFailure(Exception ex)
    {
        try
        {
            var sink = Path.Combine(
                Path.GetTempPath(), "GaldaVan-startup-error.txt");
            File.WriteAllText(sink,
                $"GaldaVan failed to start at {DateTimeOffset.Now:O}:" + System.Environment.NewLine
                + ex);
        }
        catch
        {
            // If even writing the report failed, nothing else we can do.
        }
        // The console write has its own guard so a missing or broken stderr cannot throw out of
        // the failure path.
        try { Console.Error.WriteLine("GaldaVan failed to start: " + ex); } catch { }
    }

    private static string? ResolvePortableDataRoot()
    {
        try
        {
            var baseDir = AppContext.BaseDirectory;
            // A portable.dat marker next to the executable puts data in a Data subfolder there;
            // otherwise null is passed to AppPaths, and any exception also yields null.
            return File.Exists(Path.Combine(baseDir, "portable.dat"))
                ? Path.Combine(baseDir, "Data")
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static async Task BootstrapAsync(IServiceProvider services)
    {
        var settingsStore = services.GetRequiredService<ISettingsStore>();
        await settingsStore.LoadAsync(CancellationToken.None).ConfigureAwait(false);

        // Overrides must come after LoadAsync so they replace the loaded values; they change the
        // in-memory Current settings object.
        ApplyCliOverrides(Environment.GetCommandLineArgs(), settingsStore.Current);

        var localization = services.GetRequiredService<ILocalizationService>();
        // Reads the language after the CLI overrides, although no override sets it.
        await localization.LoadAsync(settingsStore.Current.Language, CancellationToken.None).ConfigureAwait(false);

        var activePreset = services.GetRequiredService<IActivePresetService>();
        await activePreset.LoadAsync(CancellationToken.None).ConfigureAwait(false);

        var fw = services.GetRequiredService<IFirmwareUpdateService>();
        await fw.InitializeAsync(CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Unknown keys, and values that fail int parsing, are ignored, which leaves the loaded setting
    /// in place.
    /// </summary>
    internal static void ApplyCliOverrides(string[] args, AppSettings settings)
    {
        foreach (var raw in args)
        {
            // Only the exact flag counts; "--minimized=true" reaches the switch with key
            // "--minimized" and is ignored.
            if (string.Equals(raw, "--minimized", StringComparison.OrdinalIgnoreCase))
            {
                settings.StartMinimized = true;
                continue;
            }

            // Splits at the first '=': "--PORT=COM3" gives key "--port" and value "COM3" with its
            // case kept. An eq of 0 or less skips arguments with no '=' or that start with one.
            var eq = raw.IndexOf('=');
            if (eq <= 0) continue;

            var key = raw[..eq].ToLowerInvariant();
            var val = raw[(eq + 1)..];

            switch (key)
            {
                case "--port":
                    settings.Device.Serial.PortName = val;
                    break;
                case "--baud":
                    if (int.TryParse(val, out var baud)) settings.Device.Serial.BaudRate = baud;
                    break;
                case "--reboot-delay":
                    if (int.TryParse(val, out var delay)) settings.Device.Serial.RebootDelayMs = delay;
                    break;
                case "--telemetry":
                    settings.Telemetry.PreferredGameId = val;
                    // Choosing a game explicitly also turns off automatic game detection.
                    settings.Telemetry.AutoDetectGame = false;
                    break;
            }
        }
    }

    /// <summary>
    /// Public and static so Avalonia tooling can build the app the same way Main does.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
