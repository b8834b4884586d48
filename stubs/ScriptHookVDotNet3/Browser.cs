// Stand-in of the game's phone browser movie, web_browser (not the real movie): a plain record of
// the browser's state that the movie's methods set and read back: the page it shows, the data
// slots a site fills, the cursor, the click and the selection it makes, the scroll. Drawn full
// screen, it records its texts for the host's screen: the page's address and, on a site's listing
// page, one line a slot; a click on a slot's line selects it and opens the site's purchase page.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GTA.Native
{
    public class Browser
    {
        /// <summary>The sites by address: the site id, the page ids by the part after the address
        /// ("" is the page the address opens), the page that lists the slots and the page a slot
        /// opens.</summary>
        private static readonly Dictionary<string, (int Id, Dictionary<string, int> Pages, string List, string Open)> Sites
            = new Dictionary<string, (int, Dictionary<string, int>, string, string)>
        {
            ["WWW_DYNASTY8REALESTATE_COM"] = (18, new Dictionary<string, int>
            {
                [""] = 2, ["_S_PURCHASE"] = 4, ["_S_PURCHASE_D_SUCCESS"] = 5, ["_S_PURCHASE_D_FAILED"] = 6, ["_S_PURCHASE_D_ERROR"] = 7,
            }, "", "_S_PURCHASE"),
        };
        private const float Top = 160f, Row = 48f;

        public string Address = "";
        public int Site, Page;
        public int Selection = -1;
        public float CursorX, CursorY, Scroll;
        public readonly SortedDictionary<int, object[]> Slots = new SortedDictionary<int, object[]>();
        private readonly Stack<string> history = new Stack<string>();

        private string SiteAddress => Sites.Keys.FirstOrDefault(s => Address.StartsWith(s)) ?? "";
        private bool OnList => Sites.TryGetValue(SiteAddress, out var s) && Address == SiteAddress + s.List;
        private bool OnOpen => Sites.TryGetValue(SiteAddress, out var s) && Address == SiteAddress + s.Open;

        /// <summary>A method of the movie with its parameters; answers its int return value.</summary>
        public int Call(string method, object[] args)
        {
            float F(int i) => i < args.Length ? (args[i] is float f ? f : args[i] is int n ? n : 0f) : 0f;
            switch (method)
            {
                case "GO_TO_WEBPAGE": Go(args.Length > 0 ? args[0] as string ?? "" : ""); return 0;
                case "GO_BACK": if (history.Count > 0) Go(history.Pop(), false); return 0;
                case "SET_MOUSE_INPUT": CursorX = F(0) * 1920f; CursorY = F(1) * 1080f; return 0;
                case "SET_INPUT_EVENT": if ((int)F(0) == 16) Click(); return 0;
                case "SCROLL_WEBPAGE_PIXELS": Scroll = System.Math.Max(0f, System.Math.Min(Scroll + F(0), System.Math.Max(0f, Slots.Count * Row - 800f))); return 0;
                case "SET_DATA_SLOT_EMPTY": Slots.Clear(); return 0;
                case "SET_DATA_SLOT": if (args.Length > 0 && args[0] is int slot) Slots[slot] = args.Skip(1).ToArray(); return 0;
                case "GET_SITE_ID": return Site;
                case "GET_PAGE_ID": return Page;
                case "GET_CURRENT_SELECTION": return Selection;
                case "IS_SITE_DYNAMIC": return OnList ? 1 : 0;
            }
            return 0;
        }

        private void Go(string address, bool remember = true)
        {
            if (remember) history.Push(Address);
            Address = address;
            Scroll = 0f;
            Sites.TryGetValue(SiteAddress, out var s);
            Site = s.Id;
            Page = s.Pages != null && s.Pages.TryGetValue(address.Substring(SiteAddress.Length), out int p) ? p : 0;
        }

        private float LineY(int slot) => Top + slot * Row - Scroll;

        private void Click()
        {
            Selection = -1;
            if (!OnList) return;
            foreach (int slot in Slots.Keys)
                if (System.Math.Abs(LineY(slot) - CursorY) < Row / 2f) Selection = slot;
            if (Selection >= 0) Go(SiteAddress + Sites[SiteAddress].Open);
        }

        // A slot's line: its name (the first parameter) and its price (the fourth).
        private string Line(int slot)
        {
            object[] a = Slots[slot];
            return (a.Length > 0 ? a[0] : "") + "  $" + (a.Length > 3 ? Convert.ToInt32(a[3], CultureInfo.InvariantCulture).ToString("N0", CultureInfo.InvariantCulture) : "");
        }

        /// <summary>Drawn full screen: its texts go to the frame's drawn texts.</summary>
        public void Draw()
        {
            StandIn.Drawn.Add(Tuple.Create(960f, 60f, Address));
            if (OnList)
            {
                foreach (int slot in Slots.Keys)
                    if (LineY(slot) > 100f && LineY(slot) < 1060f) StandIn.Drawn.Add(Tuple.Create(960f, LineY(slot), Line(slot)));
            }
            else if (OnOpen && Slots.ContainsKey(Selection))
                StandIn.Drawn.Add(Tuple.Create(960f, Top, Line(Selection)));
        }
    }
}
