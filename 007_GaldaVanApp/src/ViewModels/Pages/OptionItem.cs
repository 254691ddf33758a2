/*
 * Immutable pair of an option identifier and its display label.
 */
namespace GaldaVan.App.ViewModels.Pages;

public sealed record OptionItem(string Id, string Label);
