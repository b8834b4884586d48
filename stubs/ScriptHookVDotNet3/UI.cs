// Stand-in of the script hook's GTA.UI classes (not the real library): notifications and
// subtitles go to the host's message list; sprites draw nothing.
using System.Drawing;

namespace GTA.UI
{
    public enum Font { ChaletLondon = 0, HouseScript = 1, Monospace = 2, ChaletComprimeCologne = 4, Pricedown = 7 }
    public enum Alignment { Center = 0, Left = 1, Right = 2 }

    public static class Notification
    {
        public static int Show(string message, bool blinking = false)
        {
            StandIn.Note("[notification] " + message);
            return StandIn.NewHandle();
        }
        public static void Hide(int handle) { }
    }

    public static class Screen
    {
        public static void ShowSubtitle(string message, int duration = 2500) => StandIn.Note("[subtitle] " + message);
        public static void ShowHelpTextThisFrame(string message) { }
        public static void FadeOut(int time) { }
        public static void FadeIn(int time) { }
        public static bool IsFadedOut => false;
        public static float AspectRatio => 16f / 9f;
        public static Size Resolution => new Size(1920, 1080);
    }

    public class CustomSprite
    {
        public CustomSprite(string filename, SizeF size, PointF position) { Filename = filename; Size = size; Position = position; }
        public string Filename { get; }
        public SizeF Size { get; set; }
        public PointF Position { get; set; }
        public Color Color { get; set; } = Color.White;
        public float Rotation { get; set; }
        public bool Enabled { get; set; } = true;
        public void Draw() { }
        public void ScaledDraw() { }
    }
}
