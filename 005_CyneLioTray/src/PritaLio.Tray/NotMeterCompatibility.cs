/*
 * Names four possible outcomes of a compatibility step.
 */
namespace PritaLio.Tray;

internal enum NotMeterCompatibilityResult
{
    NotInstalled,
    AlreadyEnabled,
    Enabled,
    Failed
}
