/*
 * Lists action kinds, implicitly numbered zero through four in declaration order.
 */
namespace BelteNo
{
    public enum DeactivatedActionType
    {
        HandleCommand,
        RaiseEvent,
        DropWidget,
        SetVariable,
        CloseWidget,
    }
}
