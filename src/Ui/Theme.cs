namespace StreetsOfLS.Ui
{
    /// <summary>
    /// The mod's one palette. Every page, panel and widget takes its colours from here, so the
    /// whole UI reads as one piece.
    /// </summary>
    public static class Theme
    {
        /// <summary>The red of the mod: headers, focus rims, warnings. The same as the 0xFF4655 fallback of a gang colour.</summary>
        public static readonly Col Accent = new Col(255, 70, 85);
        /// <summary>The accent at rest; a Primary button eases from it to Accent as it takes focus.</summary>
        public static readonly Col AccentDim = new Col(150, 38, 50);

        public static readonly Col Text = new Col(240, 240, 240);
        public static readonly Col Muted = new Col(160, 166, 178);
        public static readonly Col Dim = new Col(105, 110, 122);

        /// <summary>Rows, cards and widgets on top of a Panel; SurfaceHi is their hovered or focused state.</summary>
        public static readonly Col Surface = new Col(30, 32, 38, 235);
        public static readonly Col SurfaceHi = new Col(48, 52, 62, 245);
        /// <summary>
        /// The page and HUD panels. Slightly see-through; callers that need it solid or lighter
        /// set their own alpha.
        /// </summary>
        public static readonly Col Panel = new Col(14, 15, 19, 235);
        public static readonly Col Border = new Col(62, 66, 78);
        /// <summary>A switch or a track that is off.</summary>
        public static readonly Col Off = new Col(70, 74, 84);
        /// <summary>Dims the game behind the open menu.</summary>
        public static readonly Col Backdrop = new Col(0, 0, 0, 150);
    }
}
