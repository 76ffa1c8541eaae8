/*
 * Classifies a file's state as missing, healthy, modified or redirected.
 */
using System.Windows;
namespace VMGuardLauncher
{
    internal enum Vm3FileHealth
    {
        Missing,
        Healthy,
        Modified,
        Redirected
    }
}
