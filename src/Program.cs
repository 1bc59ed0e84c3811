using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FenteVo
{
  /// <summary>
  /// Headless -auto exit codes: 0 done, 1 updater failure, 2 no -dir, 3 no or refused code, 4 any
  /// other gate failure.
  /// </summary>
  static class Program
  {
    // The folder given with -dir is never remembered; any other is.
    static bool DirGiven, NoKeep;

    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();

    static string Arg(string[] a, string name)
    {
      int i = Array.IndexOf(a, name);
      // A switch given last, with no value after it, reads as absent.
      return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
    }

    // A folder already made known, or the one the launcher sits in when it has a game to run: that is what
    // a copied-around portable folder looks like. Null otherwise, and the window asks.
    static string KnownFolder()
    {
      string known = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenteVoLauncher", "folder.txt");
      try
      {
        if (File.Exists(known))
        {
          string line = File.ReadAllText(known).Trim();
          // A remembered folder is kept as long as its drive exists. If the folder itself is gone,
          // it is simply downloaded again.
          if (line.Length > 0 && Directory.Exists(Path.GetPathRoot(line))) return line;
        }
      }
      catch (Exception) { }
      string here = Path.GetDirectoryName(Application.ExecutablePath);
      // Both the game program and the Rustfall folder must sit beside the launcher.
      if (File.Exists(Path.Combine(here, "TLBH.exe")) && Directory.Exists(Path.Combine(here, "Rustfall"))) return here;
      return null;  // ask
    }

    // The window asks when there is no known folder. FenteVo lives under AppData, so that folder
    // is only a default: anything can be chosen, and the choice is remembered.
    static string ChooseFolder(IWin32Window owner)
    {
      string known = KnownFolder();
      if (known != null) return known;
      string where = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenteVoLauncher");
      string def = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "FenteVo");
      string chosen;
      // Cancelling returns null, and the window then closes.
      using (var f = new FolderForm(def)) { if (f.ShowDialog(owner) != DialogResult.OK || f.Chosen == null) return null; chosen = f.Chosen; }
      if (!NoKeep)
      {
        try
        {
          Directory.CreateDirectory(where);
          File.WriteAllText(Path.Combine(where, "folder.txt"), chosen);
        }
        catch (Exception) { }
      }
      return chosen;
    }

    // Asks for a folder, starting from `current`, and remembers the answer apart from a -dir given on the command line.
    static string ChangeFolder(IWin32Window owner, string current)
    {
      string def = current != null ? current : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "FenteVo");
      string chosen;
      using (var f = new FolderForm(def)) { if (f.ShowDialog(owner) != DialogResult.OK || f.Chosen == null) return null; chosen = f.Chosen; }
      // A folder given with -dir must not be overwritten in the remembered file.
      if (!NoKeep && !DirGiven)
      {
        try
        {
          string where = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenteVoLauncher");
          Directory.CreateDirectory(where);
          File.WriteAllText(Path.Combine(where, "folder.txt"), chosen);
        }
        catch (Exception) { }
      }
      return chosen;
    }

    [STAThread]
    static int Main(string[] args)
    {
      // WinINet and .NET Framework use TLS 1.0 unless told otherwise.
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
      // More than two connections to one host: the downloads run several at once (see Par).
      ServicePointManager.DefaultConnectionLimit = 8; ServicePointManager.Expect100Continue = false;

      string over = Arg(args, "-service");
      // Only loopback addresses are taken. Gate.Local then unlocks the other test switches.
      if (over != null && (over.StartsWith("http://127.0.0.1:") || over.StartsWith("http://localhost:")))
        { Gate.Service = over; Gate.Local = true; }

      // The build. Only taken against a local test service; otherwise the service names it.
      string baseUrl = null, b = Arg(args, "-base");
      if (Gate.Local && b != null && (b.StartsWith("http://127.0.0.1:") || b.StartsWith("http://localhost:"))) baseUrl = b;
      // Testing: how many downloads run at once.
      string par = Arg(args, "-parallel"); int parN;
      // Outside 1..16 the switch is ignored. The connection limit stays two above the download
      // count.
      if (Gate.Local && par != null && int.TryParse(par, out parN) && parN >= 1 && parN <= 16) { Par.Now = parN; ServicePointManager.DefaultConnectionLimit = parN + 2; }
      // Testing: which "computer identity" to send.
      Gate.FakeMachine = Arg(args, "-machine");
      Gate.CodeFile = Arg(args, "-codefile");
      Gate.AutoFileOver = Arg(args, "-autofile");
      Gate.DryPlay = Array.IndexOf(args, "-dryplay") >= 0;   // testing: do not actually start the game

      string dir = Arg(args, "-dir");

      // Headless run, without a window.
      // -auto: verify the files and download what differs, then stop without opening the game.
      // -auto -verify: also re-prove the files already on disk.
      if (Array.IndexOf(args, "-auto") >= 0)
      {
        if (dir == null) return 2;
        string code = Gate.Clean(Arg(args, "-code"));
        // A -code that cleans to nothing does not fall back to the saved code. Only a missing
        // -code does.
        if (code == null && Arg(args, "-code") == null) code = Gate.LoadCode();
        if (code == null)
        {
          // No invite code yet: there is nothing to download with, so stop at once.
          Updater.LogTo(dir, "STOPPED: no invite code. Nothing was downloaded.");
          return 3;
        }
        GateResult gate = Gate.Check(code, dir);
        if (gate.State != GateResult.Good)
        {
          Updater.LogTo(dir, "STOPPED: " + (gate.State == GateResult.Bad ? "invite code refused (" + gate.Reason + "). " : "") + gate.Message + " Nothing was downloaded.");
          return gate.State == GateResult.Bad ? 3 : 4;
        }
        var u = new Updater(baseUrl != null ? baseUrl : gate.Base, dir);
        u.Log("invite code: good (" + gate.Kind + ")");
        try { u.Run(Array.IndexOf(args, "-verify") >= 0); return 0; }
        catch (Exception e) { u.Log("STOPPED: " + e); return 1; }
      }

      // Must come before any window exists. DPI is then read against the base of 96.
      try { SetProcessDPIAware(); } catch (Exception) { }
      float s = 1f;
      try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) s = g.DpiX / 96f; }
      catch (Exception) { }
      string sc = Arg(args, "-scale");
      float scf;
      // Read with the invariant culture, so "1.5" works under any regional setting.
      if (sc != null && float.TryParse(sc, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out scf) && scf >= 0.75f && scf <= 3f) s = scf;
      Look.S = s;
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      // Test only: show the folder window alone and exit.
      if (Array.IndexOf(args, "-askfolder") >= 0)
      {
        NoKeep = true;
        string start = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "FenteVo");
        using (var f = new FolderForm(start)) f.ShowDialog();
        return 0;
      }
      // Set here so the -askfolder test above never marks a folder as given.
      DirGiven = dir != null;
      if (dir == null) dir = KnownFolder();
      Application.Run(new LauncherForm(baseUrl, dir, ChooseFolder) { changeFolder = ChangeFolder });
      return 0;
    }
  }

  static class BuildInfo
  {
    public const string Service = "https://service.example";
    public const int LauncherVersion = 6;
  }
}
