using System;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Core
{
	/// <summary>
	/// Every way the mod puts peds, cars and props into the world. Each model has to be in the game's
	/// image and valid, and is requested until the game reports it loaded; a failure is logged with the
	/// reason and the world's entity counts.
	/// </summary>
	public static class Spawn
	{
		/// <summary>The world's entity counts for the failure log, refreshed at most every 5 seconds.</summary>
		static float lastCountAt = -100f;

		static string lastCounts = "";

		/// <summary>Whether the game has the model in its image and considers it valid. No side effects.</summary>
		public static bool Known(Model m)
		{
			// Hash 0 is rejected before any native call.
			return m.Hash != 0
				&& Function.Call<bool>((Hash)0x35B9E0803292B641, m.Hash)
				&& Function.Call<bool>((Hash)0xC0296A2EDF545E92, m.Hash);
		}

		/// <summary>LoadAndWait with an answer: true once the model is loaded, false (and the reason
		/// logged) if the game doesn't know the model or <paramref name="timeoutMs"/> runs out.</summary>
		public static bool Load(Model m, int timeoutMs = 1000, string why = null)
		{
			// A model that is already loaded returns at once, with no Known check and no log.
			if(Function.Call<bool>((Hash)0x98A4EB5D89A0C952, m.Hash))
			{
				return true;
			}

			// An unknown model fails at once instead of waiting out the timeout.
			if(!Known(m))
			{
				Fail(why, m, "the game doesn't know this model");

				return false;
			}

			DateTime until = DateTime.UtcNow.AddMilliseconds(timeoutMs);

			while(!Function.Call<bool>((Hash)0x98A4EB5D89A0C952, m.Hash))
			{
				// The request is repeated every frame until the model reports loaded.
				Function.Call((Hash)0x963D27A58DF860AC, m.Hash);

				// Checked after the request, so even a timeoutMs of 0 sends one request before
				// giving up.
				if(DateTime.UtcNow > until)
				{
					Function.Call((Hash)0xE532F5D78798DAAB, m.Hash);

					Fail(why, m, string.Format("model didn't load in {0} ms", timeoutMs));

					return false;
				}

				// Waits one frame per poll, so the caller is held for up to timeoutMs.
				Frame.Yield();
			}

			return true;
		}

		/// <param name="why">"you were with Devil's arsenal", "the cashier" - whatever the log should say</param>
		public static Ped Ped(Model m, Vector3 pos, float heading = 0, string why = null)
		{
			// why defaults to "ped" for both the load failure and the creation failure.
			if(!Load(m, 1000, why ?? "ped"))
			{
				return null;
			}

			int h = Function.Call<int>((Hash)0xD49F9B0955C367DE, 26, m.Hash, pos.X, pos.Y, pos.Z, heading, false, false);

			// Handle 0 means the game created nothing.
			if(h == 0)
			{
				Fail(why ?? "ped", m, "the game refused to create the ped");

				return null;
			}

			return (Ped)Entity.FromHandle(h);
		}

		/// <param name="why">as Ped</param>
		public static Ped PedOnSeat(Vehicle v, VehicleSeat seat, Model m, string why = null)
		{
			// A missing or deleted vehicle returns null before any load and without logging.
			if(v == null || !v.Exists() || !Load(m, 1000, why ?? "ped in vehicle"))
			{
				return null;
			}

			int h = Function.Call<int>((Hash)0x7DD959874C1FD534, v.Handle, 26, m.Hash, seat, false, false);

			if(h == 0)
			{
				Fail(why ?? "ped in vehicle", m, "the game refused to create the ped");

				return null;
			}

			return (Ped)Entity.FromHandle(h);
		}

		/// <param name="why">as Ped</param>
		public static Vehicle Vehicle(Model m, Vector3 pos, float heading = 0, string why = null)
		{
			if(!Load(m, 1000, why ?? "vehicle"))
			{
				return null;
			}

			int h = Function.Call<int>((Hash)0xAF35D0D2583051B0, m.Hash, pos.X, pos.Y, pos.Z, heading, false, false, false);

			if(h == 0)
			{
				Fail(why ?? "vehicle", m, "the game refused to create the vehicle");

				return null;
			}

			return (Vehicle)Entity.FromHandle(h);
		}

		/// <summary>
		/// <paramref name="dynamic"/> is passed straight to the object creation; with
		/// <paramref name="placeOnGround"/> the object is set down on the ground after creation.
		/// </summary>
		/// <param name="why">as Ped</param>
		public static Prop Prop(Model m, Vector3 pos, bool @dynamic, bool placeOnGround, string why = null)
		{
			if(!Load(m, 1000, why ?? "prop"))
			{
				return null;
			}

			int h = Function.Call<int>((Hash)0x509D5878EB39E842, m.Hash, pos.X, pos.Y, pos.Z, true, true, @dynamic);

			if(h == 0)
			{
				Fail(why ?? "prop", m, "the game refused to create the object");

				return null;
			}

			// Only reached once the object exists.
			if(placeOnGround)
			{
				Function.Call((Hash)0x58A850EAEE20FAA3, h);
			}

			return (Prop)Entity.FromHandle(h);
		}

		static void Fail(string why, Model m, string reason)
		{
			float now = Ui.Ui.Time;

			// lastCountAt starts at -100, so the first failure always counts the world. After
			// that, counts are reused for up to 5 s, so a burst of failures doesn't walk every
			// entity each time.
			if(now - lastCountAt > 5)
			{
				lastCountAt = now;

				try
				{
					lastCounts = string.Format("peds {0}, vehicles {1}, props {2}",
						World.GetAllPeds().Length, World.GetAllVehicles().Length, World.GetAllProps().Length);
				}
				catch
				{
					// Counting failed. The failure line is still written, showing "?" for the
					// counts.
					lastCounts = "?";
				}
			}

			// The hash is shown as unsigned 8-digit hex, so -1 prints as 0xFFFFFFFF.
			Log.Write(string.Format("Spawn failed ({0}): model 0x{1:X8} - {2}. World: {3}.",
				why ?? "?", (uint)m.Hash, reason, lastCounts));
		}
	}
}
