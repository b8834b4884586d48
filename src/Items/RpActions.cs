/*
 * Describes each item use as a plain data record and keeps a static table from use key to a
 * prebuilt record. Entries come in three shapes: scenario-only activities built by Scen,
 * dictionary-and-clip animations that may attach a prop with a bone-relative transform, and combat
 * entries. Combat entries set neither animation field and instead carry armor, an ammo flag or a
 * timed buff. Get hands out the shared record from the table, so changing a field on it changes
 * what every later lookup sees.
 */
using System.Collections.Generic;
using GTA;
using GTA.Math;

namespace StreetsOfLS.Items
{
    /// <summary>
    /// Item "use" actions that play a believable animation / prop.
    /// </summary>
    public class RpAction
    {
        /// <summary>
        /// Scenario-only entries made by Scen leave AnimDict and Anim null. Entries such as
        /// smoke_pot, coffee, drink, booze and stupor pair a scenario with healing or effects.
        /// </summary>
        public string Scenario;          // built-in scenario name, or null
        /// <summary>
        /// Paired with Anim. The guitar entry is the only one that sets both this and Scenario.
        /// </summary>
        public string AnimDict;          // dict + anim, or null
        public string Anim;
        /// <summary>
        /// Scen entries pass 0 for every activity and 25 for smoke and aa_smoke. The combat entries
        /// leave it at 0 and have no animation.
        /// </summary>
        public float Duration;           // total seconds, 0 = wait for the animation
        /// <summary>
        /// Only eat, feast, snack, soda and guitar set a prop. Edible and shroom reuse the eating
        /// clip without one.
        /// </summary>
        public string Prop;              // model name attached to the bone, or null
        /// <summary>
        /// Offset in the attach bone's local space, usually supplied by the shared hand presets
        /// below.
        /// </summary>
        public Vector3 PropPos;
        /// <summary>
        /// Rotation triple paired with PropPos. The same presets supply both values.
        /// </summary>
        public Vector3 PropRot;
        /// <summary>
        /// Every entry keeps this default, and guitar sets the same 49 explicitly.
        /// </summary>
        public int AnimFlags = 49;            // 1 loop + 16 upper body + 32 controllable
        /// <summary>
        /// Guitar is the only entry that overrides this, using SkelSpine3, so its offset is
        /// measured from that bone rather than the hand.
        /// </summary>
        public Bone PropBone = Bone.SkelRightHand; // bone the prop attaches to
        /// <summary>
        /// Values run from 5 for drinks up to 100 for medkit. Activities built by Scen leave it at
        /// 0.
        /// </summary>
        public int Heal;                 // added to player health
        /// <summary>
        /// Only plate and coke set this, both to 25.
        /// </summary>
        public int Armor;                // added to player armor
        /// <summary>
        /// Three distinct names appear in the table: DrugsDrivingIn, DrugsMichaelAliensFightIn and
        /// DrugsTrevorClownsFightIn.
        /// </summary>
        public string Fx;                // screen-effect name (e.g. DrugsTrevorClownsFightIn), or null
        /// <summary>
        /// Set only alongside Fx. For example, 20000 is twenty seconds. Values here run from 15000
        /// for coke to 40000 for shroom.
        /// </summary>
        public int FxMs;                 // screen effect duration in ms
        /// <summary>
        /// A localization key that several uses share, such as use.work for hammer, drill and
        /// welding.
        /// </summary>
        public string LabelKey;          // "use.eat" etc.
        /// <summary>
        /// Only the guitar entry sets this.
        /// </summary>
        public bool Instrument;                          // playing it melodically (see GuitarPlayer)
        /// <summary>
        /// Holds several model names in one comma-separated string rather than a list. Only guitar
        /// fills it.
        /// </summary>
        public string ScenarioProp;                      // optional prop models to attach to a scenario
        /// <summary>
        /// Defaults to true, so every object-initializer entry counts as consumable unless it
        /// overrides it, as guitar does. Scen always sets it from its argument.
        /// </summary>
        public bool Consumable = true;
        /// <summary>
        /// Every entry with this set leaves both Scenario and AnimDict unset.
        /// </summary>
        public bool Combat;                              // load out the gun before acting
        /// <summary>
        /// A free-form string rather than an enum: painkiller sets guard and energy sets speed.
        /// </summary>
        public string Buff;                              // "speed" or "guard"
        /// <summary>
        /// Both buff entries use 60. It stays 0 wherever Buff is null.
        /// </summary>
        public float BuffSeconds;
        /// <summary>
        /// Set only on the ammo entry, which carries no heal, armor or buff.
        /// </summary>
        public bool Ammo;                                // use the reload anim
    }

    public static class RpActions
    {
        // Local-space transforms relative to the right hand. Kept close to the hand so the
        // prop reads as held between the fingers rather than drifting off.
        static readonly Vector3 HandFood = new Vector3(0.13f, 0.05f, 0.02f);
        /// <summary>
        /// Shared by eat, feast and snack, always paired with HandFood, so all three hold their
        /// prop the same way.
        /// </summary>
        static readonly Vector3 HandFoodRot = new Vector3(-50f, 16f, 60f);
        /// <summary>
        /// Used only by soda, together with HandCanRot.
        /// </summary>
        static readonly Vector3 HandCan = new Vector3(0.12f, 0.008f, 0.03f);
        static readonly Vector3 HandCanRot = new Vector3(240f, -60f, 0f);

        /// <summary>
        /// Leaves every other field at its default, so these entries carry no heal, armor, prop,
        /// effect or buff.
        /// </summary>
        private static RpAction Scen(string scenario, float duration, bool consumable, string label)
            => new RpAction { Scenario = scenario, Duration = duration, Consumable = consumable, LabelKey = label };

        /// <summary>
        /// A null key returns false instead of reaching ContainsKey, which would throw.
        /// </summary>
        public static bool Has(string key) => key != null && actions.ContainsKey(key);
        /// <summary>
        /// Returns null for unknown or null keys by going through Has first.
        /// </summary>
        public static RpAction Get(string key) => Has(key) ? actions[key] : null;

        /// <summary>
        /// Built with indexer syntax, so a repeated key would silently replace the earlier entry
        /// rather than throw as Add would. Some keys share one scenario but differ in other fields:
        /// drink and booze both use WORLD_HUMAN_DRINKING with different heal and effect, and music
        /// and guitar both use WORLD_HUMAN_MUSICIAN.
        /// </summary>
        private static readonly Dictionary<string, RpAction> actions = new Dictionary<string, RpAction>
        {
            ["smoke"] = Scen("WORLD_HUMAN_SMOKING", 25f, true, "use.smoke"),
            // Weed is a pleasant buzz rather than the acid trip; SMOKING_POT is the
            // pot smoker's mouth motion and the 20s effect is enough to feel it.
            ["smoke_pot"] = new RpAction { Scenario = "WORLD_HUMAN_SMOKING_POT", Duration = 25f, Fx = "DrugsDrivingIn", FxMs = 20000, LabelKey = "use.smoke" },
            ["coffee"] = new RpAction { Scenario = "WORLD_HUMAN_AA_COFFEE", Duration = 20f, Heal = 5, LabelKey = "use.drink" },
            ["drink"] = new RpAction { Scenario = "WORLD_HUMAN_DRINKING", Duration = 20f, Heal = 5, LabelKey = "use.drink" },
            ["soda"] = new RpAction
            {
                AnimDict = "mp_player_intdrink", Anim = "loop_bottle", Duration = 5f,
                Prop = "prop_ecola_can", PropPos = HandCan, PropRot = HandCanRot, Heal = 5, LabelKey = "use.drink"
            },
            ["eat"] = new RpAction
            {
                AnimDict = "mp_player_inteat@burger", Anim = "mp_player_int_eat_burger",
                Duration = 5f, Prop = "prop_cs_burger_01", PropPos = HandFood, PropRot = HandFoodRot,
                Heal = 20, LabelKey = "use.eat"
            },
            // Edible: eating plus a trip effect.
            ["edible"] = new RpAction
            {
                AnimDict = "mp_player_inteat@burger", Anim = "mp_player_int_eat_burger",
                Duration = 5f, Fx = "DrugsMichaelAliensFightIn", FxMs = 30000, LabelKey = "use.eat"
            },
            // Shrooms are the stronger, longer trip.
            ["shroom"] = new RpAction
            {
                AnimDict = "mp_player_inteat@burger", Anim = "mp_player_int_eat_burger",
                Duration = 4f, Fx = "DrugsTrevorClownsFightIn", FxMs = 40000, LabelKey = "use.eat"
            },
            // Healing
            ["bandage"] = new RpAction { AnimDict = "amb@medic@standing@tendtodead@idle_a", Anim = "idle_a", Duration = 4f, Heal = 25, LabelKey = "use.heal" },
            ["medkit"] = new RpAction { AnimDict = "amb@medic@standing@tendtodead@idle_a", Anim = "idle_a", Duration = 6f, Heal = 100, LabelKey = "use.heal" },
            // Combat gear
            ["plate"] = new RpAction { Combat = true, Armor = 25, LabelKey = "use.plate" },
            ["ammo"] = new RpAction { Combat = true, Ammo = true, LabelKey = "use.reload" },
            // Combat drugs: the hand comes out first, then the effect.
            ["painkiller"] = new RpAction { Combat = true, Heal = 15, Buff = "guard", BuffSeconds = 60f, LabelKey = "use.take" },
            ["energy"] = new RpAction { Combat = true, Heal = 5, Buff = "speed", BuffSeconds = 60f, LabelKey = "use.drink" },
            // Pills and cocaine are hand-to-mouth, not aim-down-sights, so they get
            // short animations with the hand at the mouth.
            ["pill"] = new RpAction { AnimDict = "mp_suicide", Anim = "pill", Duration = 3f, Heal = 15, LabelKey = "use.take" },
            ["coke"] = new RpAction { AnimDict = "anim@mp_player_intcelebrationmale@face_palm", Anim = "face_palm", Duration = 2.5f, Armor = 25, Fx = "DrugsTrevorClownsFightIn", FxMs = 15000, LabelKey = "use.take" },
            // Activities
            ["music"] = Scen("WORLD_HUMAN_MUSICIAN", 0f, false, "use.play"),
            // Playable acoustic guitar (see GuitarPlayer).
            ["guitar"] = new RpAction
            {
                Scenario = "WORLD_HUMAN_MUSICIAN",
                ScenarioProp = "prop_acc_guitar_01,prop_el_guitar_01,prop_el_guitar_02,prop_el_guitar_03",
                AnimDict = "amb@world_human_musician@guitar@male@idle_a", Anim = "idle_b",
                Duration = 0f, Prop = "prop_acc_guitar_01", PropBone = Bone.SkelSpine3,
                PropPos = new Vector3(-0.10f, 0.31f, 0.10f), PropRot = new Vector3(0f, 20f, 150f),
                AnimFlags = 49, Consumable = false, Instrument = true, LabelKey = "use.play"
            },
            ["camera"] = Scen("WORLD_HUMAN_PAPARAZZI", 0f, false, "use.photo"),
            ["binoculars"] = Scen("WORLD_HUMAN_BINOCULARS", 0f, false, "use.look"),
            ["map"] = Scen("WORLD_HUMAN_TOURIST_MAP", 0f, false, "use.read"),
            ["clipboard"] = Scen("WORLD_HUMAN_CLIPBOARD", 0f, false, "use.read"),
            ["phone"] = Scen("WORLD_HUMAN_STAND_MOBILE", 0f, false, "use.call"),
            ["selfie"] = Scen("WORLD_HUMAN_TOURIST_MOBILE", 0f, false, "use.photo"),
            ["fishing"] = Scen("WORLD_HUMAN_STAND_FISHING", 0f, false, "use.fish"),
            ["yoga"] = Scen("WORLD_HUMAN_YOGA", 0f, false, "use.train"),
            ["weights"] = Scen("WORLD_HUMAN_MUSCLE_FREE_WEIGHTS", 0f, false, "use.train"),
            ["hammer"] = Scen("WORLD_HUMAN_HAMMERING", 0f, false, "use.work"),
            ["drill"] = Scen("WORLD_HUMAN_CONST_DRILL", 0f, false, "use.work"),
            ["broom"] = Scen("WORLD_HUMAN_JANITOR", 0f, false, "use.work"),
            ["leafblower"] = Scen("WORLD_HUMAN_GARDENER_LEAF_BLOWER", 0f, false, "use.work"),
            ["torch"] = Scen("WORLD_HUMAN_SECURITY_SHINE_TORCH", 0f, false, "use.shine"),
            ["golf"] = Scen("WORLD_HUMAN_GOLF_PLAYER", 0f, false, "use.play"),
            ["tennis"] = Scen("WORLD_HUMAN_TENNIS_PLAYER", 0f, false, "use.play"),
            ["welding"] = Scen("WORLD_HUMAN_WELDING", 0f, false, "use.work"),
            ["party"] = Scen("WORLD_HUMAN_PARTYING", 0f, false, "use.dance"),
            // Food / drink / smoke
            ["feast"] = new RpAction
            {
                AnimDict = "mp_player_inteat@burger", Anim = "mp_player_int_eat_burger",
                Duration = 8f, Prop = "prop_cs_burger_01", PropPos = HandFood, PropRot = HandFoodRot,
                Heal = 60, LabelKey = "use.eat"
            },
            ["snack"] = new RpAction
            {
                AnimDict = "mp_player_inteat@burger", Anim = "mp_player_int_eat_burger",
                Duration = 3f, Prop = "prop_choc_ego", PropPos = HandFood, PropRot = HandFoodRot,
                Heal = 8, LabelKey = "use.eat"
            },
            // Booze and stupor leave the world woozy afterwards.
            ["booze"] = new RpAction { Scenario = "WORLD_HUMAN_DRINKING", Duration = 20f, Heal = 10, Fx = "DrugsDrivingIn", FxMs = 25000, LabelKey = "use.drink" },
            ["stupor"] = new RpAction { Scenario = "WORLD_HUMAN_STUPOR", Duration = 25f, Heal = 5, Fx = "DrugsDrivingIn", FxMs = 30000, LabelKey = "use.drink" },
            ["aa_smoke"] = Scen("WORLD_HUMAN_AA_SMOKE", 25f, true, "use.smoke"),
            // More activities
            ["cheer"] = Scen("WORLD_HUMAN_CHEERING", 0f, false, "use.cheer"),
            ["garden"] = Scen("WORLD_HUMAN_GARDENER_PLANT", 0f, false, "use.work"),
            ["clean"] = Scen("WORLD_HUMAN_MAID_CLEAN", 0f, false, "use.work"),
            ["wash"] = Scen("WORLD_HUMAN_BUM_WASH", 0f, false, "use.wash"),
            ["mechanic"] = Scen("WORLD_HUMAN_VEHICLE_MECHANIC", 0f, false, "use.work"),
            ["pushups"] = Scen("WORLD_HUMAN_PUSH_UPS", 0f, false, "use.train"),
            ["situps"] = Scen("WORLD_HUMAN_SIT_UPS", 0f, false, "use.train"),
            ["jog"] = Scen("WORLD_HUMAN_JOG_STANDING", 0f, false, "use.train"),
            ["flex"] = Scen("WORLD_HUMAN_MUSCLE_FLEX", 0f, false, "use.train"),
            ["sunbathe"] = Scen("WORLD_HUMAN_SUNBATHE", 0f, false, "use.rest"),
            ["sunbathe_back"] = Scen("WORLD_HUMAN_SUNBATHE_BACK", 0f, false, "use.rest"),
            ["picnic"] = Scen("WORLD_HUMAN_PICNIC", 0f, false, "use.rest"),
            ["slumped"] = Scen("WORLD_HUMAN_BUM_SLUMPED", 0f, false, "use.rest"),
            ["fire"] = Scen("WORLD_HUMAN_STAND_FIRE", 0f, false, "use.warm"),
            ["statue"] = Scen("WORLD_HUMAN_HUMAN_STATUE", 0f, false, "use.pose"),
            ["superhero"] = Scen("WORLD_HUMAN_SUPERHERO", 0f, false, "use.pose"),
            ["parking"] = Scen("WORLD_HUMAN_CAR_PARK_ATTENDANT", 0f, false, "use.work"),
            ["guard"] = Scen("WORLD_HUMAN_GUARD_STAND", 0f, false, "use.guard"),
            ["cop"] = Scen("WORLD_HUMAN_COP_IDLES", 0f, false, "use.guard"),
            ["window_shop"] = Scen("WORLD_HUMAN_WINDOW_SHOP_BROWSE", 0f, false, "use.read"),
            ["lean"] = Scen("WORLD_HUMAN_LEANING", 0f, false, "use.rest"),
            ["film"] = Scen("WORLD_HUMAN_MOBILE_FILM_SHOCKING", 0f, false, "use.photo"),
            ["text"] = Scen("WORLD_HUMAN_STAND_MOBILE_UPRIGHT", 0f, false, "use.call"),
            ["hiker"] = Scen("WORLD_HUMAN_HIKER_STANDING", 0f, false, "use.look"),
            ["deal"] = Scen("WORLD_HUMAN_DRUG_DEALER", 0f, false, "use.deal"),
            ["deal_hard"] = Scen("WORLD_HUMAN_DRUG_DEALER_HARD", 0f, false, "use.deal"),
            ["impatient"] = Scen("WORLD_HUMAN_STAND_IMPATIENT", 0f, false, "use.wait"),
            ["power_walk"] = Scen("WORLD_HUMAN_POWER_WALKER", 0f, false, "use.train")
        };
    }
}
