/*
 * Checks Manifest.Parse on JSON lists built with Base.List and OneFile, and checks the path and
 * name rules in SafePath and SafeName. A good list is read into paths with forward slashes that
 * ByPath finds regardless of case, with typed pieces. Every malformed list, path or name throws
 * InvalidDataException.
 */
using System.IO;
using FenteVo;
using Xunit;

namespace FenteVo.Tests
{
  public class ManifestTests
  {
    /// <summary>
    /// Holds 32 hex digits in mixed case; the refusal cases drop one digit or turn 'a' into the
    /// non-hex 'g'.
    /// </summary>
    const string H = "0123456789abcdef0123456789ABCDEF";

    static string OneFile(string path, long size, string pieces) { return "{\"p\":\"" + path + "\",\"s\":" + size + ",\"c\":[" + pieces + "]}"; }

    [Fact]
    public void AGoodListParses()
    {
      // The size 4195304 equals the pieces' lengths 4194304 + 1000, and the doubled backslash in
      // the C# literal becomes one escaped backslash in the JSON.
      Manifest m = Manifest.Parse(Base.List("0.4", OneFile("Rustfall\\\\data.bin", 4195304, "[\"" + H + "\",4194304,0,0,100,1],[\"" + H + "\",1000,0,100,1000,0]")));
      Assert.Equal("0.4", m.Version);
      MFile f = m.ByPath["rustfall/DATA.bin"];
      Assert.Equal("Rustfall/data.bin", f.Path);
      Assert.Equal(2, f.Pieces.Count);
      Assert.True(f.Pieces[0].Z);
      Assert.Equal(100, f.Pieces[1].Off);
      Assert.Equal(1000, f.Pieces[1].Stored);
    }

    [Fact]
    public void EveryRefusalIsInvalidData()
    {
      // Refused lists: a size of 1001 against a 1000-byte piece, a 31-digit hash, a non-hex hash,
      // a piece with 1 in its third field, and a path that climbs out with ".." .
      foreach (string files in new[] {
        OneFile("a.bin", 1001, "[\"" + H + "\",1000,0,0,1000,0]"),
        OneFile("a.bin", 1000, "[\"" + H.Substring(1) + "\",1000,0,0,1000,0]"),
        OneFile("a.bin", 1000, "[\"" + H.Replace('a', 'g') + "\",1000,0,0,1000,0]"),
        OneFile("a.bin", 1000, "[\"" + H + "\",1000,1,0,1000,0]"),
        OneFile("../a.bin", 0, "") })
        Assert.Throws<InvalidDataException>(() => Manifest.Parse(Base.List("0.4", files)));
      foreach (string p in new[] { "..", "a/../b", "/etc/passwd", "\\\\server\\x", "C:\\x", "c:x", "a//b", "a/", "", "_launcher/x", "Rustfall/_LAUNCHER/x" })
        Assert.Throws<InvalidDataException>(() => Manifest.SafePath(p));
      foreach (string n in new[] { "a/b", "a\\b", "..pack", "", "a?b" })
        Assert.Throws<InvalidDataException>(() => Manifest.SafeName(n));
      // An accepted path comes back with its backslashes turned into forward slashes.
      Assert.Equal("bin/TLBH.exe", Manifest.SafePath("bin\\TLBH.exe"));
    }
  }
}
