/*
 * Exception with a fixed message requiring a host update before code entry.
 */
using System;

namespace PritaLio.Tray;

internal sealed class HostUpdateRequiredException : Exception
{
    public HostUpdateRequiredException() : base("CyneLio Host must be updated before entering a connection code.") { }
}
