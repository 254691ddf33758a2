/*
 * Wraps each port name from SerialPortDiscovery, sorted and empty on failure, in a SerialPortInfo
 * that sets only PortName.
 */
using GaldaVan.Core.Devices;

namespace GaldaVan.Devices.Serial
{
    public sealed class BasicSerialPortEnumerator : ISerialPortEnumerator
    {
        public IReadOnlyList<SerialPortInfo> List()
        {
            return SerialPortDiscovery.GetAvailablePorts()
                .Select(p => new SerialPortInfo { PortName = p })
                .ToArray();
        }
    }
}
