namespace GaldaVan.App.Services;

/// <summary>Asks the user for a game executable.</summary>
public interface IExecutablePicker
{
    /// <summary>The chosen file's local path, or null when the user cancels.</summary>
    Task<string?> PickExecutableAsync(string title, string fileTypeLabel);
}
