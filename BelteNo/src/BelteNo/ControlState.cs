/*
 * Names lifecycle states with explicit codes 0 to 11, so integer casts keep each state's number
 * fixed.
 */
namespace BelteNo
{
    public enum ControlState
    {
        Initializing = 0,
        Activated = 1,
        SuspendTimeout = 2,
        SuspendPending = 3,
        ActivatePending = 4,
        Suspending = 5,
        Suspended = 6,
        Activating = 7,
        Activating2 = 8,
        SuspendPending2 = 9,
        Undefined = 10,
        Starting = 11,
    }
}
