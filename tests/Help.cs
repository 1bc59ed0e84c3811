using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using FenteVo;
using Xunit;

// Gate keeps its settings in statics, as the program does, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenteVo.Tests
{
  /// <summary>
  /// Every test starts from the switches a loopback run sets, with its own folder and code file, against
  /// the stand-in started once for the whole run.
  /// </summary>
  public abstract class Base : IDisposable
  {
    public static readonly int Port = FreePort();
    public static readonly string StandIn = "http://127.0.0.1:" + Port + "/";
    static readonly HttpListener listener = global::StandIn.Program.Serve(Port);
    protected readonly string Dir = NewDir();

    protected Base()
    {
      Gate.Service = StandIn;
      Gate.Local = true;
      Gate.CodeFile = Path.Combine(Dir, "code", "code.txt");
      Gate.AutoFileOver = Path.Combine(Dir, "autoplay.txt");
      Gate.FakeMachine = "test-machine";
      Gate.DryPlay = false;
      Par.Now = Par.Workers;
    }

    public virtual void Dispose() { try { Directory.Delete(Dir, true); } catch (Exception) { } }

    public static int FreePort()
    {
      var l = new TcpListener(IPAddress.Loopback, 0);
      l.Start();
      int port = ((IPEndPoint)l.LocalEndpoint).Port;
      l.Stop();
      return port;
    }

    public static string NewDir()
    {
      string d = Path.Combine(Path.GetTempPath(), "fentevo-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(d);
      return d;
    }

    public static string Closed { get { return "http://127.0.0.1:" + FreePort() + "/"; } }

    /// <summary>A gzip'd update list of the given version with no files, as Manifest.Parse reads it.</summary>
    public static byte[] List(string version, string files = "")
    {
      string json = "{\"version\":\"" + version + "\",\"launch\":\"TLBH.exe\",\"packs\":[\"a.pack\"],\"files\":[" + files + "]}";
      var ms = new MemoryStream();
      using (var gz = new GZipStream(ms, CompressionMode.Compress)) { byte[] b = Encoding.UTF8.GetBytes(json); gz.Write(b, 0, b.Length); }
      return ms.ToArray();
    }

    public static void Note(string dir, string version)
    {
      Directory.CreateDirectory(Path.Combine(dir, "_launcher"));
      File.WriteAllBytes(Path.Combine(dir, "_launcher", "installed.json.gz"), List(version));
    }

    public static string Log(string dir)
    {
      string p = Path.Combine(dir, "_launcher", "launcher.log");
      return File.Exists(p) ? File.ReadAllText(p) : "";
    }

    public static object Field(object o, string name)
    {
      for (Type t = o.GetType(); t != null; t = t.BaseType)
      {
        FieldInfo f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        if (f != null) return f.GetValue(o);
      }
      throw new MissingFieldException(name);
    }

    internal static Zone ZoneOf(ArtForm f, string text)
    {
      foreach (Zone z in (List<Zone>)Field(f, "zones")) if (z.Text == text) return z;
      throw new ArgumentException(text);
    }
  }

  /// <summary>
  /// A window shown on a thread of its own, as the program shows it, which the test reaches through
  /// Invoke. Until waits for a condition read on the window's thread.
  /// </summary>
  public sealed class Window<T> where T : Form
  {
    public T Form;
    readonly Thread thread;

    public Window(Func<T> make)
    {
      var shown = new ManualResetEvent(false);
      thread = new Thread(delegate ()
      {
        Form = make();
        Form.Shown += delegate { shown.Set(); };
        Form.ShowDialog();
        Form.Dispose();
      });
      thread.SetApartmentState(ApartmentState.STA);
      thread.IsBackground = true;
      thread.Start();
      Assert.True(shown.WaitOne(30000), "the window did not show");
    }

    public R On<R>(Func<T, R> f) { return (R)Form.Invoke(f, Form); }

    public void Do(Action<T> a) { Form.Invoke(a, Form); }

    public bool Until(Func<T, bool> test, int ms = 30000)
    {
      for (var w = Stopwatch.StartNew(); w.ElapsedMilliseconds < ms; Thread.Sleep(50))
      {
        try { if (On(test)) return true; }
        catch (Exception) { if (!thread.IsAlive) return false; }
      }
      return false;
    }

    public bool Closed(int ms = 30000) { return thread.Join(ms); }
  }
}
