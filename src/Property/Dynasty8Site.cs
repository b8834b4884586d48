/*
 * Drives the phone browser's Scaleform movie for the real estate site, one step per game tick.
 * Tick loads the font library and the web_browser movie, then sends the browser to the site once
 * both report loaded. Watch asks the movie for its site and page ids every 400 ms and restarts
 * site initialisation whenever they change. SiteInit calls INITIALISE_WEBSITE, and Populate then
 * writes every unowned catalog property into data slots, keeping rows aligned with the slot
 * indices that clicks return. Close asks the movie to shut down and leaves the handle release to
 * the next Tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Property
{
    // The real estate agent's page on the phone browser: the stock web_browser
    // movie on the agent's site, with the unowned properties filled into the
    // listing slots and the purchase handled here.
    public static class Dynasty8Site
    {
        const Hash    GetCurrentWebsiteId = (Hash)10940503084174461869UL;
        const Hash    AddWebsiteComponent = (Hash)10722871427172256134UL;
        /// <summary>
        /// Ask ends a method call with EndMethodReturn and keeps the id it returns; IsReturnReady
        /// and GetReturnInt are then polled with that id on later ticks.
        /// </summary>
        const Hash    EndMethodReturn     = (Hash)14198340658526877830UL;
        const Hash    IsReturnReady       = (Hash)8543320341737964758UL;
        const Hash    GetReturnInt        = (Hash)3307875949375152182UL;
        const Hash    ContainerLoaded     = (Hash)9373984299572259837UL;

        /// <summary>
        /// The page name passed to GO_TO_WEBPAGE; the purchase result pages are this name with a
        /// suffix appended.
        /// </summary>
        const string  Site      = "WWW_DYNASTY8REALESTATE_COM";
        /// <summary>
        /// These are compared with the GET_SITE_ID and GET_PAGE_ID replies: a click only counts on
        /// PageListings, and reaching PagePurchase starts the purchase timer.
        /// </summary>
        const int     SiteId    = 18;
        const int     PageListings = 2, PagePurchase = 4;

        /// <summary>
        /// A nonzero pending value is an outstanding return id from Ask; zero means nothing is
        /// awaited.
        /// </summary>
        static int movie, fontLib, pendingReturn, pendingSite, pendingPage;
        static int nextPoll, pendingDynamic, initSince;
        /// <summary>
        /// Starting at -1 makes a first reply with any other value count as a change.
        /// </summary>
        static int movieSite = -1, moviePage = -1;
        /// <summary>
        /// Game times at which a delayed refill or purchase runs; 0 means none is scheduled.
        /// </summary>
        static int refillAt;
        static int purchaseAt;
        static bool started, closing;
        static int initState = 2; // 0 initialising, 1 waiting on IS_SITE_DYNAMIC, 2 done
        static RealEstate estate;
        /// <summary>
        /// Index into rows of the last clicked listing, or -1 when none has been clicked.
        /// </summary>
        static int chosenSlot = -1;
        /// <summary>
        /// The last mouse position sent, so SET_MOUSE_INPUT goes out only when the mouse moves.
        /// </summary>
        static float lastMx = -1f, lastMy = -1f;

        // Slot n of the property list that is showing: every property not owned yet.
        static List<PropertyDef> rows = new List<PropertyDef>();

        public static bool Active { get; private set; }

        /// <summary>
        /// Resets per-session state but keeps any loaded handles; initState 2 keeps SiteInit idle
        /// until Tick has started the browser.
        /// </summary>
        public static void Open(RealEstate re)
        {
            estate = re;
            Active = true;
            started = closing = false;
            movieSite = moviePage = chosenSlot = -1;
            refillAt = purchaseAt = pendingPage = pendingSite = pendingReturn = 0;
            initState = 2;
            Log.Write("Dynasty 8: opened");
        }

        public static void Close()
        {
            // A loaded movie is told to shut down, and closing makes the next Tick call Finish.
            if (movie != 0 && Function.Call<bool>((Hash)9651244295395497742UL, movie))
            {
                Function.Call((Hash)17790495150362356046UL, movie, "SUPRESS_HISTORY");
                Function.Call((Hash)14232541106153632856UL, false);
                Function.Call((Hash)14301579258302520915UL);
                Call("SHUTDOWN_MOVIE");
                closing = true;
                return;
            }

            Finish();
        }

        /// <summary>
        /// Clears both handles, so the first Tick after the next Open requests fresh movies.
        /// </summary>
        static void Finish()
        {
            closing = false;
            Release(movie);
            Release(fontLib);
            movie = fontLib = 0;
            Active = false;
        }

        // Movies are a 64-bit script handle; DeleteMovie's parameter is an address.
        static void Release(int handle)
        {
            if (handle == 0) return;
            // Eight bytes of unmanaged memory hold the handle so that its address can be passed;
            // finally frees them whether or not the call throws.
            IntPtr p = Marshal.AllocHGlobal(8);

            try { Marshal.WriteInt64(p, handle); Function.Call((Hash)2095068147598518289UL, p); }
            catch (Exception e) { Log.Write("Dynasty 8: release failed: " + e.Message); }
            finally { Marshal.FreeHGlobal(p); }
        }

        public static void Tick()
        {
            if (!Active) return;

            if (closing)                        // the SHUTDOWN_MOVIE above: finish on the next tick
            { Finish(); return; }

            Function.Call((Hash)6866697718202259867UL, 0);
            Function.Call((Hash)6866697718202259867UL, 2);

            // Both movies are requested on every tick until a handle comes back, and nothing below
            // runs until both report loaded.
            if (fontLib == 0) fontLib = Function.Call<int>((Hash)1296532278728670831UL, "font_lib_web");
            if (movie == 0) movie = Function.Call<int>((Hash)1296532278728670831UL, "web_browser");
            if (!Function.Call<bool>((Hash)9651244295395497742UL, fontLib) || !Function.Call<bool>((Hash)9651244295395497742UL, movie)) return;

            // The first tick with both movies loaded sets up the browser, navigates to the site
            // and starts initialisation; started limits this to once per Open.
            if (!started)
            {
                started = true;
                // Passes 1 or 0 as a float, because Call only takes float arguments.
                Call("SET_WIDESCREEN", Function.Call<bool>((Hash)3517113235013310725UL) ? 1f : 0f);
                Call("SET_BROWSER_SKIN", 1f);
                Function.Call((Hash)17790495150362356046UL, movie, "SHOW_CURSOR");
                Function.Call((Hash)14232541106153632856UL, true);
                Function.Call((Hash)14301579258302520915UL);
                GoTo(Site);
                StartInit();
            }

            Function.Call((Hash)1005998793517194209UL, movie, 255, 255, 255, 255, 0);
            Watch();
            Input();
        }

        // ---- live page ----

        static void Watch()
        {
            // Only one pair of id queries is in flight at a time, and a new pair goes out at most
            // every 400 ms.
            if (pendingSite == 0 && pendingPage == 0 && Game.GameTime >= nextPoll)
            {
                nextPoll = Game.GameTime + 400;
                pendingSite = Ask("GET_SITE_ID");
                pendingPage = Ask("GET_PAGE_ID");
            }

            // Both replies must be ready before either is read, so site and page always come from
            // the same poll.
            if (pendingSite != 0 && pendingPage != 0
                && Function.Call<bool>(IsReturnReady, pendingSite)
                && Function.Call<bool>(IsReturnReady, pendingPage))
            {
                int s = Function.Call<int>(GetReturnInt, pendingSite);
                int p = Function.Call<int>(GetReturnInt, pendingPage);
                pendingSite = pendingPage = 0;

                if (s != movieSite || p != moviePage)
                {
                    movieSite = s;
                    moviePage = p;
                    // Any change while the site id is positive re-runs initialisation, so moving
                    // between pages refills the listings.
                    if (s > 0) StartInit();
                    // Reaching the purchase page schedules FinishPurchase 1200 ms later rather
                    // than buying at once.
                    if (s == SiteId && p == PagePurchase) purchaseAt = Game.GameTime + 1200;
                }
            }

            // The second, delayed Populate that SiteInit schedules.
            if (refillAt != 0 && Game.GameTime >= refillAt) { refillAt = 0; Populate(); }

            SiteInit();

            if (purchaseAt != 0 && Game.GameTime >= purchaseAt) { purchaseAt = 0; FinishPurchase(); }

            if (pendingReturn != 0 && Function.Call<bool>(IsReturnReady, pendingReturn))
            {
                int idx = Function.Call<int>(GetReturnInt, pendingReturn);
                pendingReturn = 0;
                // A selection counts only while the listings page shows. The index is taken modulo
                // the row count, so with 5 rows a reply of 7 picks row 2. An empty list rejects
                // every reply, since idx would have to be below 0.
                if (movieSite == SiteId && moviePage == PageListings && idx >= 0 && idx < rows.Count * 2)
                    chosenSlot = idx % rows.Count;
            }
        }

        static void Input()
        {
            float mx = Function.Call<float>((Hash)1289816700883198844UL, 2, 239);
            float my = Function.Call<float>((Hash)1289816700883198844UL, 2, 240);
            if (mx != lastMx || my != lastMy)
            {
                Function.Call((Hash)17790495150362356046UL, movie, "SET_MOUSE_INPUT");
                Function.Call((Hash)15462887953135416602UL, mx);
                Function.Call((Hash)15462887953135416602UL, my);
                Function.Call((Hash)14301579258302520915UL);
                lastMx = mx; lastMy = my;
            }

            if (Function.Call<bool>((Hash)10497601588777486455UL, 2, 237))
            {
                // A click sends input event 16 and then asks for the current selection, which
                // Watch reads once it is ready.
                Call("SET_INPUT_EVENT", 16f);
                pendingReturn = Ask("GET_CURRENT_SELECTION");
            }

            if (Function.Call<bool>((Hash)10497601588777486455UL, 2, 241)) Call("SCROLL_WEBPAGE_PIXELS", -100f); // wheel up
            if (Function.Call<bool>((Hash)10497601588777486455UL, 2, 242)) Call("SCROLL_WEBPAGE_PIXELS", 100f);

            // -1 is Call's no-argument value, so GO_BACK goes out without a parameter.
            if (Function.Call<bool>((Hash)10497601588777486455UL, 2, 238)) Call("GO_BACK", -1f);
        }

        // Buys the chosen listing and sends the browser to the matching result page.
        static void FinishPurchase()
        {
            // An unset or out-of-range choice, for example after a refill left fewer rows, goes
            // straight to the error page.
            if (chosenSlot < 0 || chosenSlot >= rows.Count)
            { GoTo(Site + "_S_PURCHASE_D_ERROR"); return; }

            PropertyDef row = rows[chosenSlot];
            string note;
            bool done = estate.Buy(row, out note);
            Log.Write("Dynasty 8: purchase " + row.Label + " (" + estate.PriceOf(row) + "): " + (done ? "done" : note));
            // Goes to the success page if the buy went through. Otherwise it goes to the error
            // page when the property is owned anyway, or to the failed page, and the reason is
            // shown in a toast.
            GoTo(Site + (done ? "_S_PURCHASE_D_SUCCESS" : estate.Owns(row.Id) ? "_S_PURCHASE_D_ERROR" : "_S_PURCHASE_D_FAILED"));

            if (!done) Toast.Show("Dynasty 8", row.Name, Theme.Accent, note, null);
        }

        // ---- site initialisation ----

        // INITIALISE_WEBSITE once the movie is ready, then on the reply to
        // IS_SITE_DYNAMIC fill the listings.
        static void StartInit()
        {
            // initState 0 makes SiteInit wait for the movie; initSince anchors both the 10-second
            // and the 16-second timeouts.
            initState = 0;
            initSince = Game.GameTime;
            pendingDynamic = 0;
        }

        static void SiteInit()
        {
            if (initState == 0)
            {
                // Wait for the movie, but no longer than ten seconds.
                if (!Function.Call<bool>(ContainerLoaded, movie) && Game.GameTime - initSince < 10000) return;

                Call("INITIALISE_WEBSITE");
                pendingDynamic = Ask("IS_SITE_DYNAMIC");
                initState = 1;
                return;
            }

            // Goes on when IS_SITE_DYNAMIC replies or 16 seconds after StartInit; the reply value
            // itself is never read.
            if (initState == 1 && (Function.Call<bool>(IsReturnReady, pendingDynamic)
                                   || Game.GameTime - initSince > 16000))
            {
                initState = 2;
                pendingDynamic = 0;
                Populate();
                refillAt = Game.GameTime + 400; // filled once more shortly after

                Function.Call((Hash)17790495150362356046UL, movie, "SET_CURSOR_STATE");
                Function.Call((Hash)9237872426053230165UL, "ARROW");
                Function.Call((Hash)3904107679495919961UL);
                Function.Call((Hash)14301579258302520915UL);
            }
        }

        // ---- the listings ----

        static void Populate()
        {
            // rows is only rebuilt here, so slot i always matches rows[i]; a property bought since
            // the last fill drops out and later slots shift down.
            rows = Catalog.All.Where(p => !estate.Owns(p.Id)).ToList();

            // SET_DATA_SLOT_EMPTY is sent before any slot is written.
            Function.Call((Hash)17790495150362356046UL, movie, "SET_DATA_SLOT_EMPTY");
            Function.Call((Hash)14301579258302520915UL);

            for (int i = 0; i < rows.Count; i++)
            {
                PropertyDef p = rows[i];
                // Each slot's arguments go in a fixed order: index, name, door X and Y, price,
                // picture, description, size, then the badge and a run of constant values.
                Function.Call((Hash)17790495150362356046UL, movie, "SET_DATA_SLOT");
                Function.Call((Hash)14109922879970035366UL, i);

                Label(p.Label);
                Function.Call((Hash)15462887953135416602UL, p.Door.X);
                Function.Call((Hash)15462887953135416602UL, p.Door.Y);
                Function.Call((Hash)14109922879970035366UL, estate.PriceOf(p));
                Function.Call((Hash)16733755764273145408UL, p.Picture);

                Label(p.DescLabel);                    // description
                Function.Call((Hash)14109922879970035366UL, p.SiteSize);
                Function.Call((Hash)14109922879970035366UL, 1);

                Label(p.Badge);
                Function.Call((Hash)14232541106153632856UL, false);
                Function.Call((Hash)14109922879970035366UL, 0);
                Label("");
                Function.Call((Hash)14109922879970035366UL, 0);
                Function.Call((Hash)14232541106153632856UL, false);
                Function.Call((Hash)14232541106153632856UL, false);
                Function.Call((Hash)14301579258302520915UL);
            }

            Call("UPDATE_TEXT");
        }

        static bool Exists(string label) { return Function.Call<bool>((Hash)12396662200215159378UL, label); }

        static void Label(string label)
        {
            // Null, empty, or unknown names are pushed as literal strings; existing text labels
            // are pushed by name.
            if (string.IsNullOrEmpty(label) || !Exists(label))
            {
                Function.Call((Hash)9237872426053230165UL, "STRING");
                Function.Call((Hash)7789129354908300458UL, label ?? "");
            }
            else Function.Call((Hash)9237872426053230165UL, label);

            Function.Call((Hash)3904107679495919961UL);
        }

        // ---- AS2 plumbing ----

        static int Ask(string method)
        {
            // Returns the id that Watch and SiteInit later poll.
            Function.Call((Hash)17790495150362356046UL, movie, method);
            return Function.Call<int>(EndMethodReturn);
        }

        static void GoTo(string page)
        {
            Function.Call((Hash)17790495150362356046UL, movie, "GO_TO_WEBPAGE");
            Function.Call((Hash)9237872426053230165UL, "STRING");
            Function.Call(AddWebsiteComponent, page);
            Function.Call((Hash)3904107679495919961UL);
            Function.Call((Hash)14301579258302520915UL);
        }

        static void Call(string method, float arg = -1f)
        {
            Function.Call((Hash)17790495150362356046UL, movie, method);
            // A float of exactly -1 is treated as absent, so no argument is pushed.
            if (arg != -1f) Function.Call((Hash)15462887953135416602UL, arg);
            Function.Call((Hash)14301579258302520915UL);
        }
    }
}
