/*
 * Two logging severities; RollingLog drops messages ranked above its level.
 */
namespace ValvoDex.Fallout4;

public enum LogLevel
{
    Info = 0,
    Debug = 1,
}
