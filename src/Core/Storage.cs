using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;

namespace StreetsOfLS.Core
{
	/// <summary>
	/// The mod's JSON files, read and written with DataContractJsonSerializer.
	/// </summary>
	public static class Storage
	{
		/// <summary>The mod's folder under scripts/ next to the game.</summary>
		public static string Dir { get; } = Path.Combine(
			Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName),
			"scripts", "StreetsOfLS");

		public static string PathOf(string file)
		{
			// The name is joined as given. A rooted path replaces Dir entirely.
			return Path.Combine(Dir, file);
		}

		/// <summary>
		/// Returns null if the file doesn't exist or can't be read. A bad file is copied to
		/// .broken before defaults take over - it is somebody's gun collection, not a cache.
		/// </summary>
		public static T Load<T>(string file) where T : class
		{
			string path = PathOf(file);

			if(!File.Exists(path))
			{
				return null;
			}

			try
			{
				using(FileStream fs = File.OpenRead(path))
				{
					// The serializer doesn't run constructors or field initializers, so fields
					// missing from the file arrive null or zero.
					return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(fs);
				}
			}
			catch(Exception ex)
			{
				Log.Write("Failed to read " + file + ": " + ex.Message + ". Backing it up and using defaults.");

				try
				{
					// Overwrites any earlier .broken copy. A failed copy is ignored, and the bad
					// file stays until the next Save replaces it.
					File.Copy(path, path + ".broken", true);
				}
				catch
				{
				}

				// Same result as a missing file, so callers can't tell the two apart.
				return null;
			}
		}

		/// <summary>Removes the file, if there is one.</summary>
		public static void Delete(string file)
		{
			try
			{
				string path = PathOf(file);

				if(File.Exists(path))
				{
					File.Delete(path);
				}
			}
			catch(Exception ex)
			{
				Log.Write("Failed to delete " + file + ": " + ex.Message);
			}
		}

		public static void Save<T>(string file, T data)
		{
			try
			{
				// Creates the folder if it's missing, and does nothing if it exists.
				Directory.CreateDirectory(Dir);

				string path = PathOf(file);
				// Everything is written to .tmp first, so a failure mid-write leaves the existing
				// file whole.
				string tmp = path + ".tmp";

				// The stream isn't owned by the writer (false), and output is indented with two
				// spaces (true, "  ").
				using(FileStream fs = File.Create(tmp))
				using(XmlDictionaryWriter w = JsonReaderWriterFactory.CreateJsonWriter(
					fs, Encoding.UTF8, false, true, "  "))
				{
					new DataContractJsonSerializer(typeof(T)).WriteObject(w, data);
					// Flushed before the stream closes, so the whole object reaches the temporary
					// file before the move.
					w.Flush();
				}

				// Move can't overwrite on .NET Framework; the data is written to the temporary file first
				if(File.Exists(path))
				{
					File.Delete(path);
				}

				File.Move(tmp, path);
			}
			catch(Exception ex)
			{
				// Failures are only logged. The caller gets no signal.
				Log.Write("Failed to save " + file + ": " + ex.Message);
			}
		}
	}
}
