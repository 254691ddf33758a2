using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using GaldaVan.Core.Devices.Firmware;

namespace GaldaVan.Devices.Firmware;

/// <summary>
/// Registers the firmware catalog, the AVR flasher and the shared flash-in-progress gate.
/// The flasher also needs <c>ISerialPortEnumerator</c>, <c>IGaldaVanDeviceDiscovery</c>,
/// <c>ISettingsStore</c> and logging from the host.
/// </summary>
public static class FirmwareServiceCollectionExtensions
{
    /// <param name="resourceAssembly">Assembly that embeds <c>firmware-service.json</c> and its binaries.</param>
    /// <param name="resourceNamespace">Manifest resource prefix, e.g. <c>GaldaVan.App.Resources.Firmware</c>.</param>
    public static IServiceCollection AddFirmwareServices(this IServiceCollection services, Assembly resourceAssembly, string resourceNamespace)
    {
        services.AddSingleton<IFirmwareResourceSource>(_ => new EmbeddedFirmwareResourceSource(resourceAssembly, resourceNamespace));
        services.AddSingleton<IFirmwareCatalog, JsonFirmwareCatalog>();
        services.AddSingleton<BootloaderPortLocator>();
        services.AddSingleton<IFirmwareFlasher, AvrFirmwareFlasher>();
        // One gate for the whole app: discovery, the runtime and the flasher must see the same one.
        services.AddSingleton<IFlashInProgressGate, FlashInProgressGate>();
        return services;
    }
}
