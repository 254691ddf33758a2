/*
 * Provides test doubles for the update tests. Inert builds a proxy for any interface, and two
 * fakes stand in for the settings store and the update service. The fakes keep their state in
 * public members that the tests set and read.
 */
using System.Reflection;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Updates;

namespace GaldaVan.Tests.Updates;

/// <summary>Any interface whose members the test does not reach: defaults, completed tasks.</summary>
public class Inert : DispatchProxy
{
    public static T Of<T>() where T : class => Create<T, Inert>();

    /// <summary>
    /// Picks the result by return type: null for void, a completed Task for Task, a zeroed instance
    /// for value types, and null for every other reference type. Task&lt;T&gt; counts as another
    /// reference type, so a generic task member returns null rather than a task.
    /// </summary>
    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        var type = method?.ReturnType;
        if (type is null || type == typeof(void)) return null;
        if (type == typeof(Task)) return Task.CompletedTask;
        return type.IsValueType ? Activator.CreateInstance(type) : null;
    }
}

internal sealed class FakeSettingsStore : ISettingsStore
{
    public AppSettings Current { get; set; } = new();
    public event EventHandler<AppSettings>? SettingsChanged;
    public Task<AppSettings> LoadAsync(CancellationToken cancellationToken) => Task.FromResult(Current);
    public Task SaveAsync(AppSettings settings, CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Replaces Current with whatever mutate returns and raises SettingsChanged synchronously with
    /// it. SaveAsync stores nothing, so apart from the setter only this method changes Current.
    /// </summary>
    public Task UpdateAsync(Func<AppSettings, AppSettings> mutate, CancellationToken cancellationToken = default)
    {
        Current = mutate(Current);
        SettingsChanged?.Invoke(this, Current);
        return Task.CompletedTask;
    }
}

/// <summary>An update service that answers with a given result and records the install calls.</summary>
internal sealed class FakeUpdateService : IUpdateService
{
    public string CurrentVersion => "1.0.0";
    public UpdateCheckResult LastResult { get; set; } = new(UpdateAvailability.Disabled, "1.0.0");
    public bool IsUpdateReady { get; set; }
    public bool DownloadSucceeds = true;
    public int Downloads;
    public IReadOnlyList<string>? RestartArgs;
    public int Restarts;
    public event EventHandler<UpdateCheckResult>? StateChanged;

    /// <summary>
    /// Raises StateChanged with LastResult, then returns that same instance. The manual flag is
    /// ignored.
    /// </summary>
    public Task<UpdateCheckResult> CheckForUpdatesAsync(bool manual = false, CancellationToken cancellationToken = default)
    {
        StateChanged?.Invoke(this, LastResult);
        return Task.FromResult(LastResult);
    }

    /// <summary>
    /// Counts the call and sets IsUpdateReady to DownloadSucceeds, so a failing download also
    /// clears a ready flag that a test set by hand.
    /// </summary>
    public Task<bool> DownloadUpdatesAsync(IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        Downloads++;
        IsUpdateReady = DownloadSucceeds;
        return Task.FromResult(DownloadSucceeds);
    }

    public void ApplyUpdatesAndRestart(IReadOnlyList<string>? restartArgs = null)
    {
        Restarts++;
        RestartArgs = restartArgs;
    }
}
