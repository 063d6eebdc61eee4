using Prism.Events;

namespace OBNELIN.ScanfieldManager
{
    /// <summary>
    /// Asks the main window to reload the device and workspace configuration from the database.
    /// </summary>
    public class ReloadConfigurationEvent : PubSubEvent
    {
    }

    /// <summary>
    /// Published when the reload asked for by ReloadConfigurationEvent has ended.
    /// </summary>
    public class ReloadedConfigurationEvent : PubSubEvent
    {
    }
}
