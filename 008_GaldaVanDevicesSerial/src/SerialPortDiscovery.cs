using System.IO.Ports;

namespace GaldaVan.Devices.Serial
{
    /// <summary>
    /// Serial port enumeration. Exceptions are swallowed so a missing or restricted
    /// platform serial layer yields an empty list instead of failing.
    /// </summary>
    public static class SerialPortDiscovery
    {
        public static IReadOnlyList<string> GetAvailablePorts()
        {
            try
            {
                // Ordinal ordering is character by character, so "COM10" sorts before "COM3".
                return SerialPort.GetPortNames()
                    .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Resolves a port to use for a session: trusts the configured value when set,
        /// otherwise auto-detects the first available port.
        /// </summary>
        public static string ResolvePortName(string? configured)
        {
            if (!string.IsNullOrWhiteSpace(configured))
            {
                // A configured name is returned as given and is not checked against the available
                // ports.
                return configured;
            }

            var ports = GetAvailablePorts();
            // With no ports, the empty result makes SerialPortAdapter.Open throw.
            return ports.Count > 0 ? ports[0] : string.Empty;
        }
    }
}
