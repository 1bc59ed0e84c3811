/*
 * Exercises Updater end to end. Version writes test game folders under versions, and Served packs
 * them into served with 4096-byte pieces and serves them over HTTP on a free local port. Each test
 * then runs the updater into Dir and compares the result with Same. The cases are a fresh install,
 * reuse of bytes already on disk, resuming after a cancel, re-hashing under a check, a folder
 * unpacked by hand and a launcher below the required version. Dispose closes the listeners and
 * deletes the folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using FenteVo;
using Xunit;

namespace FenteVo.Tests
{
  /// <summary>
  /// Behind the gate: each test makes the Updater as the program does after a good answer, against the
  /// update-server stand-in, with pieces of 4 KiB.
  /// </summary>
  public class UpdaterTests : Base
  {
    /// <summary>
    /// Source versions and packed output live in their own folders, apart from Dir where the
    /// updater installs.
    /// </summary>
    readonly string versions = NewDir(), served = NewDir();
    readonly List<HttpListener> listeners = new List<HttpListener>();
    /// <summary>
    /// Collects every Say message in order, and the lock keeps concurrent adds apart.
    /// </summary>
    readonly List<string> said = new List<string>();

    public override void Dispose()
    {
      // Listeners are closed before the folders they serve from are deleted.
      foreach (HttpListener l in listeners) l.Close();
      Directory.Delete(versions, true);
      Directory.Delete(served, true);
      base.Dispose();
    }

    /// <summary>
    /// A seeded Random gives the same bytes on each call, so versions that use the same seed share
    /// identical content.
    /// </summary>
    static byte[] Noise(int seed, int n) { var b = new byte[n]; new Random(seed).NextBytes(b); return b; }

    // 0.2 keeps TLBH.exe, grows data.bin past its first four pieces, drops old.txt and adds new.txt.
    void Version(string v)
    {
      string r = Path.Combine(versions, v);
      Directory.CreateDirectory(Path.Combine(r, "Rustfall"));
      File.WriteAllBytes(Path.Combine(r, "TLBH.exe"), Noise(1, 10000));
      byte[] text = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("the same words again ", 400)));
      // For 0.1, data.bin is the first 20000 of 20400 bytes (8400 bytes of text plus 12000 noise).
      // Later versions take the first 16384 bytes, four whole pieces, and add 8000 new noise
      // bytes, 24384 in all.
      byte[] data = text.Concat(Noise(2, 12000)).Take(v == "0.1" ? 20000 : 16384).Concat(v == "0.1" ? new byte[0] : Noise(3, 8000)).ToArray();
      File.WriteAllBytes(Path.Combine(r, "Rustfall", "data.bin"), data);
      File.WriteAllText(Path.Combine(r, "Rustfall", v == "0.1" ? "old.txt" : "new.txt"), "notes of " + v);
    }

    Updater Served(int minLauncher = 6)
    {
      // Each call repacks every version in the folder and starts another listener, so a later
      // Served also serves versions added since. The default minLauncher of 6 is replaced by 7 in
      // the too-old test.
      global::StandIn.Program.Pack(versions, served, 4096, minLauncher);
      int port = FreePort();
      listeners.Add(global::StandIn.Program.Serve(port, served));
      var u = new Updater("http://127.0.0.1:" + port, Dir);
      u.Say = delegate (string s) { lock (said) said.Add(s); };
      return u;
    }

    void Same(string v)
    {
      string r = Path.Combine(versions, v);
      foreach (string f in Directory.GetFiles(r, "*", SearchOption.AllDirectories))
        Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(Path.Combine(Dir, f.Substring(r.Length + 1))));
      Assert.Equal(v, Gate.HaveVersion(Dir));
      // After a finished run, no cache folder and no .lbh* leftover may remain.
      Assert.False(Directory.Exists(Path.Combine(Dir, "_launcher", "cache")));
      Assert.Empty(Directory.GetFiles(Dir, "*.lbh*", SearchOption.AllDirectories));
    }

    long PackSize(string v) { return new FileInfo(Path.Combine(served, "pack_" + v + ".bin")).Length; }

    [Fact]
    public void InstallsTheNewestIntoAnEmptyFolder()
    {
      Version("0.1");
      Version("0.2");
      Updater u = Served();
      u.Run(false);
      Same("0.2");
      Assert.Equal("Ready: Alpha 0.2.", said.Last());
      // From an empty folder nothing can be reused, so exactly the whole 0.2 pack is downloaded.
      Assert.Equal(PackSize("0.2"), u.Downloaded);
    }

    [Fact]
    public void UpdateReusesTheBytesOnDisk()
    {
      Version("0.1");
      Served().Run(false);
      Same("0.1");
      Version("0.2");
      Updater u = Served();
      u.Run(false);
      Same("0.2");
      Assert.True(u.Reused > 0);
      // TLBH.exe and the first 16384 bytes of data.bin are the same in 0.1 and 0.2, so the
      // download must come in at least 10000 bytes under the full pack.
      Assert.True(u.Downloaded > 0 && u.Downloaded < PackSize("0.2") - 10000);
      Assert.False(File.Exists(Path.Combine(Dir, "Rustfall", "old.txt")));
      Assert.Contains("removed Rustfall/old.txt", Log(Dir));
      // A further run with nothing new reports up to date and downloads zero bytes.
      u = Served();
      u.Run(false);
      Assert.StartsWith("Up to date", said.Last());
      Assert.Equal(0, u.Downloaded);
    }

    [Fact]
    public void AFileLeftReadyForAnOlderVersionIsMadeAnew()
    {
      Version("0.1");
      Served().Run(false);
      Version("0.2");
      Updater u = Served();
      // Closed while new.txt is put together, so data.bin waits as .lbhready.
      u.Say = delegate (string s) { if (s.StartsWith("Putting together new.txt")) u.Stop = true; };
      Assert.Throws<OperationCanceledException>(() => u.Run(false));
      Assert.True(File.Exists(Path.Combine(Dir, "Rustfall", "data.bin.lbhready")));
      // 0.3 changes data.bin and keeps its size.
      Version("0.3");
      string data = Path.Combine(versions, "0.3", "Rustfall", "data.bin");
      byte[] b = File.ReadAllBytes(data);
      // Byte 20000 lies in the fifth 4096-byte piece, inside the new noise, so data.bin keeps its
      // 24384-byte length while its content differs from what the .lbhready file was built for.
      b[20000] ^= 0xff;
      File.WriteAllBytes(data, b);
      // Same then proves that the stale ready file was not installed as it stood.
      Served().Run(false);
      Same("0.3");
    }

    [Fact]
    public void CheckingMakesADamagedFileAnew()
    {
      Version("0.1");
      Served().Run(false);
      string data = Path.Combine(Dir, "Rustfall", "data.bin");
      byte[] b = File.ReadAllBytes(data);
      b[5000] ^= 0xff;
      File.WriteAllBytes(data, b);
      // An ordinary start trusts a file of the right size; only a check re-hashes it.
      Served().Run(false);
      Assert.Equal(b, File.ReadAllBytes(data));
      Updater u = Served();
      // Run(true) re-hashes the files, finds the one damaged file and rebuilds it, so Rebuilt is
      // 1.
      u.Run(true);
      Same("0.1");
      Assert.Equal(1, u.Rebuilt);
    }

    [Fact]
    public void AFolderUnpackedByHandIsTakenAsItsVersion()
    {
      Version("0.1");
      foreach (string f in Directory.GetFiles(Path.Combine(versions, "0.1"), "*", SearchOption.AllDirectories))
      {
        // Copies 0.1 into Dir with no version note, so the updater must recognise the version from
        // the files alone.
        string to = Path.Combine(Dir, f.Substring(Path.Combine(versions, "0.1").Length + 1));
        Directory.CreateDirectory(Path.GetDirectoryName(to));
        File.Copy(f, to);
      }
      Version("0.2");
      Updater u = Served();
      u.Run(false);
      Same("0.2");
      Assert.Contains("this folder looks like version 0.1 (unzipped by hand)", Log(Dir));
      Assert.True(u.Downloaded < PackSize("0.2") - 10000);
    }

    [Fact]
    public void ATooOldLauncherDownloadsNothing()
    {
      Version("0.1");
      Updater u = Served(7);
      // The too-old refusal comes as an IOException before anything is fetched: Downloaded stays 0
      // and TLBH.exe is never written.
      var e = Assert.Throws<IOException>(() => u.Run(false));
      Assert.Contains("This launcher is too old", e.Message);
      Assert.Equal(0, u.Downloaded);
      Assert.False(File.Exists(Path.Combine(Dir, "TLBH.exe")));
    }
  }
}
