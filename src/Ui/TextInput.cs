using System.Collections.Generic;
using System.Windows.Forms;

namespace StreetsOfLS.Ui
{
    /// <summary>
    /// Turns key presses into typed text for the menu's text fields. The game hands over bare
    /// keys, not characters, so the layout is the mod's own: English or Russian, switched with
    /// Alt+Shift or Ctrl+Shift as in Windows, or with the field's EN/RU button.
    /// </summary>
    public static class TextInput
    {
        public static bool TypesRussian { get; private set; }

        public static void Toggle() { TypesRussian = !TypesRussian; }

        /// <summary>
        /// The second key of Alt+Shift or Ctrl+Shift, in either order. Shift alone, Alt alone and
        /// Ctrl alone are not a switch.
        /// </summary>
        public static bool IsSwitch(KeyEventArgs e)
        {
            Keys k = e.KeyCode;
            bool shift = k == Keys.ShiftKey || k == Keys.LShiftKey || k == Keys.RShiftKey;
            bool altOrCtrl = k == Keys.Menu || k == Keys.LMenu || k == Keys.RMenu
                || k == Keys.ControlKey || k == Keys.LControlKey || k == Keys.RControlKey;
            return shift && (e.Alt || e.Control) || altOrCtrl && e.Shift;
        }

        // Letters A to Z in the Russian layout, by the position of the key.
        const string Cyrillic = "фисвуапршолдьтщзйкыегмцчня";

        // The other keys that type: English, English with Shift, Russian, Russian with Shift.
        static readonly Dictionary<Keys, string> Marks = new Dictionary<Keys, string>
        {
            { Keys.Space, "    " },
            { Keys.D1, "1!1!" }, { Keys.D2, "2@2\"" }, { Keys.D3, "3#3№" }, { Keys.D4, "4$4;" }, { Keys.D5, "5%5%" },
            { Keys.D6, "6^6:" }, { Keys.D7, "7&7?" }, { Keys.D8, "8*8*" }, { Keys.D9, "9(9(" }, { Keys.D0, "0)0)" },
            { Keys.Oemtilde, "`~ёЁ" }, { Keys.OemMinus, "-_-_" }, { Keys.Oemplus, "=+=+" },
            { Keys.OemOpenBrackets, "[{хХ" }, { Keys.OemCloseBrackets, "]}ъЪ" }, { Keys.OemPipe, "\\|\\/" },
            { Keys.OemSemicolon, ";:жЖ" }, { Keys.OemQuotes, "'\"эЭ" },
            { Keys.Oemcomma, ",<бБ" }, { Keys.OemPeriod, ".>юЮ" }, { Keys.OemQuestion, "/?.," },
        };

        /// <summary>
        /// The text a key types in the current layout, or null for a key that types nothing:
        /// arrows, function keys, modifiers, and any key held with Ctrl or Alt.
        /// </summary>
        public static string ToText(KeyEventArgs e)
        {
            if (e.Control || e.Alt) return null;
            Keys k = e.KeyCode;
            if (k >= Keys.A && k <= Keys.Z)
            {
                string c = TypesRussian ? Cyrillic.Substring(k - Keys.A, 1) : ((char)('a' + (k - Keys.A))).ToString();
                return e.Shift ? c.ToUpperInvariant() : c;
            }
            if (k >= Keys.NumPad0 && k <= Keys.NumPad9) return ((char)('0' + (k - Keys.NumPad0))).ToString();
            string m;
            if (!Marks.TryGetValue(k, out m)) return null;
            return m.Substring((TypesRussian ? 2 : 0) + (e.Shift ? 1 : 0), 1);
        }
    }
}
