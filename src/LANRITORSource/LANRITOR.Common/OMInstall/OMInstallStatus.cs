/*
 * Install outcome states; the Service Center report carries the name, e.g. Failed.
 */
namespace LANRITOR.Common.OMInstall
{
    public enum OMInstallStatus
    {
        InProgress,
        Succeeded,
        Failed,
        Cancelled
    }
}
