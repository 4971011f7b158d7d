/*
 * Dialog kinds: Invalid is zero, then ReInstall, Upgrade and OK numbered 1 to 3.
 */
namespace DeployAssistant
{
    public enum DialogType
    {
        Invalid = 0,
        ReInstall,
        Upgrade,
        OK
    }
}
