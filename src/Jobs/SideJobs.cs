/*
 * Runs the side jobs, online traffic, crowd density and skin changer from one saved settings
 * record. The constructor builds the job list in a fixed order. That order decides which job wins
 * when the TAB handler or the prompt picks the first enabled job that accepts the current vehicle.
 * Load must run before the settings accessors, because it replaces the null collections they
 * index, and each setter saves the file at once. Each frame Tick clears and rebuilds the prompt,
 * drives the subsystems and applies any unlocked bonus perks, and Draw renders the panel for the
 * running job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Jobs
{
    public class SideJobs
    {
        // ----------------------------------------------------------- state

        private const string FileName = "jobs.json";

        /// <summary>
        /// Settings record stored in jobs.json. Load and Reset replace the whole record, so hold no
        /// reference to its collections across those calls.
        /// </summary>
        private JobsFile data = new JobsFile();

        /// <summary>
        /// List order matters: TabPressed and Tick take the first enabled, eligible job, so when a
        /// vehicle suits several jobs, the one listed earlier starts.
        /// </summary>
        public readonly List<SideJob> All = new List<SideJob>();

        /// <summary>
        /// Shared random source that SpawnOwnVehicle uses to shuffle the candidate vehicle models.
        /// </summary>
        private readonly Random rnd = new Random();

        /// <summary>Je otevřené menu - TAB pod ním nepůjde použít.</summary>
        public Func<bool> MenuOpen = () => false;

        public readonly OnlineTraffic Traffic;
        public readonly Density Density;
        public readonly SkinChanger Skins = new SkinChanger();

        public SideJobs()
        {
            // Both subsystems receive this object so they can read the traffic and density
            // settings stored here.
            Traffic = new OnlineTraffic(this);
            Density = new Density(this);
            All.Add(new Vigilante(this));
            All.Add(new Paramedic(this));
            All.Add(new Firefighter(this));
            All.Add(new Taxi(this));
            All.Add(new Pimp(this));
            All.Add(new Trucker(this));
        }

        /// <summary>
        /// Null when no job is running. If several jobs were flagged Active, the one listed first
        /// is returned.
        /// </summary>
        public SideJob ActiveJob => All.FirstOrDefault(j => j.Active);

        /// <summary>Hláška pro hráče: co udělat právě teď.</summary>
        public string Prompt { get; private set; }

        // ----------------------------------------------------------- save

        public void Load()
        {
            // When Storage.Load returns null a fresh record is used. The checks below fill in
            // fields missing from older files, so the accessors can index these collections
            // directly.
            data = Storage.Load<JobsFile>(FileName) ?? new JobsFile();
            if (data.Enabled == null) data.Enabled = new Dictionary<string, bool>();
            if (data.Bonus == null) data.Bonus = new Dictionary<string, bool>();
            if (data.Best == null) data.Best = new Dictionary<string, int>();
            if (data.OnlineDriven == null) data.OnlineDriven = new List<int>();
            // A share of zero or less counts as unset and falls back to the traffic default.
            if (data.TrafficShare <= 0) data.TrafficShare = OnlineTraffic.DefaultShare;
            Skins.Load();
        }

        public void Save() => Storage.Save(FileName, data);

        public void Reset()
        {
            foreach (var j in All)
                if (j.Active) j.ForceStop();
            // Must run before the record is replaced, because it reads HasBonus("firefighter") to
            // decide whether to lift the fire proof.
            ResetBonusEffects();
            Density.DropAll();
            Skins.Reset();
            data = new JobsFile();
            Storage.Delete(FileName);
        }

        // ----------------------------------------------------------- nastavení

        public bool IsEnabled(string id) => data.Enabled.TryGetValue(id, out var v) && v;
        /// <summary>
        /// Ids with no entry count as locked. Best returns 0 for a job with no recorded result.
        /// </summary>
        public bool HasBonus(string id) => data.Bonus.TryGetValue(id, out var v) && v;
        public int Best(string id) => data.Best.TryGetValue(id, out var v) ? v : 0;

        public int TrafficShare
        {
            get { return data.TrafficShare; }
            // Like the other setters here, a change is written to disk immediately.
            set { data.TrafficShare = value; Save(); }
        }

        public int OnlineDrivenCount => data.OnlineDriven.Count;

        /// <summary>Modely vozidel, která se v online provozu nespawnují.</summary>
        public HashSet<int> TrafficBlocked
        {
            get
            {
                // A null list means the defaults apply. The default list is created on first read,
                // and ResetTrafficBlocked restores it by setting null again.
                if (data.TrafficBlocked == null) data.TrafficBlocked = OnlineTraffic.DefaultBlocked().ToList();
                // Returns a copy, so callers that edit the set must store it back, as
                // SetTrafficBlocked does.
                return new HashSet<int>(data.TrafficBlocked);
            }
        }

        public void SetTrafficBlocked(int model, bool blocked)
        {
            var set = TrafficBlocked;
            // Adding a model already present or removing one that is absent changes nothing, but
            // the list is still saved and traffic is still notified.
            if (blocked) set.Add(model); else set.Remove(model);
            data.TrafficBlocked = set.ToList();
            Save();
            Traffic.ListChanged();
        }

        /// <summary>Vrátí výchozí seznam.</summary>
        public void ResetTrafficBlocked()
        {
            data.TrafficBlocked = null;
            Save();
            Traffic.ListChanged();
        }

        /// <summary>Hustota chodců.</summary>
        public int PedDensity
        {
            // A null value means the default, and a stored value above Density.Max is clamped on
            // read. The setter stores values unclamped.
            get { return Math.Min(Density.Max, data.PedDensity ?? Density.Default); }
            set { data.PedDensity = value; Save(); }
        }
        /// <summary>Hustota provozu vozidel.</summary>
        public int TrafficDensity
        {
            get { return Math.Min(Density.Max, data.TrafficDensity ?? Density.Default); }
            set { data.TrafficDensity = value; Save(); }
        }

        /// <summary>Zapne nebo vypne online provoz.</summary>
        public void SetTrafficEnabled(bool on)
        {
            // Kept in the same Enabled map as the jobs under its own key, so
            // IsEnabled("onlinetraffic") reads this flag.
            data.Enabled["onlinetraffic"] = on;
            Save();
        }

        /// <summary>Zaznamená model auta z online GTA, ve kterém hráč jel.</summary>
        public void OnlineCarDriven(int model)
        {
            // Each model is counted once, so the stat receives the number of distinct models
            // driven.
            if (data.OnlineDriven.Contains(model)) return;
            data.OnlineDriven.Add(model);
            Stats.Max("onlinecars", data.OnlineDriven.Count);
            Save();
        }

        public void SetEnabled(SideJob job, bool on)
        {
            data.Enabled[job.Id] = on;
            // Disabling a running job stops it at once. Enabling a job that has its own vehicle
            // list also spawns one of those vehicles near the player.
            if (!on && job.Active) job.ForceStop();
            if (on && job.OwnVehicles != null) SpawnOwnVehicle(job);
            Save();
        }

        public void Progress(SideJob job, int value)
        {
            // The best value only rises: with best 12 and value 9 it stays 12. The stat and the
            // bonus check then use the stored best, not value.
            if (value > Best(job.Id)) data.Best[job.Id] = value;
            Stats.Max("job." + job.Id, Best(job.Id));
            // The bonus unlocks once the best reaches BonusGoal, so the toast appears only on the
            // first unlock. Trucker is excluded here and in UnlockAllBonuses.
            if (!HasBonus(job.Id) && Best(job.Id) >= job.BonusGoal && job.Id != "trucker")
            {
                data.Bonus[job.Id] = true;
                Toast.Show(Loc.T("job.bonus"), job.Title, new Col(242, 197, 17), Loc.T("job." + job.Id + ".bonus"));
            }
            Save();
        }

        public void AddCount(SideJob job)
        {
            // The count is stored as the best value, so Progress sees value equal to best and only
            // updates the stat and the bonus. For example, best 4 becomes 5 and is checked against
            // BonusGoal.
            data.Best[job.Id] = Best(job.Id) + 1;
            Progress(job, Best(job.Id));
        }

        /// <summary>Odemkne bonusy všech prací kromě truckera.</summary>
        public void UnlockAllBonuses()
        {
            foreach (var j in All)
                if (j.Id != "trucker") data.Bonus[j.Id] = true;
            Save();
        }

        public void SpawnOwnVehicle(SideJob job)
        {
            var p = Game.Player.Character;
            if (p == null || !p.Exists()) return;
            OutputArgument node = new OutputArgument(), heading = new OutputArgument();
            // The target point is 8 m ahead of the player. If the nearest vehicle node lies within
            // 60 m of the player, the car goes there with the node's heading. Otherwise it uses
            // this point and the player's heading.
            var pos = p.Position + p.ForwardVector * 8f;
            // auto se postaví na nejbližší silnici, je-li poblíž
            Vector3 spot = pos;
            float h = p.Heading;
            if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, pos.X, pos.Y, pos.Z, node, heading, 1, 3f, 0f))
            {
                Vector3 v = node.GetResult<Vector3>();
                if (v.DistanceTo(p.Position) < 60f) { spot = v; h = heading.GetResult<float>(); }
            }
            Vehicle car = null;
            // Models are tried in shuffled order. Unknown or unloadable ones are skipped, and the
            // loop stops at the first spawned vehicle that exists.
            foreach (var name in job.OwnVehicles.OrderBy(_ => rnd.Next()))
            {
                var m = new Model(name);
                if (!Spawn.Known(m) || !Spawn.Load(m)) continue;
                car = Spawn.Vehicle(m, spot + new Vector3(0f, 0f, 0.5f), h);
                // Each model is released right after its spawn attempt, whether or not the attempt
                // succeeded.
                m.MarkAsNoLongerNeeded();
                if (car != null && car.Exists()) break;
            }
            if (car == null) return;
            Function.Call((Hash)0x49733E92263139D1, car, 5f);
            if (job.Id == "pimp") Function.Call(Hash.SET_VEHICLE_CUSTOM_PRIMARY_COLOUR, car, 120, 30, 160);
            car.AddBlip();
            if (car.AttachedBlip != null) { car.AttachedBlip.Color = BlipColor.Blue; car.AttachedBlip.Name = job.Title; }
            // The game may clean the car up from now on, but the blip set above stays on it while
            // it exists.
            car.MarkAsNoLongerNeeded();
            Toast.Show(job.Title, car.DisplayName ?? "", new Col(80, 160, 255), Loc.T("job.ownvehicle"));
        }

        // ----------------------------------------------------------- běh

        public void TabPressed()
        {
            var p = Game.Player.Character;
            if (p == null || !p.Exists() || MenuOpen()) return;
            var active = ActiveJob;
            // TAB first stops a running job. Only when no job is running does it start the first
            // enabled job that accepts the current vehicle, and only from the driver seat.
            if (active != null) { active.Stop(Loc.T("job.stopped"), false); return; }
            var v = p.CurrentVehicle;
            if (v == null || !v.Exists()) return;
            var j = All.FirstOrDefault(j2 => IsEnabled(j2.Id) && j2.Eligible(v));
            if (j != null && p.SeatIndex == VehicleSeat.Driver)
                j.Start();
        }

        public void Tick()
        {
            // Cleared every frame, so the prompt shows only while a job could be started right
            // now.
            Prompt = null;
            var p = Game.Player.Character;
            if (p == null || !p.Exists()) return;
            // Every job ticks each frame, not just the active one.
            foreach (var j in All) j.Tick(p);
            Traffic.Tick(p);
            Density.Tick(p);
            Skins.Tick();
            BonusEffects(p);

            // Uses the same conditions as TabPressed, so the prompt names exactly the job that TAB
            // would start.
            if (ActiveJob != null) return;
            var v = p.CurrentVehicle;
            if (v == null || !v.Exists() || p.SeatIndex != VehicleSeat.Driver) return;
            var free = All.FirstOrDefault(j => IsEnabled(j.Id) && j.Eligible(v));
            if (free != null) Prompt = Loc.T("job.start") + ": " + free.Title;
        }

        public string NitroText { get; private set; }
        public string RecruitPrompt { get; private set; }
        /// <summary>
        /// Ui time at which the armour cap, health cap and fire proof are next applied again.
        /// </summary>
        private float nextBonus;
        /// <summary>
        /// Armour seen on the previous frame. A value of -1 means no reading yet, so the first
        /// frame only records it.
        /// </summary>
        private float lastArmor = -1f;
        /// <summary>
        /// Taxi nitro charge, kept between 0 and 100.
        /// </summary>
        private float nitro = 100f;
        /// <summary>
        /// Recruited peds. Missing or dead ones are pruned each frame before the two-recruit cap is
        /// checked.
        /// </summary>
        private readonly List<Ped> girls = new List<Ped>();
        private static readonly string[] HookerModels =
        {
            "s_f_y_hooker_01", "s_f_y_hooker_02", "s_f_y_hooker_03",
        };

        private void BonusEffects(Ped p)
        {
            RecruitPrompt = null;
            NitroText = null;
            // These calls repeat every 2 seconds instead of every frame.
            if (Ui.Ui.Time >= nextBonus)
            {
                nextBonus = Ui.Ui.Time + 2f;
                if (HasBonus("vigilante")) Function.Call(Hash.SET_PLAYER_MAX_ARMOUR, Game.Player, 150);
                // The cap is raised only when below 250, so a higher maximum is left alone.
                if (HasBonus("paramedic") && p.MaxHealth < 250)
                    Function.Call(Hash.SET_PED_MAX_HEALTH, p, 250);
                if (HasBonus("firefighter"))
                    Function.Call(Hash.SET_ENTITY_PROOFS, p, false, true, false, false, false, false, false, false);
            }

            if (HasBonus("vigilante"))
            {
                float a = p.Armor;
                // A rise of more than 4 armour points since the last frame is boosted by half
                // again, capped at 150. For example, 40 to 60 gives 40 + 20 × 1.5 = 70.
                if (lastArmor >= 0f && a > lastArmor + 4f)
                {
                    p.Armor = (int)Math.Min(150f, lastArmor + (a - lastArmor) * 1.5f);
                    a = p.Armor;
                }
                lastArmor = a;
            }

            if (HasBonus("taxi") && p.CurrentVehicle != null
                && All.OfType<Taxi>().First().Eligible(p.CurrentVehicle) && p.SeatIndex == VehicleSeat.Driver)
            {
                var v = p.CurrentVehicle;
                // Holding Shift drains 30 charge per second while tripling torque and pushing the
                // car. Otherwise the charge refills at 8 per second, so a full tank lasts about
                // 3.3 s and refills from empty in 12.5 s.
                if (Game.IsKeyPressed(System.Windows.Forms.Keys.ShiftKey) && nitro > 0f)
                {
                    v.EngineTorqueMultiplier = 3f;
                    Function.Call(Hash.APPLY_FORCE_TO_ENTITY_CENTER_OF_MASS, v, 1, 0f, 0.35f, 0f, false, true, true, false);
                    nitro = Math.Max(0f, nitro - 30f * Ui.Ui.LastDt);
                }
                else nitro = Math.Min(100f, nitro + 8f * Ui.Ui.LastDt);
                NitroText = $"{Loc.T("job.nitro")}: {nitro:0}%   (Shift)";
            }

            girls.RemoveAll(g => !g.Exists() || g.IsDead);

            if (HasBonus("pimp") && Game.Player.IsAiming && girls.Count < 2)
            {
                var target = Game.Player.TargetedEntity as Ped;
                // A target qualifies if it is alive, not yet recruited, and its model hash matches
                // one of the listed model names.
                if (target != null && target.Exists() && !target.IsDead && !girls.Contains(target) && HookerModels.Any(m => (int)StringHash.AtStringHash(m) == target.Model.Hash))
                {
                    RecruitPrompt = Loc.T("job.pimp.recruit");
                    if (Function.Call<bool>(Hash.IS_CONTROL_JUST_PRESSED, 0, 51))
                    {
                        // The target's current tasks are cleared and it is made persistent before
                        // joining the player's group, so it follows the player and stays in the
                        // world.
                        Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, target);
                        target.IsPersistent = true;
                        p.PedGroup.Add(target, false);
                        target.NeverLeavesGroup = true;
                        target.Weapons.Give(WeaponHash.Pistol, 120, false, true);
                        target.AddBlip();
                        if (target.AttachedBlip != null)
                        {
                            Function.Call(Hash.SET_BLIP_COLOUR, target.AttachedBlip, 61);
                            target.AttachedBlip.Scale = 0.7f;
                        }
                        girls.Add(target);
                        // Each recruit pays 1000 into the wallet.
                        Wallet.Money += 1000;
                        Toast.Show(Loc.T("job.pimp"), "+$1,000", new Col(230, 90, 200), Loc.T("job.pimp.joined"));
                    }
                }
            }
        }

        private void ResetBonusEffects()
        {
            var p = Game.Player.Character;
            if (p == null || !p.Exists()) return;
            // Restores the plain caps of 100 armour and 200 maximum health, and trims current
            // health down to the new maximum.
            Function.Call(Hash.SET_PLAYER_MAX_ARMOUR, Game.Player, 100);
            if (p.MaxHealth > 200)
            {
                Function.Call(Hash.SET_PED_MAX_HEALTH, p, 200);
                if (p.Health > 200) p.Health = 200;
            }
            // The proof is cleared only while the firefighter bonus is still recorded, so call
            // this before the record is discarded.
            if (HasBonus("firefighter"))
                Function.Call(Hash.SET_ENTITY_PROOFS, p, false, false, false, false, false, false, false, false);
            foreach (var g in girls)
                if (g.Exists())
                {
                    // Recruits leave the group, lose their blips and are released to the game
                    // before the list is cleared.
                    if (p.PedGroup.Contains(g)) p.PedGroup.Remove(g);
                    g.AttachedBlip?.Delete();
                    g.MarkAsNoLongerNeeded();
                }
            girls.Clear();
        }

        /// <summary>Hra končí / mod se vypíná.</summary>
        public void Shutdown()
        {
            // Unlike Reset, this keeps the bonuses and the record and saves them instead of
            // deleting the file.
            foreach (var j in All)
                if (j.Active) j.ForceStop();
            Density.DropAll();
            Skins.Shutdown();
            Save();
        }

        // ----------------------------------------------------------- kresba

        public void Draw()
        {
            Skins.DrawHud();
            var job = ActiveJob;
            // Nothing is drawn while the pause menu is open or no job runs, although the skin HUD
            // above still draws.
            if (job == null || Function.Call<bool>(Hash.IS_PAUSE_MENU_ACTIVE)) return;
            // The panel is 380 wide and sits 40 from the right edge. Its bottom stays at 780 and
            // it grows upward to 128 high when a detail line is shown.
            float w = 380f, x = Gfx.VW - w - 40f;
            float h = job.Detail != null ? 128f : 100f;
            float y = 780f - h;
            Gfx.Rect(x, y, w, h, Theme.Panel);
            Gfx.Rect(x, y, 3f, h, new Col(80, 160, 255));
            // Taxi and trucker titles are drawn without the level.
            if (job.Id == "taxi" || job.Id == "trucker")
            {
                Gfx.Text(job.Title, x + 16f, y + 10f, 0.30f, new Col(80, 160, 255));
            }
            else
                Gfx.Text($"{job.Title}  -  {Loc.T("job.level")} {job.Level}", x + 16f, y + 10f, 0.30f, new Col(80, 160, 255));
            if (job.EndsAt > 0f)
            {
                // Remaining time is clamped at zero: 75.4 s left shows "1:15". Under 15 seconds it
                // is drawn in the accent colour.
                int secs = (int)Math.Max(0, job.EndsAt - Ui.Ui.Time);
                Gfx.Text($"{secs / 60}:{secs % 60:00}", x + w - 16f, y + 8f, 0.4f, secs < 15 ? Theme.Accent : Theme.Text, Align.Right);
            }
            Gfx.Text(Gfx.Fit(job.Objective, w - 32f, 0.30f), x + 16f, y + 40f, 0.30f, Theme.Text);
            if (job.Detail != null)
                Gfx.Text(Gfx.Fit(job.Detail, w - 32f, 0.26f), x + 16f, y + 70f, 0.26f, Theme.Muted);
            Gfx.Text($"{Loc.T("job.earned")}: ${job.Earned:N0}", x + 16f, y + h - 30f, 0.26f, new Col(110, 210, 120));
        }
    }
}
