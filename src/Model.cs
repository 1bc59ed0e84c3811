/*
 * Parses a gzipped JSON update list into a Manifest with pack names and files, each file split
 * into pieces. Every value that names a location on disk passes SafePath or SafeName, and any
 * broken entry throws InvalidDataException, so a bad list stops parsing entirely. Par holds shared
 * limits for parallel work, with Now starting at Workers.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FenteVo {

	/// <summary>How many downloads and checks run at once.</summary>
	internal static class Par { public const int Workers = 6, RangeCap = 8 * 1024 * 1024, RangeCapOne = 32 * 1024 * 1024, Tries = 8; public static int Now = Workers; }

	/// <summary>
	/// One piece of a file, kept as stored in its pack.
	/// </summary>
	internal class Piece {
		public string H;
		public int Len, Pack, Stored;
		public long Off;
		public bool Z;
	}

	internal class MFile {
		public string Path;
		public long Size;
		public List<Piece> Pieces = new List<Piece>();
	}

	internal class Manifest {
		public string Version = "";
		public string Launch = "TLBH.exe";
		public List<string> Packs = new List<string>();
		public List<MFile> Files = new List<MFile>();
		public Dictionary<string, MFile> ByPath = new Dictionary<string, MFile>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Expects the gz bytes to decompress to a JSON object with version, launch, packs and
		/// files keys. Each piece is a six-element array read by position.
		/// </summary>
		public static Manifest Parse(byte[] gz) {
			string json;
			using (System.IO.Compression.GZipStream gs = new System.IO.Compression.GZipStream(
					new System.IO.MemoryStream(gz), System.IO.Compression.CompressionMode.Decompress))
			using (StreamReader r = new StreamReader(gs, System.Text.Encoding.UTF8))
				json = r.ReadToEnd();
			// The serializer's default length limit is too small for a large list, so it is lifted.
			var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
			ser.MaxJsonLength = int.MaxValue;
			var root = (Dictionary<string, object>)ser.DeserializeObject(json);
			Manifest m = new Manifest();
			m.Version = Convert.ToString(root["version"]);
			m.Launch = Convert.ToString(root["launch"]);
			// Packs are read before files because each piece's Pack index is checked against
			// Packs.Count.
			foreach (object o in (object[])root["packs"]) m.Packs.Add(SafeName(Convert.ToString(o)));
			foreach (object fo in (object[])root["files"]) {
				Dictionary<string, object> fd = (Dictionary<string, object>)fo;
				MFile f = new MFile();
				f.Path = SafePath(Convert.ToString(fd["p"]));
				f.Size = Convert.ToInt64(fd["s"]);
				long total = 0;
				foreach (object po in (object[])fd["c"]) {
					object[] pd = (object[])po;
					Piece p = new Piece();
					p.H = Convert.ToString(pd[0]);
					p.Len = Convert.ToInt32(pd[1]);
					p.Pack = Convert.ToInt32(pd[2]);
					p.Off = Convert.ToInt64(pd[3]);
					p.Stored = Convert.ToInt32(pd[4]);
					p.Z = Convert.ToInt32(pd[5]) != 0;
					// Each piece must have a 32-character hex H, Len and Stored each from 1 up to
					// 4 MiB, a valid pack index and a non-negative offset.
					if (p.H.Length != 32 || p.Len <= 0 || p.Len > 4 * 1024 * 1024 || p.Stored <= 0
						|| p.Stored > 4 * 1024 * 1024 || p.Pack < 0 || p.Pack >= m.Packs.Count || p.Off < 0)
						throw new InvalidDataException("The update list is damaged.");
					foreach (char c in p.H) if (!Uri.IsHexDigit(c)) throw new InvalidDataException("The update list is damaged.");
					total += p.Len;
					f.Pieces.Add(p);
				}
				// The piece lengths must add up to the file size. For example, pieces of 4194304
				// and 1048576 fit only a file of Size 5242880.
				if (total != f.Size) throw new InvalidDataException("The update list is damaged.");
				m.Files.Add(f);
				// ByPath ignores case, so two entries differing only in case keep both in Files
				// while ByPath holds the later one.
				m.ByPath[f.Path] = f;
			}
			// Launch is read earlier but validated only here, after all files have parsed.
			m.Launch = SafePath(m.Launch);
			return m;
		}

		/// <summary>Refuse anything that would write outside the game folder.</summary>
		public static string SafePath(string p) {
			// Rejects empty paths, drive or stream colons, rooted paths and embedded NULs.
			if (string.IsNullOrEmpty(p) || p.IndexOf(':') >= 0 || p.StartsWith("/") || p.StartsWith("\\")
				|| p.IndexOf('\0') >= 0)
				throw new InvalidDataException("The update list names a file outside the game folder.");
			// Every segment is checked, so "a//b" fails on its empty segment and any "_launcher"
			// segment is refused whatever its case.
			foreach (string seg in p.Split('/', '\\'))
				if (seg == ".." || seg == "." || seg.Length == 0
					|| seg.Equals("_launcher", StringComparison.OrdinalIgnoreCase))
					throw new InvalidDataException("The update list names a file outside the game folder.");
			// Backslashes become forward slashes, so "bin\game.dll" is returned as "bin/game.dll".
			return p.Replace('\\', '/');
		}
		public static string SafeName(string n) {
			// Pack names must be a single plain name with no separators, colon, query or escape
			// characters, and no "..".
			if (string.IsNullOrEmpty(n) || n.IndexOfAny(new char[] { '/', '\\', ':', '?', '#', '%' }) >= 0 || n.Contains(".."))
				throw new InvalidDataException("The update list is damaged.");
			return n;
		}
	}

	internal class Src { public string File; public long Off; }
}
