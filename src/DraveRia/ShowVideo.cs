using System.Windows;

namespace DraveRia
{
    /// <summary>
    /// The window of a playback session: PanelForm creates it once PlayMedia succeeds and keeps it
    /// while the session lasts.
    /// </summary>
    public class ShowVideo : Window
    {
        public ShowVideo()
        {
            this.Title = "ShowVideo";
        }
    }
}
