/*
 * Selects between the bootstrap's two operating modes, Stage and Apply.
 */
namespace PritaLio.UpdateBootstrap;

internal enum BootstrapMode
{
    Stage,
    Apply,
}
