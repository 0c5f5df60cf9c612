/*
 * Hotfix exit states; WaitingToLaunchHotfixInstaller has the value 0.
 */
namespace Midalin.MW.Install.Business.OMHotfix
{
    public enum EHotfixExitCode
    {
        WaitingToLaunchHotfixInstaller
    }
}
