using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace FenteVo
{
  /// <summary>
  /// What the invite service said about a code. Only Good opens the way to the build named by Base.
  /// </summary>
  class GateResult
  {
    public const int Good = 0, Bad = 1, Offline = 2;
    public int State;
    public string Kind = "", Base = "", Reason = "", Message = "";
  }

  /// <summary>
  /// The invite code: how it is shaped, where it is kept, and what the invite service says of it.
  /// </summary>
  static class Gate
  {
    public static string Service = BuildInfo.Service;
    // Local is set only for a loopback -service; -base, -parallel and -machine count only then.
    public static bool Local, DryPlay;
    public static string FakeMachine, CodeFile, AutoFileOver;

    static readonly Regex Shape = new Regex("^LBH-[A-Z0-9]{5}-[A-Z0-9]{5}$");

    static string Where
    {
      get { return CodeFile != null ? CodeFile : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenteVoLauncher", "code.txt"); }
    }

    /// <summary>
    /// " lbh-abcde-fghjk " comes back as "LBH-ABCDE-FGHJK". Anything not shaped like that is null.
    /// </summary>
    public static string Clean(string s)
    {
      if (s == null) return null;
      s = s.Trim().ToUpperInvariant();
      return Shape.IsMatch(s) ? s : null;
    }

    // A file that is missing, cannot be read or holds no good code counts as no code at all.
    public static string LoadCode()
    {
      try { return File.Exists(Where) ? Clean(File.ReadAllText(Where)) : null; }
      catch (Exception) { return null; }
    }

    // A code that cannot be saved is simply asked for again next time.
    public static void SaveCode(string code)
    {
      try
      {
        string folder = Path.GetDirectoryName(Path.GetFullPath(Where));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Where, code);
      }
      catch (Exception) { }
    }

    /// <summary>
    /// The version the folder's install note names, or "" when there is no folder or no readable note.
    /// </summary>
    public static string HaveVersion(string dir)
    {
      if (dir == null) return "";
      try { return Manifest.Parse(File.ReadAllBytes(Path.Combine(dir, "_launcher", "installed.json.gz"))).Version; }
      catch (Exception) { return ""; }
    }

    // The same computer and user always give the same identity, and nothing readable about either is sent.
    static string Machine()
    {
      if (Local && FakeMachine != null) return FakeMachine;
      byte[] who = Encoding.UTF8.GetBytes(Environment.MachineName + "\n" + Environment.UserName);
      return Updater.Hash(who, who.Length);
    }

    /// <summary>
    /// Asks the invite service about a code. It never throws: anything that is not a readable answer is Offline.
    /// </summary>
    public static GateResult Check(string code, string dir)
    {
      try
      {
        var form = new NameValueCollection();
        form["code"] = code;
        form["machine"] = Machine();
        form["launcher"] = BuildInfo.LauncherVersion.ToString();
        form["have"] = HaveVersion(dir);
        string text;
        using (var wc = new WebClient())
          text = Encoding.UTF8.GetString(wc.UploadValues(Service.TrimEnd('/') + "/check", "POST", form));
        var answer = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(text);
        if (true.Equals(answer["ok"]))
          return new GateResult { State = GateResult.Good, Kind = Convert.ToString(answer["kind"]), Base = Convert.ToString(answer["base"]) };
        return new GateResult { State = GateResult.Bad, Reason = Convert.ToString(answer["reason"]), Message = Convert.ToString(answer["message"]) };
      }
      catch (Exception)
      {
        return new GateResult { State = GateResult.Offline, Message = "The invite service could not be reached. Check your connection and try again." };
      }
    }
  }
}
