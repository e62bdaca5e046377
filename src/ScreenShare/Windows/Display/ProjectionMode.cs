/*
 * Names projection states; default-initialized values read as Unknown, the zero member.
 */
namespace ScreenShare.Windows.Display;

public enum ProjectionMode
{
    Unknown = 0,

    Extend = 1,

    Duplicate = 2
}
