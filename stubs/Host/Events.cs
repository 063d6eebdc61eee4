// Stand-in for the host program's GUI events (OBNELIN.Marker.GUI.Events): the publish/subscribe
// events that this program and the host's modules exchange.
using Prism.Events;

namespace OBNELIN.Marker.GUI.Events
{
    /// <summary>
    /// Carries whether the user holds the permission loaded at start.
    /// </summary>
    public class InitializePermissionEvent : PubSubEvent<bool>
    {
    }

    public class AddBreadcrumbEvent : PubSubEvent<string>
    {
    }

    public class RemoveLatestBreadcrumbEvent : PubSubEvent
    {
    }

    public class OpenDialogDeviceConfigurationEvent : PubSubEvent
    {
    }

    /// <summary>
    /// The devices of the host's device manager have changed.
    /// </summary>
    public class DevicesChangedEvent : PubSubEvent
    {
    }

    public class ConfigureDevicesClosedEvent : PubSubEvent
    {
    }

    /// <summary>
    /// The host's preferences (the workspaces among them) have been stored.
    /// </summary>
    public class PreferencesUpdatedEvent : PubSubEvent
    {
    }

    public class RestartRayguideEvent : PubSubEvent
    {
    }

    public class ChangeExpertViewEvent : PubSubEvent
    {
    }

    public class ChangeDebugModeEvent : PubSubEvent
    {
    }
}
