/*
 * Lists the kinds of logged events. Members are numbered implicitly from 0 in declaration order,
 * so SERVICE_STARTED is 0 and CREDENTIALS_UPDATED is 14.
 */
namespace GateKeeper.Common
{
    public enum LogEvent
    {
        SERVICE_STARTED,
        SERVICE_STOPPED,
        KEY_CONNECTED,
        KEY_DISCONNECTED,
        KEY_REGISTERED,
        KEY_UNREGISTERED,
        WORKSTATION_LOCKED,
        WORKSTATION_UNLOCKED,
        CLIENT_SETTINGS_CHANGED,
        USB_DISCONNECTED,
        USB_CONNECTED,
        WORKSTATION_RESUME,
        WORKSTATION_SUSPEND,
        FACTORY_RESET,
        CREDENTIALS_UPDATED
    }
}
