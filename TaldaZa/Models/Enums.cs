/*
 * Model enums: sharing levels Denied 0, ReadOnly 1 and ReadWrite 2, a three-state visibility, a
 * length unit, user roles, and three enums declared with no members.
 */
namespace TaldaZa.Models
{
    public enum Shared
    {
        Denied = 0,
        ReadOnly = 1,
        ReadWrite = 2
    }

    public enum VisibilityEx
    {
        Hidden = 0,
        Collapsed = 1,
        Expanded = 2
    }

    public enum UnitOfLength
    {
        m
    }

    public enum BehaviorOnTerminate
    {
    }

    public enum ToolingUnit
    {
    }

    public enum ToolingPolicy
    {
    }

    public enum UserRole
    {
        General,
        PVDO,
        PVAD
    }
}
