using System.Runtime.Serialization;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Ui;
using System;

namespace StreetsOfLS.Core
{
	/// <summary>
	/// Remember where you were, and start the next session there.
	///
	/// The spot is written every 30 seconds while you're up, once you have moved at least 15 m.
	/// Restoring happens only early in a fresh session, on foot, and only if the saved spot is
	/// far enough from where the game put you.
	/// </summary>
	public static class Resume
	{
		/// <summary>
		/// Resolved inside Storage.Dir.
		/// </summary>
		private const string File = "lastpos.json";

		[DataContract]
		public class Spot
		{
			[DataMember(Order = 0)]
			public float X;

			[DataMember(Order = 1)]
			public float Y;

			[DataMember(Order = 2)]
			public float Z;

			[DataMember(Order = 3)]
			public float Heading;
		}

		private static float nextSave;
		private static bool decided;
		/// <summary>
		/// -1 means the 2 s settle wait hasn't started.
		/// </summary>
		private static float readyAt = -1f;
		/// <summary>
		/// Starts at Vector3.Zero and is only ever set to a spot that was just saved or restored.
		/// </summary>
		private static Vector3 lastSaved;

		public static void Tick(bool enabled)
		{
			Ped p = Game.Player.Character;

			if(p == null || !p.Exists() || p.IsDead)
			{
				return;
			}

			float now = Ui.Ui.Time;

			if(!decided)
			{
				// wait out a loading screen, a faded-out screen or a player switch
				if(Function.Call<bool>((Hash)0x10D0A8F259E93EC9)
					|| Function.Call<bool>((Hash)0xB16FCE9DDC7BA182)
					|| Function.Call<bool>((Hash)0xD9D2CFFF49FAB35F))
				{
					// Any interruption restarts the 2 s wait from the beginning.
					readyAt = -1f;

					return;
				}

				if(readyAt < 0f)
				{
					readyAt = now + 2f;

					return;
				}

				if(now < readyAt)
				{
					return;
				}

				// Set whether or not a restore runs or succeeds, so the decision is made only
				// once.
				decided = true;

				if(enabled)
				{
					TryRestore(p);
				}

				// The first save comes no sooner than 30 s after the decision.
				nextSave = now + 30f;

				return;
			}

			if(now < nextSave)
			{
				return;
			}

			// The schedule moves on even when this save is skipped, so the next try waits a full
			// 30 s.
			nextSave = now + 30f;

			if(Function.Call<bool>((Hash)0xA33CDCCDA663159E) || Function.Call<int>((Hash)0x2107BA504071A6BB, p) != 0)
			{
				return;
			}

			Vector3 pos = p.Position;

			// A spot under 15 m from the last saved one isn't written, so standing still never
			// touches the file.
			if(pos.DistanceTo(lastSaved) < 15f)
			{
				return;
			}

			lastSaved = pos;

			Storage.Save(File, new Spot { X = pos.X, Y = pos.Y, Z = pos.Z, Heading = p.Heading });
		}

		private static void TryRestore(Ped p)
		{
			// only early in a fresh session and on foot
			if(Game.GameTime > 360000 || Function.Call<bool>((Hash)0xA33CDCCDA663159E) || p.IsInVehicle())
			{
				return;
			}

			Spot s = Storage.Load<Spot>(File);

			if(s == null)
			{
				return;
			}

			Vector3 pos = new Vector3(s.X, s.Y, s.Z);

			// A zero position counts as no saved spot.
			if(pos == Vector3.Zero || pos.DistanceTo(p.Position) < 150f)
			{
				return;	// your character started there, nothing worth a teleport
			}

			Log.Write(string.Format("Resume: back to where the last session ended ({0:0}, {1:0}, {2:0}).", pos.X, pos.Y, pos.Z));

			Function.Call((Hash)0x891B5B39AC6302AF, 400);
			Frame.Wait(450);

			Function.Call((Hash)0x07503F7948F491A7, pos.X, pos.Y, pos.Z);
			Function.Call((Hash)0x239A3351AC1DA385, p, pos.X, pos.Y, pos.Z + 0.5f, false, false, false);

			p.Heading = s.Heading;

			// Allows up to 6 s of wall-clock time for the check below to pass, repeating the
			// position call each frame. On timeout it carries on anyway.
			DateTime until = DateTime.UtcNow.AddSeconds(6);

			while(!Function.Call<bool>((Hash)0xE9676F61BC0B3321, p) && DateTime.UtcNow < until)
			{
				Function.Call((Hash)0x07503F7948F491A7, pos.X, pos.Y, pos.Z);

				Frame.Yield();
			}

			OutputArgument z = new OutputArgument();
			// The ground search starts 2 m above the saved spot. When ground is found, the ped is
			// set 0.05 m above it.
			if(Function.Call<bool>((Hash)0xC906A7DAB05C8D2B, pos.X, pos.Y, pos.Z + 2f, z, false, false))
			{
				// snap to the ground when it is found; otherwise the saved height stays
				Function.Call((Hash)0x239A3351AC1DA385, p, pos.X, pos.Y, z.GetResult<float>() + 0.05f, false, false, false);
			}

			// The restored spot counts as saved, so the next save needs 15 m of movement from
			// here.
			lastSaved = p.Position;

			Function.Call((Hash)0xD4E8E24955024033, 600);
		}
	}
}
