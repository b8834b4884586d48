/*
 * Keeps a persistent roster of recruited friends and turns it into live companions in the game
 * world. Friends are created when a ped joins, saved to a JSON file, and come back later through
 * CallOver, which spawns a ped, walks it over and hands it to the gang AI inside Tick. Perks
 * chosen at creation drive stat and weapon changes in Dress, kill rewards in OnKill and recurring
 * effects in Tick. Any change sets the dirty flag, and Tick writes the file at most every 30
 * seconds while Shutdown writes any leftover change. Hospital timers run on settings play time,
 * while every other timer uses the UI clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Items;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Gangs
{
    /// <summary>
    /// A roster of friends, each with remembered looks, a level, a perk and a kill
    /// counter. Some are unique, fixed characters. Old companions can be called over
    /// again. A friend who dies spends a while in hospital and loses a life; with no
    /// lives left they are dead for good.
    /// </summary>
    public class Crew
    {
        /// <summary>
        /// Train tops Xp up to the next multiple of XpPerLevel, BuyLife stops at MaxLives, and
        /// NewFriend prunes once the roster grows past MaxRoster.
        /// </summary>
        public const int MaxLevel = 10, XpPerLevel = 100, MaxLives = 3, MaxRoster = 40;
        private const string FileName = "crew.json";

        /// <summary>
        /// NewFriend picks one of these at random, and the string cases in Dress, OnKill and Tick
        /// must match them exactly; perks with no case there have no effect.
        /// </summary>
        public static readonly string[] Perks = {
            "sharp", "tough", "runner", "vest", "shotgun", "uzi", "deagle", "carbine",
            "machete", "brawler", "molotov", "grenades", "chatty", "silent", "smoker",
            "dancer", "lucky", "medic", "driver", "trophy", "tagger", "student", "nightowl",
            "cheerful", "heavy"
        };
        private static readonly string[] MaleFirst = { "Andre", "Marcus", "Luis", "Tony", "Darius", "Rico", "Jamal", "Eddie", "Victor", "Sal", "Kenny", "Omar", "Trey", "Manny", "Jay", "Dre" };
        private static readonly string[] FemaleFirst = { "Keisha", "Maria", "Tanya", "Rosa", "Jasmine", "Lena", "Carmen", "Destiny", "Nikki", "Ana", "Brianna", "Gloria", "Monique", "Selena" };
        private static readonly string[] Lasts = { "Johnson", "Ortiz", "Brooks", "Reyes", "Turner", "Vega", "Carter", "Lopez", "Price", "Mendez", "Hayes", "Romero", "Gibbs", "Santos", "Flynn", "Duarte" };
        private static readonly string[] Nicks = { "Smoke", "Lil", "Tiny", "Ghost", "Chino", "Spider", "Dice", "Ace", "Bones", "Slim", "Loca", "Jinx", "Cash", "Sparky", "Scar", "Red", "Blaze", "Ice" };

        /// <summary>
        /// Gives access to settings, politics, AI companions, graffiti and possession state, all
        /// read live on each use.
        /// </summary>
        private readonly GangWar gw;
        private readonly Random rnd = new Random();
        private CrewFile data = new CrewFile();
        /// <summary>
        /// Set by every change to a friend, cleared only by Save.
        /// </summary>
        private bool dirty;
        /// <summary>
        /// All compared against Ui.Ui.Time; they start at zero, so each one fires on the first Tick
        /// that reaches it.
        /// </summary>
        private float nextSave, nextMinute, nextChat, nextMedic, nextTag;
        /// <summary>
        /// Negative means the player is not idle; otherwise the UI time when idling began.
        /// </summary>
        private float idleSince = -1f;

        /// <summary>Hands an item to the player.</summary>
        public Action<string> GiveItem = _ => { };

        /// <summary>Old companions walking over to the player.</summary>
        private readonly List<Call> calls = new List<Call>();
        /// <summary>
        /// Since is UI time, and Tick uses it for the 60 and 90 second limits.
        /// </summary>
        private class Call { public Friend Friend; public Ped Ped; public float Since; }

        public Crew(GangWar gw) { this.gw = gw; }

        private Settings S { get { return gw.S; } }
        private float Now { get { return S.PlayTime; } }
        public IReadOnlyList<Friend> Friends { get { return data.Friends; } }

        /// <summary>
        /// A null id gives null, and so does an id removed by Forget or pruning, which is why
        /// callers treat the friend as unknown.
        /// </summary>
        public Friend Get(string id) { return id == null ? null : data.Friends.FirstOrDefault(f => f.Id == id); }

        /// <summary>
        /// Extra slots come from authority: for example MaxCompanions 3, UnlockLevel 7,
        /// CrewAuthorityStep 2 and CrewExtraMax 2 give 3 + min(2, 3) = 5; a step of zero or less
        /// adds nothing.
        /// </summary>
        public int MaxActive { get { return S.MaxCompanions + Math.Min(S.CrewExtraMax, S.CrewAuthorityStep <= 0 ? 0 : (int)(gw.Politics.D.UnlockLevel / S.CrewAuthorityStep)); } }

        // --- persistence --------------------------------------------------

        public void Load()
        {
            // A missing file or a null list is repaired, and NextId is raised to at least 1 so ids
            // start at "f1".
            data = Storage.Load<CrewFile>(FileName) ?? new CrewFile();
            if (data.Friends == null) data.Friends = new List<Friend>();
            if (data.NextId <= 0) data.NextId = 1;
        }

        public void Save()
        {
            // Clears dirty only after the write call returns.
            Storage.Save(FileName, data);
            dirty = false;
        }

        /// <summary>Wipes the whole roster.</summary>
        public void Reset()
        {
            // Replaces the data in memory and deletes the file; nothing is written again until the
            // next Save.
            data = new CrewFile();
            Storage.Delete(FileName);
        }

        /// <summary>
        /// Takes the next id, fills random names and a random perk, then appends, so list order is
        /// creation order.
        /// </summary>
        private Friend NewFriend(string model, bool female, bool unique)
        {
            // The nickname is set about six times in ten and otherwise stays null.
            var f = new Friend
            {
                Id = "f" + data.NextId++,
                First = female ? FemaleFirst[rnd.Next(FemaleFirst.Length)] : MaleFirst[rnd.Next(MaleFirst.Length)],
                Nick = rnd.NextDouble() < 0.6 ? Nicks[rnd.Next(Nicks.Length)] : null,
                Last = Lasts[rnd.Next(Lasts.Length)],
                Model = model,
                Female = female,
                Perk = Perks[rnd.Next(Perks.Length)],
                Unique = unique,
                Gang = S.MyGangId
            };
            data.Friends.Add(f);
            // Only the first eligible friend is removed; if every older friend is unique, a
            // councillor or active, the roster stays above MaxRoster.
            if (data.Friends.Count > MaxRoster)
            {
                // Drop the oldest who is neither unique, on council nor with you.
                var drop = data.Friends.FirstOrDefault(x => !x.Unique && !x.Councillor && !IsActive(x.Id) && x != f);
                if (drop != null) data.Friends.Remove(drop);
            }
            dirty = true;
            Stats.Add("companions");
            if (unique) Stats.Add("uniquefriends");
            return f;
        }

        /// <summary>Adds a fixed, unique friend with a set name and look.</summary>
        public Friend NewUnique(string model, bool female, string first, string nick, string last, string perk, int[] look = null)
        {
            // The random fields from NewFriend are overwritten; a null perk keeps the random one,
            // and a null look is filled in from the ped by OnJoined.
            var f = NewFriend(model, female, true);
            f.First = first;
            f.Nick = nick;
            f.Last = last;
            if (perk != null) f.Perk = perk;
            f.Look = look;
            return f;
        }

        // --- looks --------------------------------------------------------

        public static int[] LookOf(Ped ped)
        {
            if (ped == null || !ped.Exists()) return null;
            // Indexes 0 to 11 hold the drawable of each of the 12 components, and 12 to 23 hold
            // the matching texture.
            var look = new int[24];
            for (int i = 0; i < 12; i++)
            {
                look[i] = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, ped, i);
                look[12 + i] = Function.Call<int>(Hash.GET_PED_TEXTURE_VARIATION, ped, i);
            }
            return look;
        }

        public static void ApplyLook(Ped ped, int[] look)
        {
            // Each component is set only if the game accepts that drawable and texture pair, so a
            // look saved from another model can't put an invalid one on; the palette is always 0.
            if (ped == null || !ped.Exists() || look == null || look.Length < 24) return;
            for (int i = 0; i < 12; i++)
                if (Function.Call<bool>(Hash.IS_PED_COMPONENT_VARIATION_VALID, ped, i, look[i], look[12 + i]))
                    Function.Call(Hash.SET_PED_COMPONENT_VARIATION, ped, i, look[i], look[12 + i], 0);
        }

        /// <summary>A newly recruited companion, either a known friend or a new one.</summary>
        public string OnJoined(Ped ped, string friendId)
        {
            // With an unknown or null id a new friend is made from the ped's sex and model, and
            // the returned id lets the caller tag the companion.
            var f = Get(friendId);
            if (f == null)
            {
                bool female = !Function.Call<bool>(Hash.IS_PED_MALE, ped);
                string model = ModelName(ped);
                f = NewFriend(model, female, false);
            }

            // The look is captured only once, so later clothes changes on the ped are not saved.
            if (f.Look == null) f.Look = LookOf(ped);

            Dress(ped, f);
            Toast.Show(Loc.T("crew.joined"), f.Name, new Col(80, 160, 255, 255), string.Format("{0}  /  {1} {2}", Loc.T("perk." + f.Perk), Loc.T("crew.level"), f.Level));
            return f.Id;
        }

        private static string ModelName(Ped ped)
        {
            // Reverse-looks up the hash by hashing each catalog name; a model missing from the
            // catalog is stored as hex, for example "0x1234ABCD".
            uint hash = (uint)ped.Model.Hash;
            foreach (var p in Lore.PedCatalog)
                if (StringHash.AtStringHash(p.Item1, 0) == hash) return p.Item1;
            return "0x" + hash.ToString("X8");
        }

        public static Model ModelOf(Friend f)
        {
            uint h;
            // Reads back the hex form written by ModelName; the uint to int cast keeps the same 32
            // bits.
            if (f.Model.StartsWith("0x") && uint.TryParse(f.Model.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out h))
                return new Model((int)h);
            return new Model(f.Model);
        }

        // --- active state -------------------------------------------------

        public bool IsActive(string id)
        {
            // Only existing, living companions count, so a dead companion no longer blocks calling
            // that friend.
            return gw.Ai.Companions.Any(m => m.FriendId == id && m.Ped.Exists() && !m.Ped.IsDead);
        }

        // --- equipment and training --------------------------------------

        private void ArmWithGun(Ped ped)
        {
            Weapon best = ped.Weapons.BestWeapon;
            // An unarmed ped, or one whose best weapon is in one of the two excluded groups, gets
            // a gun from the loadout instead.
            bool hasGun = best != null && best.Hash != WeaponHash.Unarmed && (int)best.Group != -728555052 && (int)best.Group != 1548507267;
            if (hasGun) { ped.Weapons.Select(best); return; }

            WeaponHash[] loadout;
            // Uses the gang's loadout when one exists, otherwise the default one, and falls back
            // to a pistol if no non-melee weapon is left.
            var pool = Lore.Loadouts.TryGetValue(S.MyGangId ?? "", out loadout) ? loadout : Lore.DefaultLoadout;
            var guns = pool.Where(w => Function.Call<int>(Hash.GET_WEAPONTYPE_GROUP, w) != (int)StringHash.AtStringHash("GROUP_MELEE", 0)).ToArray();
            var w2 = guns.Length > 0 ? guns[rnd.Next(guns.Length)] : WeaponHash.Pistol;
            ped.Weapons.Give(w2, 250, true, true);
        }

        private void Dress(Ped ped, Friend f)
        {
            int lv = f.Level;
            // Each level above 1 adds 3% health and 3 accuracy: for example max health 200 at
            // level 5 gives 224, and "tough" makes that 257.
            int hp = (int)(ped.MaxHealth * (1 + 0.03f * (lv - 1)));
            ped.Accuracy = Math.Min(100, ped.Accuracy + 3 * (lv - 1));

            // Most perks want a plain gun to swap out; the rest equip their own thing.
            if (f.Perk != "brawler" && f.Perk != "machete") ArmWithGun(ped);

            // Weapon perks are given equipped, so they replace the gun in hand, while thrown
            // weapons are given unequipped so the gun stays selected.
            switch (f.Perk)
            {
                case "sharp": ped.Accuracy = Math.Min(100, ped.Accuracy + 12); break;
                case "tough": hp = (int)(hp * 1.15f); break;
                case "vest": ped.Armor = 40; break;
                case "heavy": ped.Armor = 60; hp = (int)(hp * 1.10f); break;

                case "shotgun": ped.Weapons.Give(WeaponHash.PumpShotgun, 80, true, true); break;
                case "uzi": ped.Weapons.Give(WeaponHash.MicroSMG, 300, true, true); break;
                case "deagle": ped.Weapons.Give(WeaponHash.Pistol50, 120, true, true); break;
                case "carbine": ped.Weapons.Give(WeaponHash.CarbineRifle, 300, true, true); break;
                case "machete": ped.Weapons.Give(WeaponHash.Machete, 1, true, true); break;
                // Brawlers skipped ArmWithGun and now lose every weapon, so they fight with fists.
                case "brawler": ped.Weapons.RemoveAll(); hp = (int)(hp * 1.25f); break;

                case "molotov": ped.Weapons.Give(WeaponHash.Molotov, 3, false, false); break;
                case "grenades": ped.Weapons.Give(WeaponHash.Grenade, 2, false, false); break;

                case "silent": Function.Call(Hash.STOP_PED_SPEAKING, ped, true); break;
                case "driver": Function.Call(Hash.SET_DRIVER_ABILITY, ped, 1f); Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, ped, 0.8f); break;
            }

            // Health goes on last, once the perks have adjusted it.
            Function.Call(Hash.SET_PED_MAX_HEALTH, ped, Math.Max(110, hp));
            // Max health is set on both the ped and the entity, and then current health is filled
            // to it, never below 110.
            Function.Call(Hash.SET_ENTITY_MAX_HEALTH, ped, Math.Max(110, hp));
            Function.Call(Hash.SET_ENTITY_HEALTH, ped, Math.Max(110, hp));
        }

        // --- death and lives ---------------------------------------------

        public void OnDied(string id)
        {
            var f = Get(id);
            // Friends already dead are ignored, so a repeated death event can't take a second
            // life.
            if (f == null || f.Dead) return;
            f.Lives--;
            dirty = true;

            if (f.Lives <= 0)
            {
                f.Dead = true;
                Stats.Add("companionsdead");
                Toast.Show(Loc.T("crew.diedforever"), f.Name, Theme.Accent, Loc.T("crew.diedforever.note"));
                gw.Politics.Chronicle(Loc.T("crew.diedforever") + ": " + f.Name, 0xFF4655);
            }
            else
            {
                // The timer is in play-time seconds: for example Now 1000 with 5 hospital minutes
                // gives 1300.
                f.HospitalUntil = Now + S.CrewHospitalMinutes * 60f;
                Toast.Show(Loc.T("crew.hospital"), f.Name, Theme.Accent, string.Format("{0} {1} {2}  /  {3}: {4}", Loc.T("crew.back"), S.CrewHospitalMinutes, Loc.T("set.min"), Loc.T("crew.lives"), f.Lives));
            }
        }

        public void OnKill(string id, Ped who)
        {
            var f = Get(id);
            if (f == null) return;
            f.Kills++;
            // At 10 xp a kill a normal friend needs 10 kills per level, and a student at 15 needs
            // 7.
            int xp = f.Perk == "student" ? 15 : 10;
            AddXp(f, xp);

            switch (f.Perk)
            {
                case "lucky":
                    // 15% chance of a cash reward of 100 to 400 inclusive.
                    if (rnd.Next(100) < 15)
                    {
                        int cash = rnd.Next(100, 401);
                        Wallet.Money += cash;
                        Toast.Show(f.Name, string.Format("+${0}", cash), new Col(110, 210, 120, 255), Loc.T("perk.lucky"));
                    }
                    break;
                case "trophy":
                    if (rnd.Next(100) < 10)
                    {
                        // Picks a random Everyday item by shuffling the list and taking the first;
                        // it goes through GiveItem.
                        var drop = ItemCatalog.All.Where(i => i.Category == ItemCategory.Everyday).OrderBy(_ => rnd.Next()).FirstOrDefault();
                        if (drop != null) { GiveItem(drop.Id); Toast.Show(f.Name, drop.Name, new Col(80, 160, 255, 255), Loc.T("perk.trophy")); }
                    }
                    break;
                case "cheerful":
                    // The cheer is played by the ped passed in, if it still exists.
                    if (who != null && who.Exists()) who.PlayAmbientSpeech("GENERIC_CHEER");
                    break;
            }
        }

        private void AddXp(Friend f, int xp)
        {
            int before = f.Level;
            f.Xp += xp;
            dirty = true;
            // The level-up toast and stat happen only when the level derived after adding xp is
            // higher than before.
            if (f.Level > before)
            {
                Toast.Show(Loc.T("crew.levelup"), f.Name, new Col(80, 160, 255, 255), Loc.T("crew.level") + " " + f.Level);
                Stats.Max("companionlevel", f.Level);
            }
        }

        // --- calling for them --------------------------------------------

        /// <summary>Null if they can be called, otherwise the reason why not.</summary>
        public string CantCall(Friend f)
        {
            // Checks run in order and the first failure is the message shown.
            if (!gw.Enabled) return Loc.T("gw.offhint");
            if (f.Dead) return Loc.T("crew.dead");
            if (f.Councillor) return Loc.T("crew.oncouncil");
            // Remaining time is rounded up to whole minutes, so 61 seconds shows as 2.
            if (f.HospitalUntil > Now) return Loc.T("crew.inhospital") + " " + Math.Ceiling((f.HospitalUntil - Now) / 60f) + " " + Loc.T("set.min");
            if (IsActive(f.Id) || calls.Any(c => c.Friend == f)) return Loc.T("crew.withyou");
            // Calls still walking over count as slots, so several calls in a row can't go over
            // MaxActive; the message shows only the companions already active.
            if (gw.Ai.CompanionCount + calls.Count >= MaxActive) return Loc.T("gw.crewfull") + " " + gw.Ai.CompanionCount + "/" + MaxActive;
            if (gw.Possession.Active) return Loc.T("act.busy");
            return null;
        }

        public string CallOver(Friend f)
        {
            string why = CantCall(f);
            if (why != null) return why;

            var gang = S.Find(S.MyGangId);
            var ped = Game.Player.Character;
            if (gang == null || ped == null) return Loc.T("gw.pickgang");

            // Spawns 35 units behind the player; a zero result from FindGround means no ground was
            // found, and the raw point is used.
            Vector3 behind = ped.Position - ped.ForwardVector * 35f;
            var ground = GangAi.FindGround(new Vector2(behind.X, behind.Y), ped.Position.Z);
            var model = ModelOf(f);
            // The model must be known and loaded within the 1500 wait, otherwise nothing is
            // spawned.
            if (!Spawn.Known(model) || !Spawn.Load(model, 1500)) return Loc.T("pw.fail");

            var p = Spawn.Ped(model, ground == Vector3.Zero ? behind : ground, 0);
            // Releases the model request; the spawned ped keeps its model.
            model.MarkAsNoLongerNeeded();
            if (p == null || !p.Exists()) return Loc.T("pw.fail");

            gw.Ai.SetupGangPed(p, gang, f.Look != null);
            ApplyLook(p, f.Look);
            p.AddBlip();
            if (p.AttachedBlip != null) { p.AttachedBlip.Color = BlipColor.Blue; p.AttachedBlip.Name = f.Name; }

            // Walk over to the player first; proper following starts once they're close.
            Function.Call(Hash.TASK_GO_TO_ENTITY, p, ped, -1, 2.5f, 3.0f, 0f, 0);
            calls.Add(new Call { Friend = f, Ped = p, Since = Ui.Ui.Time });

            Toast.Show(Loc.T("crew.coming"), f.Name, new Col(80, 160, 255, 255));
            return null;
        }

        public void Recall(Friend f) { gw.Ai.DismissFriend(f.Id); }

        /// <summary>
        /// Checks run dead, then full lives, then money, before any money is taken.
        /// </summary>
        public string BuyLife(Friend f)
        {
            if (f.Dead) return Loc.T("crew.dead");
            if (f.Lives >= MaxLives) return Loc.T("crew.fulllives");
            if (Wallet.Money < S.CrewLifePrice) return Loc.T("trade.nomoney");
            Wallet.Money -= S.CrewLifePrice;
            f.Lives++;
            dirty = true;
            return null;
        }

        /// <summary>
        /// Price grows with level and treats level 0 as 1: for example a base of 500 at level 4
        /// costs 2000.
        /// </summary>
        public int TrainPrice(Friend f) { return S.CrewTrainPrice * Math.Max(1, f.Level); }

        public string Train(Friend f)
        {
            if (f.Dead) return Loc.T("crew.dead");
            if (f.Level >= MaxLevel) return Loc.T("crew.maxlevel");
            int price = TrainPrice(f);
            if (Wallet.Money < price) return Loc.T("trade.nomoney");
            Wallet.Money -= price;
            // Adds exactly what is missing to the next multiple of XpPerLevel: Xp 250 gets 50 and
            // reaches 300.
            AddXp(f, XpPerLevel - (f.Xp % XpPerLevel));
            Stats.Add("trainings");
            Gfx.Sound("PURCHASE", "HUD_LIQUOR_STORE_SOUNDSET");
            return null;
        }

        public void Forget(Friend f)
        {
            // Dismissed first so no live companion keeps an id that Get can no longer resolve.
            if (IsActive(f.Id)) Recall(f);
            data.Friends.Remove(f);
            dirty = true;
        }

        public void SetCouncillor(string id, bool on)
        {
            var f = Get(id);
            if (f == null) return;
            f.Councillor = on;
            // Councillors can't be called and are spared by roster pruning, so an active one is
            // sent away at once.
            if (on && IsActive(id)) Recall(f);
            dirty = true;
        }

        public IEnumerable<Friend> CouncilCandidates
        {
            // Alive, not yet on the council, level 3 or higher, and from the player's current
            // gang.
            get { return data.Friends.Where(f => !f.Dead && !f.Councillor && f.Level >= 3 && f.Gang == S.MyGangId); }
        }

        // --- per-frame ----------------------------------------------------

        public void Tick()
        {
            var player = Game.Player.Character;
            if (player == null || !player.Exists()) return;

            // Companions still walking over.
            foreach (var c in calls.ToList())
            {
                // The 90 second limit is only reached if Tick didn't run around the 60 second
                // mark, since a call is handed over at 60 seconds.
                if (!c.Ped.Exists() || c.Ped.IsDead || Ui.Ui.Time - c.Since > 90f)
                {
                    if (c.Ped.Exists()) { c.Ped.AttachedBlip?.Delete(); c.Ped.MarkAsNoLongerNeeded(); }
                    calls.Remove(c);
                    continue;
                }
                if (c.Ped.Position.DistanceTo(player.Position) <= 5f || Ui.Ui.Time - c.Since >= 60f)
                {
                    c.Ped.AttachedBlip?.Delete();
                    calls.Remove(c);
                    // If the AI refuses the ped, it is released to the game instead of being kept.
                    if (!gw.Ai.AddCompanion(c.Ped, player, c.Friend.Id)) c.Ped.MarkAsNoLongerNeeded();
                }
            }

            // Hospital discharge.
            foreach (var f in data.Friends.Where(f => f.HospitalUntil > 0 && f.HospitalUntil <= Now).ToList())
            {
                f.HospitalUntil = 0;
                dirty = true;
                Toast.Show(Loc.T("crew.healed"), f.Name, new Col(80, 160, 255, 255), Loc.T("crew.healed.note"));
            }

            // Only companions tagged with a friend id count, so untagged gang members get no
            // perks.
            var livingMembers = gw.Ai.Companions.Where(m => m.FriendId != null && m.Ped.Exists() && !m.Ped.IsDead).ToList();

            // Once-a-minute perks and training.
            if (Ui.Ui.Time >= nextMinute)
            {
                nextMinute = Ui.Ui.Time + 60;
                foreach (var m in livingMembers)
                {
                    var f = Get(m.FriendId);
                    // Every friend with you gains 1 xp a minute, and students gain 2.
                    if (f != null) AddXp(f, 1 + (f.Perk == "student" ? 1 : 0));
                }
                // Night runs from 21:00 to 05:59; night owls get accuracy 70 then and 45
                // otherwise, set again each minute.
                bool night = World.CurrentTimeOfDay.Hours >= 21 || World.CurrentTimeOfDay.Hours < 6;
                foreach (var m in livingMembers.Where(m => Get(m.FriendId)?.Perk == "nightowl"))
                    m.Ped.Accuracy = night ? 70 : 45;
            }

            // Idling: some of them pull out what they brought, when that's their perk.
            bool playerIdle = player.Speed < 0.2f && !player.IsInVehicle() && !player.IsInCombat && !Function.Call<bool>(Hash.IS_PED_SHOOTING, player);
            // Idle time restarts on any movement, driving or shooting.
            if (!playerIdle) idleSince = -1; else if (idleSince < 0) idleSince = Ui.Ui.Time;
            // Settled after more than 8 seconds of continuous idling.
            bool settled = idleSince > 0 && Ui.Ui.Time - idleSince > 8f;

            foreach (var m in livingMembers)
            {
                var f = Get(m.FriendId);
                if (f == null) continue;
                switch (f.Perk)
                {
                    case "runner":
                        // Applied every frame, keeping runners 15% faster.
                        Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, m.Ped, 1.15f);
                        break;
                    case "smoker":
                    case "dancer":
                        // Checks both the scenario and the dance, so a smoker or dancer already
                        // busy is not restarted each frame.
                        bool doing = Function.Call<bool>(Hash.IS_PED_USING_ANY_SCENARIO, m.Ped) ||
                                     Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, m.Ped, "rcmnigel1bnmt_1b", "dance_loop_tyler", 3);
                        if (settled && !doing && !m.Ped.IsInCombat && !m.Ped.IsInVehicle())
                        {
                            if (f.Perk == "smoker") Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, m.Ped, "WORLD_HUMAN_SMOKING", 0, true);
                            else
                            {
                                // The dictionary is requested on each frame until it has loaded,
                                // so the dance starts a few frames after settling.
                                Function.Call(Hash.REQUEST_ANIM_DICT, "rcmnigel1bnmt_1b");
                                if (Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, "rcmnigel1bnmt_1b"))
                                    Function.Call(Hash.TASK_PLAY_ANIM, m.Ped, "rcmnigel1bnmt_1b", "dance_loop_tyler", 4f, -4f, -1, 1, 0f, false, false, false);
                            }
                        }
                        else if (!settled && doing)
                            Function.Call(Hash.CLEAR_PED_TASKS, m.Ped);
                        break;
                    case "chatty":
                        // One timer is shared by all chatty friends, so only one speaks every 40
                        // to 69 seconds.
                        if (Ui.Ui.Time >= nextChat) { nextChat = Ui.Ui.Time + 40 + rnd.Next(30); m.Ped.PlayAmbientSpeech("GENERIC_HOWS_IT_GOING"); }
                        break;
                    case "medic":
                        // One shared 30 second cooldown gives 10 health when the player is under
                        // 70% health: with max 200, below 140.
                        if (Ui.Ui.Time >= nextMedic && player.Health < player.MaxHealth * 0.7f && m.Ped.Position.DistanceTo(player.Position) < 10f)
                        {
                            nextMedic = Ui.Ui.Time + 30;
                            player.Health = Math.Min(player.MaxHealth, player.Health + 10);
                        }
                        break;
                    case "tagger":
                        // Brings a spray can every half hour.
                        if (Ui.Ui.Time >= nextTag)
                        {
                            // The first pass only starts the timer, so the first can arrives after
                            // 1800 seconds; the timer is shared by all taggers.
                            if (nextTag > 0) gw.Graffiti.AddCans(1);
                            nextTag = Ui.Ui.Time + 1800;
                        }
                        break;
                }
            }

            // Writes at most every 30 seconds, and only when something changed.
            if (Ui.Ui.Time >= nextSave) { nextSave = Ui.Ui.Time + 30; if (dirty) Save(); }
        }

        public void Shutdown()
        {
            // Walking peds are released and their blips removed; they never become companions.
            foreach (var c in calls)
                if (c.Ped.Exists()) { c.Ped.AttachedBlip?.Delete(); c.Ped.MarkAsNoLongerNeeded(); }
            calls.Clear();
            // Saves any change made since the last Tick save.
            if (dirty) Save();
        }
    }
}
