/*
 * Lists projection choices; default-initialized values mean Extend, which is zero here.
 */
namespace ScreenShare.Windows;

public enum ProjectionPreference
{
    Extend = 0,

    Duplicate = 1
}
