/*
 * Enumerates response kinds; Unknown comes first, so it is the default value.
 */
using System.IO.Ports;
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Devices;

namespace GaldaVan.Devices.Serial;

public enum DeviceResponseKind
{
    Unknown,
    Pong,
    Ok,
    Error,
    DeviceIdentity,
    Status,
}
