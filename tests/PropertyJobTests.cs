/*
 * Tests the property feature through scripted Play sessions and by calling RealEstate and Catalog
 * directly. Owning writes realestate.json before the session starts, listing the given places
 * under the character key "michael", so a test begins already owning them. The session tests buy
 * on the Dynasty 8 site, walk in and out, rest, and park cars in bays, then read the save file.
 * The direct tests check pricing, refused purchases, per-character ownership, and how interior
 * points are turned from a template onto a place.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Property;
using Xunit;

namespace StreetsOfLS.Tests
{
    public class PropertyJobTests
    {
        // Extras → GTA Online → Property → Open Dynasty 8.
        static readonly string[] OpenSite = { "key F3", "frames 10", "click 1300 435", "frames 10", "click 900 536", "frames 30", "click 1500 920", "frames 5" };

        /// <summary>
        /// Places go in a key/value list per character; each place's JSON is inserted exactly as
        /// passed.
        /// </summary>
        static Play Owning(string places)
            => new Play(dir => File.WriteAllText(Path.Combine(dir, "realestate.json"),
                "{\"Owned\":[{\"Key\":\"michael\",\"Value\":[" + places + "]}]}"));

        [Fact]
        public void TheSiteListsThePlacesNotOwnedAndAClickBuysOne()
        {
            // A million in money so the purchase can't fail for lack of funds.
            using (var play = new Play(dir => StandIn.Money = 1000000))
            {
                play.Do(OpenSite);
                // The site's list puts two spaces between label and price.
                Assert.Contains("MP_PROP_1  $400,000", play.Screen);
                play.Do("click 960 160", "wait 2");
                Assert.Contains("WWW_DYNASTY8REALESTATE_COM_S_PURCHASE_D_SUCCESS", play.Screen);
                // 400,000 paid out of 1,000,000 leaves 600,000.
                Assert.Equal(600000, Game.Player.Money);
                Assert.Contains("\"Id\": 1,", Play.File("realestate.json"));
                play.Do("key Escape", "frames 30");
                play.Do(OpenSite);
                // The trailing two spaces keep this from matching longer ids such as MP_PROP_19.
                Assert.DoesNotContain("MP_PROP_1  ", play.Screen);
                Assert.Contains("MP_PROP_2  $373,000", play.Screen);
                play.Do("key Escape", "frames 1");
            }
        }

        [Fact]
        public void AnOwnedPlaceTakesThePlayerInAndOutRestsAndKeepsTheCar()
        {
            using (var play = Owning("{\"Id\":19,\"Cars\":[]}"))
            {
                Assert.Contains("MP_PROP_19 at -811.7 -984.2", play.Do("map"));
                // E at the door takes the player inside.
                play.Do("goto -811.7 -984.2 13.2", "key E", "wait 1");
                Assert.Contains("Go outside", play.Screen);
                // Within 1 unit of the interior's arrival point.
                Assert.True(StandIn.Player.Position.DistanceTo(new Vector3(264.6f, -1000.6f, -100f)) < 1f);
                // Hurt by 150, then resting with H brings health back to 200.
                play.Do("hurt 150", "goto 262 -997 -100", "key H", "wait 1");
                Assert.Equal(200, StandIn.Player.Health);
                Assert.Contains("Rested", play.Screen);
                play.Do("goto 264.7 -1001 -100", "key E", "wait 1");
                Assert.True(StandIn.Player.Position.DistanceTo(new Vector3(-811.7f, -984.2f, 13.2f)) < 1f);

                // the car parks in a bay, stands there in the garage and drives out of it
                play.Do("goto -816 -992.5 12.5", "drive blista", "key E", "wait 1");
                // Driving in with the blista parks it in bay 0, where it stands in the garage.
                Assert.Contains("\"Slot\": 0", Play.File("realestate.json"));
                Assert.Contains("blista at 171.5 -1003.7 -100", play.Do("look"));
                // Driving the blista from inside leaves the garage in the car, near the entrance
                // outside.
                play.Do("drive blista", "wait 1");
                Assert.Contains("in #", play.Do("me"));
                Assert.True(StandIn.Player.Position.DistanceTo(new Vector3(-816.1f, -992.5f, 0f)) < 1f);

                // the menu's place sets the waypoint; the slider sets the prices; switched off, the places lose their blips
                play.Do("key F3", "frames 10", "click 1300 435", "frames 10", "click 900 536", "frames 30", "click 1000 522", "frames 1");
                Assert.Contains("sprite 8 at -811.7 -984.2", play.Do("map"));
                play.Do("click 860 443", "frames 1");
                Assert.Contains("\"PricePercent\": 25", Play.File("realestate.json"));
                play.Do("click 766 250", "frames 1");
                Assert.DoesNotContain("MP_PROP_19", play.Do("map"));
                Assert.Contains("\"Enabled\": false", Play.File("realestate.json"));
            }
        }

        [Fact]
        public void PricesFollowThePercentRoundedToAThousand()
        {
            Play.Fresh();
            var estate = new RealEstate();
            PropertyDef flat = Catalog.Get(35);
            // 85% of 335,000 is 284,750, which rounds to 285,000.
            Assert.Equal(335000, estate.PriceOf(flat));
            estate.PricePercent = 85;
            Assert.Equal(285000, estate.PriceOf(flat));
            estate.PricePercent = 50;
            // 12,500 rounds to the even thousand
            Assert.Equal(12000, estate.PriceOf(Catalog.Get(31)));
            // Setting PricePercent writes the save file straight away.
            Assert.Contains("\"PricePercent\": 50", Play.File("realestate.json"));
        }

        [Fact]
        public void APurchaseIsRefusedWithoutTheMoneyOrWhenOwnedAndOwnershipIsPerCharacter()
        {
            Play.Fresh();
            var estate = new RealEstate();
            PropertyDef garage = Catalog.Get(29), flat = Catalog.Get(1);
            StandIn.Money = 100000;
            // Flat 1 costs more than 100,000; garage 29 costs 30,000, leaving 70,000.
            Assert.False(estate.Buy(flat, out string why));
            Assert.Equal(Loc.T("prop.nomoney"), why);
            Assert.True(estate.Buy(garage, out why));
            Assert.Equal(70000, StandIn.Money);
            // A second purchase of an owned place is refused without charging.
            Assert.False(estate.Buy(garage, out why));
            Assert.Equal(Loc.T("prop.already"), why);
            Assert.Equal(70000, StandIn.Money);

            // The player_one model makes the character "franklin", whose own list doesn't have the
            // garage yet.
            Function.Call(Hash.SET_PLAYER_MODEL, Game.Player, Game.GenerateHash("player_one"));
            Assert.Equal("franklin", RealEstate.Character());
            Assert.False(estate.Owns(garage.Id));
            Assert.True(estate.Buy(garage, out why));
            // TotalOwned counts across characters: one garage each.
            Assert.Equal(2, estate.TotalOwned);
        }

        [Fact]
        public void AFullGarageRefusesACarAndABayWhoseCarIsOutTakesANewOne()
        {
            // garage 29 has two bays, both taken
            string car = "{\"Model\":" + (int)Game.GenerateHash("sultan") + "}";
            using (var play = Owning("{\"Id\":29,\"Cars\":[{\"Slot\":0,\"Car\":" + car + "},{\"Slot\":1,\"Car\":" + car + "}]}"))
            {
                // A full garage refuses the car: the player stays in it and the full notice shows.
                play.Do("goto 527.3 -1602.1 28.1", "drive blista", "key E", "wait 1");
                Assert.Contains("in #", play.Do("me"));
                Assert.Contains(Loc.T("prop.full"), play.Screen);

                // on foot into the garage, out in the car of bay 0: that bay takes the blista
                play.Do("leave", "goto 527.3 -1602.1 28.1", "key E", "wait 1", "goto 171.5 -1003.7 -100", "drive sultan", "wait 1",
                    "leave", "goto 527.3 -1602.1 28.1", "drive blista", "key E", "wait 1");
                string file = Play.File("realestate.json");
                Assert.Contains("\"Model\": " + (int)Game.GenerateHash("blista"), file);
                // Still exactly two Slot entries: the blista took bay 0 over from the sultan that
                // left it.
                Assert.Equal(2, file.Split(new[] { "\"Slot\"" }, System.StringSplitOptions.None).Length - 1);
            }
        }

        [Fact]
        public void ACarBackFromOutsideWhoseBayWentToAnotherCarIsParkedLikeAnyOther()
        {
            // garage 29: the blista of bay 0 drives out, an issi2 takes its bay, the sultan keeps bay 1
            string Car(int slot, string model) => "{\"Slot\":" + slot + ",\"Car\":{\"Model\":" + (int)Game.GenerateHash(model) + "}}";
            using (var play = Owning("{\"Id\":29,\"Cars\":[" + Car(0, "blista") + "," + Car(1, "sultan") + "]}"))
            {
                // The blista leaves bay 0, an issi2 is parked into the freed bay, then the player
                // walks back out.
                play.Do("goto 527.3 -1602.1 28.1", "key E", "wait 1", "goto 171.5 -1003.7 -100", "drive blista", "wait 1",
                    "leave", "drive issi2", "key E", "wait 1", "goto 172.78 -1003.21 -100", "key E", "wait 1");
                // The blista comes back to two taken bays, so it is refused like any other car and
                // isn't saved.
                play.Do("drive blista", "key E", "wait 1");
                Assert.Contains(Loc.T("prop.full"), play.Screen);
                Assert.Contains("in #", play.Do("me"));
                Assert.DoesNotContain("\"Model\": " + (int)Game.GenerateHash("blista"), Play.File("realestate.json"));
            }
        }

        [Fact]
        public void AnInteriorPointIsTurnedFromItsTemplateOntoThePlace()
        {
            // Template type 1 with base heading 90, placed at (100, 200, 30) with heading 0.
            var it = new InteriorDef(9001, new Vector3(100f, 200f, 30f), 0f, 61, new Vector3(-778.5056f, 332.3779f, 212.1968f), 90f, 1);
            var at = Natives.InteriorPoints.First(p => p.Meta == 1 && p.Point == Catalog.PointSpawn);
            Assert.True(Catalog.Point(it, Catalog.PointSpawn, out Vector3 pos, out float heading));
            // the offset from the template's origin, turned back by its 90 degrees
            Vector3 off = new Vector3(at.X, at.Y, at.Z) - it.BaseOrigin;
            // Turning by 90 degrees maps the offset (x, y) to (y, -x): an offset of (2, 1) lands
            // at (101, 198).
            Assert.True(pos.DistanceTo(new Vector3(100f + off.Y, 200f - off.X, 30f + off.Z)) < 0.01f);
            // The heading drops by the same 90 degrees, compared to three decimals.
            Assert.Equal(at.Heading - 90f, heading, 3);

            // the same place and heading as the template give the point back unchanged
            var same = new InteriorDef(9002, it.BaseOrigin, 90f, 61, it.BaseOrigin, 90f, 1);
            Assert.True(Catalog.Point(same, Catalog.PointExitA, out pos, out heading));
            Assert.True(pos.DistanceTo(Natives.InteriorPoints.Where(p => p.Meta == 1 && p.Point == Catalog.PointExitA)
                .Select(p => new Vector3(p.X, p.Y, p.Z)).First()) < 0.01f);

            // a type the metadata doesn't know has no point
            Assert.False(Catalog.Point(new InteriorDef(9003, it.Origin, 0f, 61, it.BaseOrigin, 90f, 99), Catalog.PointSpawn, out pos, out heading));
            // When no point is found, pos is left at zero.
            Assert.Equal(Vector3.Zero, pos);
        }
    }
}
