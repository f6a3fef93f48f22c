/*
 * Declares a set of status colours, and the pending-change actions that DBHelper applies to stored
 * displays.
 */
namespace Valmezo
{
    public enum StatusColorEnum
    {
        None = 0,
        Green,
        Orange,
        Red,
    }

    public enum EnumUpdateAction
    {
        None = 0,
        Add,
        Update,
        Delete,
    }
}
