// Stand-in of the script hook's GTA.UI classes (not the real library): notifications and
// subtitles go to the host's message list; sprites draw nothing.
using System.Drawing;

namespace GTA.UI
{
    public enum Font { }

    public static class Notification
    {
        public static int Show(string message, bool blinking = false)
        {
            StandIn.Note("[notification] " + message);
            return StandIn.NewHandle();
        }
    }

    public static class Screen
    {
    }

    public class CustomSprite
    {
        public CustomSprite(string filename, SizeF size, PointF position) { Size = size; Position = position; }
        public SizeF Size { get; set; }
        public PointF Position { get; set; }
        public Color Color { get; set; } = Color.White;
        public void ScaledDraw() { }
    }
}
