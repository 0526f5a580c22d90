/*
 * Public class in the updater namespace with no members.
 */
namespace ElviLor.Unity.Updater
{
    public class OSSettingsManager
    {
    }
}
