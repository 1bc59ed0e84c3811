// A stand-in for the launcher's outside servers, for tests and tries on this machine only. It listens on
// 127.0.0.1 at the port given on its command line and answers POST /check as the invite service would for a
// code it does not know. The invite code is the launcher's licence, so this stand-in refuses every code.
//
// Given a folder with one subfolder a version, it also stands for the update server: it packs every version
// into OUT (latest.json, manifest_<version>.json.gz and pack_<version>.bin) and serves that folder from disk,
// a whole file or, with a Range header, the bytes asked for.
//
//   mono StandIn.exe PORT [VERSIONS OUT [PIECE_BYTES [MIN_LAUNCHER]]]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace StandIn
{
  public static class Program
  {
    const string Refusal = "{\"ok\":false,\"reason\":\"unknown\",\"message\":\"This invite code was not accepted.\"}";

    static int Main(string[] args)
    {
      if (args.Length != 1 && args.Length < 3) { Console.Error.WriteLine("usage: StandIn.exe PORT [VERSIONS OUT [PIECE_BYTES [MIN_LAUNCHER]]]"); return 2; }
      string served = null;
      if (args.Length >= 3)
      {
        served = args[2];
        Pack(args[1], served, args.Length > 3 ? int.Parse(args[3]) : 1 << 20, args.Length > 4 ? int.Parse(args[4]) : 6);
      }
      Serve(int.Parse(args[0]), served);
      Console.WriteLine("stand-in listening on http://127.0.0.1:" + args[0] + "/");
      Thread.Sleep(Timeout.Infinite);
      return 0;
    }

    /// <summary>
    /// Packs each version under versions, oldest first by name, into outDir: every file cut into pieces of
    /// piece bytes, each stored deflated where that is smaller, and the lists that name them.
    /// </summary>
    public static void Pack(string versions, string outDir, int piece, int minLauncher)
    {
      if (piece < 1 || piece > 4 << 20) throw new ArgumentException("A piece is 1 byte to 4 MiB.");
      Directory.CreateDirectory(outDir);
      var names = new List<string>();
      foreach (string d in Directory.GetDirectories(versions)) names.Add(Path.GetFileName(d));
      names.Sort(StringComparer.Ordinal);
      var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
      byte[] buf = new byte[piece];
      foreach (string v in names)
      {
        string root = Path.Combine(versions, v), pack = "pack_" + v + ".bin";
        var files = new List<object>();
        string[] all = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
        Array.Sort(all, StringComparer.Ordinal);
        using (FileStream packOut = File.Create(Path.Combine(outDir, pack)))
          foreach (string f in all)
          {
            var pieces = new List<object>();
            using (FileStream fin = File.OpenRead(f))
              for (int n; (n = Read(fin, buf)) > 0;)
              {
                byte[] z = Deflate(buf, n);
                bool packed = z.Length < n;
                int stored = packed ? z.Length : n;
                pieces.Add(new object[] { Hash(buf, n), n, 0, packOut.Position, stored, packed ? 1 : 0 });
                packOut.Write(packed ? z : buf, 0, stored);
              }
            files.Add(new Dictionary<string, object> { { "p", f.Substring(root.Length + 1).Replace('\\', '/') }, { "s", new FileInfo(f).Length }, { "c", pieces } });
          }
        var manifest = new Dictionary<string, object> { { "version", v }, { "launch", "TLBH.exe" }, { "packs", new[] { pack } }, { "files", files } };
        using (var gz = new GZipStream(File.Create(Path.Combine(outDir, "manifest_" + v + ".json.gz")), CompressionMode.Compress))
        {
          byte[] b = Encoding.UTF8.GetBytes(js.Serialize(manifest));
          gz.Write(b, 0, b.Length);
        }
      }
      var latest = new Dictionary<string, object> { { "manifest", "manifest_" + names[names.Count - 1] + ".json.gz" }, { "versions", names }, { "min_launcher", minLauncher } };
      string news = Path.Combine(versions, "news.txt");
      if (File.Exists(news)) latest["news"] = File.ReadAllText(news);
      File.WriteAllText(Path.Combine(outDir, "latest.json"), js.Serialize(latest));
    }

    // Fills buf as far as the file goes; fewer bytes only at its end.
    static int Read(Stream s, byte[] buf)
    {
      int got = 0;
      for (int k; got < buf.Length && (k = s.Read(buf, got, buf.Length - got)) > 0;) got += k;
      return got;
    }

    static byte[] Deflate(byte[] b, int n)
    {
      var ms = new MemoryStream();
      using (var ds = new DeflateStream(ms, CompressionMode.Compress)) ds.Write(b, 0, n);
      return ms.ToArray();
    }

    // The first 16 bytes of the SHA-256, in lower-case hex: the H the launcher checks a piece against.
    static string Hash(byte[] b, int n)
    {
      using (SHA256 h = SHA256.Create())
        return BitConverter.ToString(h.ComputeHash(b, 0, n), 0, 16).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Starts answering on 127.0.0.1:port in the background, serving the files of served when it is given;
    /// stopping the listener ends it.
    /// </summary>
    public static HttpListener Serve(int port, string served = null)
    {
      var listener = new HttpListener();
      listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
      listener.Start();
      new Thread(delegate ()
      {
        while (listener.IsListening)
        {
          HttpListenerContext c;
          try { c = listener.GetContext(); }
          catch (Exception) { return; }
          ThreadPool.QueueUserWorkItem(delegate { Answer(c, served); });
        }
      }) { IsBackground = true }.Start();
      return listener;
    }

    static void Answer(HttpListenerContext c, string served)
    {
      try
      {
        string name = c.Request.Url.AbsolutePath.TrimStart('/');
        if (c.Request.HttpMethod == "POST" && name == "check")
        {
          // The form is read to its end, so the connection can be used again.
          new StreamReader(c.Request.InputStream).ReadToEnd();
          Send(c, 200, "application/json", Encoding.UTF8.GetBytes(Refusal));
        }
        else if (c.Request.HttpMethod == "GET" && served != null && name.Length > 0 && name.IndexOfAny(new[] { '/', '\\' }) < 0
          && name != ".." && File.Exists(Path.Combine(served, name)))
          SendFile(c, Path.Combine(served, name));
        else Send(c, 404, "text/plain", Encoding.UTF8.GetBytes("not here"));
      }
      catch (Exception) { }
      finally { try { c.Response.Close(); } catch (Exception) { } }
    }

    // The whole file, or with "Range: bytes=A-B" the bytes A to B (B included) as 206.
    static void SendFile(HttpListenerContext c, string path)
    {
      using (FileStream f = File.OpenRead(path))
      {
        long from = 0, to = f.Length - 1;
        string range = c.Request.Headers["Range"];
        int status = 200;
        if (range != null && range.StartsWith("bytes="))
        {
          string[] ends = range.Substring(6).Split('-');
          from = long.Parse(ends[0]);
          if (ends[1].Length > 0) to = Math.Min(long.Parse(ends[1]), f.Length - 1);
          if (from > to) { Send(c, 416, "text/plain", new byte[0]); return; }
          status = 206;
          c.Response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + f.Length);
        }
        c.Response.StatusCode = status;
        c.Response.ContentType = "application/octet-stream";
        c.Response.ContentLength64 = to - from + 1;
        f.Position = from;
        byte[] buf = new byte[1 << 16];
        for (long left = to - from + 1; left > 0;)
        {
          int n = f.Read(buf, 0, (int)Math.Min(buf.Length, left));
          if (n <= 0) break;
          c.Response.OutputStream.Write(buf, 0, n);
          left -= n;
        }
      }
    }

    static void Send(HttpListenerContext c, int status, string type, byte[] body)
    {
      c.Response.StatusCode = status;
      c.Response.ContentType = type;
      c.Response.ContentLength64 = body.Length;
      c.Response.OutputStream.Write(body, 0, body.Length);
    }
  }
}
