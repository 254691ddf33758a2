/*
 * Opens firmware files stored as manifest resources inside an assembly.
 */
using System.Reflection;
using GaldaVan.Core.Devices.Firmware;

namespace GaldaVan.Devices.Firmware;

public sealed class EmbeddedFirmwareResourceSource : IFirmwareResourceSource
{
    private readonly Assembly _assembly;
    private readonly string _resourceNamespace;

    public EmbeddedFirmwareResourceSource(Assembly assembly, string resourceNamespace)
    {
        _assembly = assembly;
        _resourceNamespace = resourceNamespace;
    }

    /// <summary>
    /// The resource name is prefixed with the namespace and a dot. A missing resource gives null.
    /// </summary>
    public Stream? Open(string resourceName) => _assembly.GetManifestResourceStream($"{_resourceNamespace}.{resourceName}");
}
