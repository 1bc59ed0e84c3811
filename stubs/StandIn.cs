// A stand-in for the launcher's outside servers, for tests and tries on this machine only. It listens on
// 127.0.0.1 at the port given on its command line and answers POST /check as the invite service would for a
// code it does not know. The invite code is the launcher's licence, so this stand-in refuses every code.
//
//   mono StandIn.exe PORT
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace StandIn
{
  public static class Program
  {
    const string Refusal = "{\"ok\":false,\"reason\":\"unknown\",\"message\":\"This invite code was not accepted.\"}";

    static int Main(string[] args)
    {
      if (args.Length < 1) { Console.Error.WriteLine("usage: StandIn.exe PORT"); return 2; }
      Serve(int.Parse(args[0]));
      Console.WriteLine("stand-in listening on http://127.0.0.1:" + args[0] + "/");
      Thread.Sleep(Timeout.Infinite);
      return 0;
    }

    /// <summary>Starts answering on 127.0.0.1:port in the background; stopping the listener ends it.</summary>
    public static HttpListener Serve(int port)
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
          ThreadPool.QueueUserWorkItem(delegate { Answer(c); });
        }
      }) { IsBackground = true }.Start();
      return listener;
    }

    static void Answer(HttpListenerContext c)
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
        else Send(c, 404, "text/plain", Encoding.UTF8.GetBytes("not here"));
      }
      catch (Exception) { }
      finally { try { c.Response.Close(); } catch (Exception) { } }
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
