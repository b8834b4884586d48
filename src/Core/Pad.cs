using System.Collections.Generic;
using GTA;
using GTA.Native;
using StreetsOfLS.Ui;
using System;
using System.Windows.Forms;

namespace StreetsOfLS.Core
{
	/// <summary>
	/// Gamepad equivalents for the mod's own hotkeys. Off a gamepad the keyboard keys keep working as before.
	///
	/// Modifier = Right Bumper (control 206):
	///   RB + Down = menu, RB + Up = inventory, RB + Left = unload, RB + Right = graffiti,
	///   RB + X = possess, RB + B = Tab, RB + Y = H, B = Esc.
	///
	/// While the modifier is held, the game's own actions on the buttons the chords use are disabled
	/// for the frame, and the buttons are read through the disabled-control queries.
	/// </summary>
	public static class Pad
	{
		/// <summary>
		/// Native hash read through the named field. It is asked about control group 2, and Active
		/// inverts the answer.
		/// </summary>
		private static readonly Hash UsingKeyboard = (Hash)0xA571D46727E2B718;

		/// <summary>
		/// Game control indices. The chords in Combo and the spellings in Spec depend on these
		/// exact values.
		/// </summary>
		public const int Up = 188, Down = 187, Left = 189, Right = 190, A = 201, B = 202, X = 203, Y = 204, LB = 205, RB = 206;

		/// <summary>
		/// For each held control, the time at which its next repeat fires. An entry exists only
		/// after a fresh press has been seen.
		/// </summary>
		private static readonly Dictionary<int, float> repeatAt = new Dictionary<int, float>();

		/// <summary>
		/// Game controls disabled while the modifier is held, so a chord doesn't also fire the
		/// game's own action on the same buttons.
		/// </summary>
		private static readonly int[] Shadowed = {
			19, 20, 27,
			51, 52, 74,
			80, 81, 82, 83, 84, 85,
			45, 22, 23, 75,
			140, 141, 142,
			172, 173, 174, 175, 176, 177
		};

		/// <summary>True while the player is on a gamepad rather than keyboard and mouse.</summary>
		public static bool Active
		{
			get { return !GTA.Native.Function.Call<bool>(UsingKeyboard, 2); }
		}

		public static bool Pressed(int c)
		{
			// Pressed and JustPressed read the disabled-control state of group 2. They still see
			// buttons that BlockShadowed turned off this frame.
			return GTA.Native.Function.Call<bool>((Hash)0xE2587F8CBBD87B1D, 2, c);
		}

		public static bool JustPressed(int c)
		{
			return GTA.Native.Function.Call<bool>((Hash)0x91AEF906BCA88877, 2, c);
		}

		/// <summary>First press acts at once; holding keeps acting - for lists you go down.</summary>
		public static bool Repeat(int c)
		{
			float now = Ui.Ui.Time;

			if(JustPressed(c))
			{
				// The first repeat comes 0.4 s after the press, then one every 0.09 s. Held for a
				// full second, that is the press plus repeats at 0.4, 0.49 … 0.94, seven in all,
				// subject to frame timing.
				repeatAt[c] = now + 0.4f;

				return true;
			}

			if(!Pressed(c))
			{
				// Releasing clears the schedule, so the next press starts again with the 0.4 s
				// delay.
				repeatAt.Remove(c);

				return false;
			}

			float at;

			// With no entry, because the press itself wasn't seen, a hold does nothing until a
			// fresh press.
			if(repeatAt.TryGetValue(c, out at) && now >= at)
			{
				repeatAt[c] = now + 0.09f;

				return true;
			}

			return false;
		}

		/// <summary>The gamepad gesture: hold Right Bumper, then Up/Down/Left/Right or X/B/Y.</summary>
		public static bool Modifier
		{
			get { return Pressed(RB); }
		}

		/// <summary>
		/// Disable the game's own actions on the buttons the gestures use, for this frame.
		/// </summary>
		public static void BlockShadowed()
		{
			foreach(int c in Shadowed)
			{
				GTA.Native.Function.Call((Hash)0xFE99B66D079CF6BC, 0, c, true);
			}
		}

		/// <summary>The active combo, as a key code the caller already knows; Keys.None off-combo.</summary>
		public static Keys Combo(Keys menu, Keys inventory, Keys unload, Keys graffiti, Keys possess)
		{
			if(!Modifier)
			{
				return Keys.None;
			}

			// Blocked on every frame the modifier is down, not only when a chord fires, so the
			// game never acts on these buttons while RB is held.
			BlockShadowed();

			// The first match returns. If several buttons go down in the same frame, Down wins,
			// then Up, and so on in this order.
			if(JustPressed(Down))
			{
				return menu;
			}

			if(JustPressed(Up))
			{
				return inventory;
			}

			if(JustPressed(Left))
			{
				return unload;
			}

			if(JustPressed(Right))
			{
				return graffiti;
			}

			if(JustPressed(X))
			{
				return possess;
			}

			// B and Y give fixed keys, not keys from the settings.
			if(JustPressed(B))
			{
				return Keys.Tab;
			}

			if(JustPressed(Y))
			{
				return Keys.H;
			}

			return Keys.None;
		}

		// the gamepad button an action answers to; the keyboard stays on the settings either way
		public static string Spec(string key)
		{
			// null gives "", which Words turns into a single empty part.
			if(key == null)
			{
				return "";
			}

			// The fixed keys are checked first and ignore case. The settings keys below must match
			// exactly and with case. A settings key set to E, TAB, H or ESC therefore shows the
			// fixed spelling.
			if(key.Equals("E", System.StringComparison.OrdinalIgnoreCase))
			{
				return "RIGHT";
			}

			if(key.Equals("TAB", System.StringComparison.OrdinalIgnoreCase))
			{
				return "RB+B";
			}

			if(key.Equals("H", System.StringComparison.OrdinalIgnoreCase))
			{
				return "RB+Y";
			}

			if(key.Equals("ESC", System.StringComparison.OrdinalIgnoreCase))
			{
				return "B";
			}

			// a key bound to one of the mod's own actions answers to that action's chord
			if(key == MenuKey)
			{
				return "RB+DOWN";
			}

			if(key == InventoryKey)
			{
				return "RB+UP";
			}

			if(key == UnloadKey)
			{
				return "RB+LEFT";
			}

			if(key == GraffitiKey)
			{
				return "RB+RIGHT";
			}

			if(key == PossessKey)
			{
				return "RB+X";
			}

			// Any other key is shown as it is.
			return key;
		}

		public static string Words(string key)
		{
			// "RB+DOWN" becomes "RB + Down". A key without '+' stays a single part.
			string[] parts = Spec(key).Split('+');

			for(int i = 0; i < parts.Length; i++)
			{
				parts[i] = Word(parts[i]);
			}

			return string.Join(" + ", parts);
		}

		private static string Word(string p)
		{
			// Only the four directions are translated. RB, B, X, Y and plain keys pass through
			// unchanged.
			bool ru = Loc.IsRussian;

			switch(p)
			{
				case "UP":
					return ru ? "вверх" : "Up";
				case "DOWN":
					return ru ? "вниз" : "Down";
				case "LEFT":
					return ru ? "влево" : "Left";
				case "RIGHT":
					return ru ? "вправо" : "Right";
				default:
					return p;
			}
		}

		/// <summary>
		/// The gamepad spelling of a key while on a gamepad; the key itself otherwise.
		/// </summary>
		public static string Show(string key)
		{
			if(!Active)
			{
				return key;
			}

			return Words(key);
		}

		// ----- the on-screen keyboard

		/// <summary>Start a prompt. Only one is ever in flight, so <i>id</i> just names whose it is.</summary>
		public static void OpenKeyboard(string id, string current, int maxLength = 40)
		{
			// Opening a prompt takes over ownership. After that, KeyboardDone never returns true
			// for the earlier id.
			oskFor = id;

			GTA.Native.Function.Call((Hash)0x00DC833F2568DBF6, 0, "FMMC_KEY_TIP8", "", current ?? "", "", "", "", maxLength);
		}

		/// <summary>
		/// Poll a prompt: true once, with its text, when it was confirmed for that id.
		/// Never true for another id, so screens can coexist without reading each other's result.
		/// </summary>
		public static bool KeyboardDone(string id, out string text)
		{
			text = null;

			if(oskFor != id)
			{
				return false;
			}

			// 0 means the prompt is still open and 1 means confirmed. Any other value ends the
			// prompt with no text.
			int status = GTA.Native.Function.Call<int>((Hash)0x0CF2B696BBF945AE);

			if(status == 0)
			{
				return false;
			}

			// Cleared on any finished status. The result is handed out at most once, and a
			// cancelled prompt frees the slot.
			oskFor = null;

			if(status != 1)
			{
				return false;
			}

			// A null result becomes "", so a confirmed prompt never yields null text.
			text = GTA.Native.Function.Call<string>((Hash)0x8362B09B91893647) ?? "";

			return true;
		}

		/// <summary>Whether a prompt of ours for this id is up.</summary>
		public static bool Typing(string id)
		{
			return oskFor == id;
		}

		public static bool AnyTyping
		{
			get { return oskFor != null; }
		}

		/// <summary>
		/// null while no prompt of ours is open.
		/// </summary>
		private static string oskFor;

		// The keyboard keys of the mod's own actions; Spec maps them to the trigger chords.
		public static string MenuKey = "F3";
		public static string InventoryKey = "I";
		public static string UnloadKey = "G";
		public static string GraffitiKey = "K";
		public static string PossessKey = "J";
	}
}
