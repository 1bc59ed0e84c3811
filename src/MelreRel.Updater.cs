using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace FenteVo
{
    // Brings the game folder up to the newest version. It reads latest.json and the newest manifest, and
    // reuses every piece that is already on the disk (in an installed file or in the cache). It downloads
    // the rest by range and checks every piece against its hash. Each file is put together beside its place
    // as <name>.lbhready, and the files the game runs from are only replaced once the whole set is ready.
    internal class Updater
    {
        /// <summary>
        /// Shared by every Updater and every download thread, so lines written from parallel
        /// workers are never interleaved within one append.
        /// </summary>
        private static readonly object logLock = new object();

        public string Base;
        public string Dir;
        public Action<string> Say = delegate { };
        public Action<long, long> Progress = delegate { };
        public volatile bool Stop;
        public Manifest Newest;
        public string News = "";

        private string Meta;
        private string Cache;
        private long Want;
        private long Got;
        public long Downloaded;
        public long Reused;
        public long Rebuilt;

        public Updater(string baseUrl, string dir)
        {
            // Base always ends with a slash, so Base + name never runs the folder and the file
            // name together.
            Base = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
            Dir = dir;
            Meta = Path.Combine(dir, "_launcher");
            Cache = Path.Combine(Meta, "cache");
        }

        public void Log(string s) { LogTo(Dir, s); }

        // Appends one line to _launcher/launcher.log; a log that cannot be written is ignored.
        public static void LogTo(string dir, string s)
        {
            try {
                string meta = Path.Combine(dir, "_launcher");
                Directory.CreateDirectory(meta);
                lock (logLock) File.AppendAllText(Path.Combine(meta, "launcher.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s + "\r\n");
            } catch { }
        }

        /// <summary>
        /// Tell both logs and shows a line; Say alone only shows it.
        /// </summary>
        private void Tell(string s) { Log(s); Say(s); }

        private string Full(string rel)
        {
            string p = Path.Combine(Dir, rel.Replace('/', Path.DirectorySeparatorChar));
            // The root ends with a separator, so a sibling folder whose name starts the same, such
            // as "Game2" beside "Game", is not taken as inside it. An empty Dir stands for the
            // current folder.
            string root = Path.GetFullPath(Dir.Length == 0 ? "." : Dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Every path from a manifest goes through here, so a "../" or rooted path in it throws
            // instead of reaching outside the folder.
            if (!Path.GetFullPath(p).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new IOException("The manifest names a file outside the game folder: " + rel);
            return p;
        }

        private HttpWebRequest Req(string name)
        {
            HttpWebRequest w = (HttpWebRequest)WebRequest.Create(Base + name);
            w.UserAgent = "MelreRel/" + BuildInfo.LauncherVersion;
            w.Timeout = 30000;             // the answer to asking starts within this
            w.ReadWriteTimeout = 60000;    // and a line that goes quiet for this long is dead, and is asked again
            // With redirects off, a redirect comes back as its own status and is refused by the OK
            // and 206 checks of the callers.
            w.AllowAutoRedirect = false;
            // Range offsets count the pack's bytes as stored, so the body must arrive exactly as
            // stored and not be unpacked on the way.
            w.AutomaticDecompression = DecompressionMethods.None;
            return w;
        }

        public byte[] Get(string name)
        {
            Exception last = null;
            // Four tries, with waits of 0.8, 1.6, 2.4 and 3.2 seconds after them. Stop ends the
            // retries at once. last is set before the throw, because the loop only ends early
            // through the catch.
            for (int tries = 0; tries < 4; tries++) {
                try {
                    HttpWebRequest w = Req(name);
                    // Keeps a cache between here and the server from answering with an older
                    // latest.json or manifest.
                    w.Headers["Cache-Control"] = "no-cache";
                    using (HttpWebResponse r = (HttpWebResponse)w.GetResponse())
                    using (Stream s = r.GetResponseStream())
                    using (MemoryStream ms = new MemoryStream()) {
                        if (r.StatusCode != HttpStatusCode.OK) throw new IOException("The update server answered " + (int)r.StatusCode + ".");
                        s.CopyTo(ms);
                        return ms.ToArray();
                    }
                } catch (Exception e) {
                    last = e;
                    if (Stop) break;
                    Thread.Sleep(800 * (tries + 1));
                }
            }
            throw new IOException("Could not reach the update server (" + last.Message + ")");
        }

        private static void ReadFull(Stream s, byte[] buf, int n)
        {
            int got = 0;
            while (got < n) {
                // Read may return fewer bytes than asked for, so it is repeated. Only 0 means the
                // stream ended, and that is an error here because the exact length is known.
                int k = s.Read(buf, got, n - got);
                if (k <= 0) throw new EndOfStreamException("The download stopped early.");
                got += k;
            }
        }

        internal static string Hash(byte[] b, int n)
        {
            using (SHA256 h = SHA256.Create()) {
                byte[] d = h.ComputeHash(b, 0, n);
                StringBuilder sb = new StringBuilder(32);
                // Only the first 16 of SHA-256's 32 bytes are used, written as 32 lowercase hex
                // digits. The manifest's H values are compared in that same form.
                for (int i = 0; i < 16; i++) sb.Append(d[i].ToString("x2"));
                return sb.ToString();
            }
        }

        // Turns a piece as it came from the pack into its plain bytes: inflated when Z is set, taken as it is
        // otherwise, and then checked against the hash it is supposed to have. A piece that fails gives null
        // and is never kept or used.
        private static byte[] Open(Piece p, byte[] stored)
        {
            byte[] plain = stored;
            if (p.Z) {
                plain = new byte[p.Len];
                try {
                    using (DeflateStream ds = new DeflateStream(new MemoryStream(stored, 0, p.Stored), CompressionMode.Decompress)) {
                        int got = 0;
                        while (got < p.Len) {
                            int k = ds.Read(plain, got, p.Len - got);
                            if (k <= 0) return null;
                            got += k;
                        }
                        // A piece that holds more than Len bytes once inflated is refused, as is
                        // one that holds fewer.
                        if (ds.ReadByte() != -1) return null;
                    }
                } catch (InvalidDataException) {
                    return null;
                }
            } else if (p.Stored != p.Len) {
                return null;
            }
            if (Hash(plain, p.Len) != p.H) return null;
            return plain;
        }

        private string CachePath(string h) { return Path.Combine(Cache, h); }   // where a written-down piece lives

        // A piece that came off the line is written down: if the update stops here, what is spent is not spent
        // again, and the next run does not ask for it. It is checked out of the cache before it is ever used a
        // second time, so a short or corrupted piece is no trouble. Piece by piece, never the whole download in
        // the launcher's memory.
        private void Keep(Piece p, byte[] plain)
        {
            string name = CachePath(p.H);
            string tmp = name + ".part";
            // The piece is written under a .part name and then moved, so the file under the hash
            // name is never one this run left half-written. File.Move does not replace an existing
            // file, hence the delete before it.
            using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                fs.Write(plain, 0, p.Len);
            if (File.Exists(name)) File.Delete(name);
            File.Move(tmp, name);
        }

        //------ looking: the folder, the Latest page, the installed version ------------------------------

        // What the game in this folder is now, so Run knows which bytes are already where.
        private Manifest Installed(Dictionary<string, object> latest)
        {
            string note = Path.Combine(Meta, "installed.json.gz");
            if (File.Exists(note)) {
                try { return Manifest.Parse(File.ReadAllBytes(note)); }
                catch (Exception e) { Log("the note of what is installed could not be read: " + e.Message); }
            }
            // No note, or no good one: a folder unzipped by hand. Look at the last six versions latest.json
            // lists, newest first: the first whose files are nine tenths there by size is taken.
            if (!latest.ContainsKey("versions")) return null;
            object[] all = (object[])latest["versions"];
            // With ten versions listed, i runs from 9 down to 4. A shorter list is looked at
            // whole.
            for (int i = all.Length - 1; i >= Math.Max(0, all.Length - 6); i--) {
                try {
                    Manifest m = Manifest.Parse(Get("manifest_" + Manifest.SafeName(Convert.ToString(all[i])) + ".json.gz"));
                    long have = 0, total = 0;
                    foreach (MFile f in m.Files) {
                        total += f.Size;
                        FileInfo fi = new FileInfo(Full(f.Path));
                        if (fi.Exists && fi.Length == f.Size) have += f.Size;
                    }
                    // Only sizes are compared here. Example: with 1000 MB listed, 900 MB of files
                    // with the right size is enough.
                    if (total > 0 && have * 10 >= total * 9) { Log("this folder looks like version " + m.Version + " (unzipped by hand)"); return m; }
                } catch (IOException) { }
            }
            return null;
        }

        // Is the game running from this folder? Only the game's own processes, and only if their files are in this folder.
        public bool GameRunning()
        {
            try {
                foreach (Process p in Process.GetProcesses()) {
                    try {
                        string name = p.ProcessName;
                        if (!name.StartsWith("Rustfall", StringComparison.OrdinalIgnoreCase)
                            && !name.Equals("TLBH", StringComparison.OrdinalIgnoreCase)) continue;
                        // MainModule can throw for a process this one may not read, such as
                        // another user's. The inner catch passes such a process over.
                        string path = p.MainModule.FileName;
                        string root = Path.GetFullPath(Dir).TrimEnd('\\');
                        // The trailing backslash keeps a folder like "Game2" from matching "Game".
                        if (path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)) return true;
                    } catch { }
                }
            } catch { }
            return false;
        }

        //------ fetching: the downloads themselves ------------------------------------------------------

        // A stretch of one pack asked for in one range request, and the pieces that lie in it.
        private class Span { public int Pack; public long Off, End; public List<Piece> Pieces = new List<Piece>(); public int Tries; }

        // The spans waiting to be downloaded and the state of the connections working on them.
        private class Pool
        {
            public LinkedList<Span> Queue = new LinkedList<Span>();
            public List<HttpWebRequest> Live = new List<HttpWebRequest>();
            /// <summary>
            /// Spans taken and not yet finished, put back or given up. Each span taken lowers it
            /// exactly once.
            /// </summary>
            public int Busy;
            public int Allowed;           // the most connections at once now: only ever lowered
            public volatile Exception Fatal;
            public int Requests;          // spans taken off the queue
            public int TimeOuts;
            public int CutTick;           // when Allowed was last lowered
            public bool WasCut;
            public bool Trouble;          // a request failed since the last one that came through
            public string Line;
        }

        // Groups the pieces to download into spans: pieces of one group that follow each other in one pack,
        // up to 32 MiB a span when Par.Now is 1 and 8 MiB otherwise.
        private static List<Span> Runs(List<KeyValuePair<int, Piece>> need)
        {
            long cap = Par.Now == 1 ? Par.RangeCapOne : Par.RangeCap;
            // Sorting by group, pack and offset puts pieces that lie next to each other in a pack
            // side by side, so they merge into one request.
            need.Sort(delegate(KeyValuePair<int, Piece> a, KeyValuePair<int, Piece> b) {
                int c = a.Key.CompareTo(b.Key);
                if (c != 0) return c;
                c = a.Value.Pack.CompareTo(b.Value.Pack);
                return c != 0 ? c : a.Value.Off.CompareTo(b.Value.Off);
            });
            List<Span> runs = new List<Span>();
            Span cur = null;
            int group = 0;
            foreach (KeyValuePair<int, Piece> kv in need) {
                Piece p = kv.Value;
                // The cap is checked before a piece is added, so a span can pass it by one piece.
                // Example: with an 8 MiB cap and 5 MiB pieces, a span holds 10 MiB.
                if (cur == null || kv.Key != group || p.Pack != cur.Pack || p.Off != cur.End || cur.End - cur.Off >= cap) {
                    cur = new Span();
                    cur.Pack = p.Pack;
                    cur.Off = p.Off;
                    cur.End = p.Off;
                    group = kv.Key;
                    runs.Add(cur);
                }
                cur.Pieces.Add(p);
                cur.End += p.Stored;
            }
            return runs;
        }

        private void Fetch(Manifest m, List<Span> runs, string line)
        {
            if (runs.Count == 0) return;
            Directory.CreateDirectory(Cache);
            Pool q = new Pool();
            q.Line = line;
            foreach (Span r in runs) q.Queue.AddLast(r);
            // There are never more workers than spans, and always at least one.
            int max = Math.Max(1, Math.Min(Par.Now, runs.Count));
            q.Allowed = max;
            List<Thread> ts = new List<Thread>();
            for (int t = 0; t < max; t++) {
                int me = t;
                Thread th = new Thread(delegate() { Pull(m, q, me); });
                // Background threads do not keep the process alive if it ends while they wait on
                // the network.
                th.IsBackground = true;
                th.Name = "download " + (t + 1);
                th.Start();
                ts.Add(th);
            }
            // While the workers run, progress is reported; on Stop or a fatal error the live requests are aborted.
            foreach (Thread th in ts)
                while (!th.Join(100)) { Progress(Interlocked.Read(ref Got), Want); if (Stop || q.Fatal != null) lock (q) { foreach (HttpWebRequest w in q.Live) { try { w.Abort(); } catch { } } Monitor.PulseAll(q); } }
            Progress(Interlocked.Read(ref Got), Want);
            if (Stop) throw new OperationCanceledException();
            if (q.Fatal != null) throw new IOException("The download keeps failing (" + q.Fatal.Message + "). Check your connection and try again: what is already here is kept.");
            Log("downloaded " + runs.Count + " range(s) in " + q.Requests + " request(s), " + max + " connection(s)" + (q.Allowed < max ? " (" + q.Allowed + " at the end)" : ""));
        }

        // One worker: takes a span off the queue, asks for it, checks and keeps every piece, and on trouble
        // puts what is left back at the front. It stops when nothing is waiting and nothing is in flight, or
        // when its number is no longer within Allowed.
        private void Pull(Manifest m, Pool q, int me)
        {
            for (;;) {
                Span r = null;
                lock (q) {
                    // Stop is never pulsed, so the wait below is timed to notice it within 200 ms.
                    // A worker whose number is not below Allowed leaves, so a cut retires the
                    // highest-numbered workers first.
                    while (!Stop && q.Fatal == null && me < q.Allowed) {
                        if (q.Queue.Count > 0) { r = q.Queue.First.Value; q.Queue.RemoveFirst(); q.Busy++; q.Requests++; break; }
                        // Nothing is queued and nothing is in flight, so all is done. While a span
                        // is in flight it may still be put back, so idle workers keep waiting.
                        if (q.Busy == 0) { Monitor.PulseAll(q); break; }
                        Monitor.Wait(q, 200);
                    }
                }
                if (r == null) break;
                int done = 0;
                Exception err = null;
                HttpWebRequest rq = null;
                try {
                    rq = Req(m.Packs[r.Pack]);
                    // AddRange's end is inclusive: Off 100 and End 200 ask for bytes 100 to 199,
                    // the span's 100 bytes.
                    rq.AddRange(r.Off, r.End - 1);
                    lock (q) q.Live.Add(rq);
                    using (HttpWebResponse resp = (HttpWebResponse)rq.GetResponse())
                    using (Stream s = resp.GetResponseStream()) {
                        try {
                            // Only 206 means the body starts at Off. A 200 would carry the pack
                            // from its first byte and would not line up with the pieces.
                            if (resp.StatusCode != HttpStatusCode.PartialContent) throw new IOException("The update server answered " + (int)resp.StatusCode + ".");
                            foreach (Piece p in r.Pieces) {
                                if (Stop) throw new OperationCanceledException();
                                byte[] stored = new byte[p.Stored];
                                ReadFull(s, stored, p.Stored);
                                byte[] plain = Open(p, stored);
                                if (plain == null) throw new IOException("A downloaded piece did not check out.");
                                Keep(p, plain);
                                done++;
                                Interlocked.Add(ref Downloaded, p.Stored);
                                Interlocked.Add(ref Got, p.Stored);
                            }
                        } catch (Exception) { try { rq.Abort(); } catch { } throw; }
                    }
                } catch (Exception e) { err = e; }
                bool warn = false, dead;
                lock (q) { if (rq != null) q.Live.Remove(rq); dead = Stop || q.Fatal != null || err is OperationCanceledException;
                          // A span that failed keeps Busy raised until it is back on the queue.
                          // Otherwise another worker could see an empty queue with nothing in
                          // flight and quit too soon.
                          if (err == null || dead) { q.Busy--; Monitor.PulseAll(q); }
                          if (err == null) { q.TimeOuts = 0; warn = q.Trouble; q.Trouble = false; } }
                if (err == null) { if (warn) Say(q.Line); continue; }   // the first span after trouble puts the download's line back in the window
                if (dead) return;   // Stop, or a fatal error in another request: nothing more is owed
                if (done > 0) r.Tries = 1; else r.Tries++;              // a span that brought some good pieces starts counting again
                int answered = Answered(err);
                bool timedout = TimedOut(err);
                bool held = false;
                int cutTo = 0;
                lock (q) {                                              // 429, 503 or three time-outs in a row halve the connections
                    q.Trouble = true;
                    bool cut = answered == 429 || answered == 503 || (timedout && ++q.TimeOuts >= 3);
                    int now = Environment.TickCount;                    // never more than one cut per ten seconds, and never below one connection
                    // Halving rounds up: 8 becomes 4, 2 and then 1, and 5 becomes 3. The first cut
                    // may come at any time.
                    if (cut && q.Allowed > 1 && (!q.WasCut || now - q.CutTick > 10000)) { q.Allowed = (q.Allowed + 1) / 2; q.WasCut = true; q.CutTick = now; q.TimeOuts = 0; cutTo = q.Allowed; }
                    // Eight tries in a row without one good piece end the whole download. Busy is
                    // lowered here because this span is not put back.
                    if (r.Tries >= Par.Tries) { q.Fatal = err; q.Busy--; held = true; Monitor.PulseAll(q); }
                }
                Log("download trouble (try " + r.Tries + ", connection " + (me + 1) + "): " + err.Message);
                if (cutTo > 0) Log("the server is busy (" + (answered != 0 ? "it answered " + answered : "time-outs") + "): going on with " + cutTo + " connection(s)");
                if (held) return;
                Say("The connection dropped. Trying again...");
                // There are 10 × Tries waits of 200 ms: 2 s after the first try and 14 s after the
                // seventh. Stop and Fatal are seen within 200 ms.
                for (int wait = 0; wait < 10 * r.Tries && !Stop && q.Fatal == null; wait++) Thread.Sleep(200);   // longer after every try
                r.Pieces.RemoveRange(0, done);     // the pieces that came in are kept: the line continues from there, and they are never asked for twice
                // End stays as it was. The remaining pieces are back to back, so the rest of the
                // span is still one range starting at its first piece.
                lock (q) { if (r.Pieces.Count > 0) { r.Off = r.Pieces[0].Off; q.Queue.AddFirst(r); } q.Busy--; Monitor.PulseAll(q); }
            }
        }

        // Did the request time out? A WebException with status Timeout, or a socket error TimedOut, anywhere
        // on the chain of inner exceptions.
        private static bool TimedOut(Exception e)
        {
            for (Exception x = e; x != null; x = x.InnerException) {
                WebException w = x as WebException;
                if (w != null && w.Status == WebExceptionStatus.Timeout) return true;
                System.Net.Sockets.SocketException s = x as System.Net.Sockets.SocketException;
                if (s != null && s.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut) return true;
            }
            return false;
        }

        // The HTTP status a failed request was answered with, or 0 if there was no answer: 429 (too many at
        // once) and 503 (come back later) are taken as the server asking for fewer connections.
        private static int Answered(Exception e)
        {
            WebException w = e as WebException;
            if (w == null) return 0;
            HttpWebResponse r = w.Response as HttpWebResponse;
            if (r == null) return 0;
            int code = (int)r.StatusCode;
            // The error response is closed so its connection is given back.
            try { r.Close(); } catch { }
            return code;
        }

        // Checks a file on disk piece by piece against the hashes of the manifest.
        private bool Whole(MFile f, string end = "")
        {
            string p = Full(f.Path) + end;
            FileInfo fi = new FileInfo(p);
            if (!fi.Exists || fi.Length != f.Size) return false;
            // This is 4 MiB, and a piece's Len must not be larger than this buffer.
            byte[] buf = new byte[1 << 22];
            long got = 0;
            int shown = Environment.TickCount;
            string name = Path.GetFileName(f.Path);
            using (FileStream fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan)) {
                foreach (Piece pc in f.Pieces) {
                    if (Stop) throw new OperationCanceledException();
                    got += pc.Len;
                    // Progress is shown only for files over 64 MiB, and at most every 250 ms.
                    if (f.Size > 1 << 26 && Environment.TickCount - shown > 250) { shown = Environment.TickCount; Say("Checking " + name + ": " + got * 100 / f.Size + "%"); }
                    ReadFull(fs, buf, pc.Len);
                    if (Hash(buf, pc.Len) != pc.H) return false;
                }
            }
            return true;
        }

        // Two files are full of the same bytes: the same pieces in the same order (and so the same size).
        private static bool SamePieces(MFile a, MFile b)
        {
            // before is null for a file the installed version does not have, or when nothing
            // installed is known.
            if (a == null || b == null || a.Size != b.Size || a.Pieces.Count != b.Pieces.Count) return false;
            for (int i = 0; i < a.Pieces.Count; i++) if (a.Pieces[i].H != b.Pieces[i].H) return false;
            return true;
        }

        //------ the run: checks, what is on disk, the jobs ----------------------------------------------

        public void Run(bool verifyAll)
        {
            Directory.CreateDirectory(Dir);
            Log("---- launcher " + BuildInfo.LauncherVersion + (verifyAll ? ", checking every file" : "") + "; folder " + Dir);
            Tell("Checking for updates...");

            JavaScriptSerializer js = new JavaScriptSerializer();
            Dictionary<string, object> latest = (Dictionary<string, object>)js.DeserializeObject(Encoding.UTF8.GetString(Get("latest.json")));
            if (latest.ContainsKey("news") && latest["news"] is string) {
                StringBuilder sb = new StringBuilder();
                // News is cut to 240 characters. Control characters, line breaks among them,
                // become spaces, so it stays on one line.
                foreach (char c in (string)latest["news"]) { if (sb.Length >= 240) break; sb.Append(char.IsControl(c) ? ' ' : c); }
                News = sb.ToString().Trim();
            }
            // This launcher's own number is the one it also sends as its user agent and writes to
            // the log.
            if (latest.ContainsKey("min_launcher") && Convert.ToInt32(latest["min_launcher"]) > BuildInfo.LauncherVersion)
                throw new IOException("This launcher is too old for the newest version. Get the new launcher from thefentevo.com.");

            // The newest manifest: every file the game is, cut into pieces.
            byte[] raw = Get(Manifest.SafeName(Convert.ToString(latest["manifest"])));
            Manifest m = Manifest.Parse(raw);
            Newest = m;
            Manifest cur = Installed(latest);

            // What this folder already has on disk: for every piece of an installed file whose size is right,
            // the file and offset it lies at. A piece is only taken from there after its hash is checked.
            Dictionary<string, Src> know = new Dictionary<string, Src>();
            if (cur != null) {
                foreach (MFile f in cur.Files) {
                    FileInfo fi = new FileInfo(Full(f.Path));
                    if (fi.Exists && fi.Length == f.Size) {
                        long o = 0;
                        // Offsets add up plain lengths, so they are positions in the file on disk.
                        // Where several files hold the same piece, the first one seen is used.
                        foreach (Piece p in f.Pieces) { if (!know.ContainsKey(p.H)) { Src s = new Src(); s.File = f.Path; s.Off = o; know[p.H] = s; }; o += p.Len; }
                    }
                }
            }
            List<MFile> todo = new List<MFile>();
            long total = 0, grand = 0;
            foreach (MFile f in m.Files) grand += f.Size;
            foreach (MFile f in m.Files) {
                if (Stop) throw new OperationCanceledException();
                FileInfo fi = new FileInfo(Full(f.Path));
                MFile before = null;
                if (cur != null) cur.ByPath.TryGetValue(f.Path, out before);
                bool ok;
                if (!fi.Exists || fi.Length != f.Size) ok = false;   // missing or the wrong size: made anew below
                else if (!verifyAll && SamePieces(before, f)) ok = true;   // an ordinary start's unchanged file: size and pieces agree, trusted as such
                else { Say("Checking " + Path.GetFileName(f.Path) + "..."); ok = Whole(f); total += f.Size; if (verifyAll) Progress(total, grand); }   // each piece must have the hash the manifest gives
                if (!ok) {
                    string tmp = Full(f.Path) + ".lbhready";     // a .lbhready with the manifest's hashes was made by an earlier run: put in place at the end
                    FileInfo done = new FileInfo(tmp);
                    if (done.Exists && !Whole(f, ".lbhready")) File.Delete(tmp);   // a job made for another version, or of the wrong length, is thrown away
                    todo.Add(f);
                }
            }
            // Finish runs even when nothing has to be made. A folder whose version was only
            // guessed gets its note, files the new version dropped are removed, and the cache is
            // emptied.
            if (todo.Count == 0) {
                Finish(m, cur, raw, todo);
                Tell(cur != null && cur.Version == m.Version || verifyAll ? "Up to date: Alpha " + m.Version + "." : "Ready: Alpha " + m.Version + ".");
                return;
            }
            // This is only asked when something must be replaced, and before anything is
            // downloaded.
            if (GameRunning()) throw new IOException("The game is running. Close it, then start the launcher again to update.");

            // --- what has to be downloaded: every piece of a file to make that is neither on disk nor in
            //     the cache, grouped by file when Par.Now is 1. -------------------------------------------
            Dictionary<string, int> fileOfDl = new Dictionary<string, int>();
            HashSet<string> asked = new HashSet<string>();
            long need = 0;
            Want = 0;
            Got = 0;
            List<KeyValuePair<int, Piece>> getAll = new List<KeyValuePair<int, Piece>>();   // the group it is downloaded in, then the piece
            string lastGotFile = "";
            int getCount = 0;
            for (int fi = 0; fi < todo.Count; fi++) {
                MFile f = todo[fi];
                if (File.Exists(Full(f.Path) + ".lbhready")) continue;   // made by an earlier run: nothing needed here
                need += f.Size;
                bool shown = false;
                foreach (Piece p in f.Pieces) {
                    if (know.ContainsKey(p.H)) continue;   // the game folder already has it, or an old file of it does
                    fileOfDl[p.H] = fi;
                    // asked makes a piece shared by several files be downloaded only once.
                    if (asked.Add(p.H) && !File.Exists(CachePath(p.H))) {   // written down last run: used, not downloaded again
                        Want += p.Stored;
                        getAll.Add(new KeyValuePair<int, Piece>(Par.Now == 1 ? fi : 0, p));
                        shown = true;
                    }
                }
                if (shown) { getCount++; lastGotFile = Path.GetFileName(f.Path); }
            }

            // The most room taken at once: the files made so far, plus the downloaded pieces of the files
            // still to come, going through the files in order.
            long worstPeak = need;
            {
                long[] live = new long[todo.Count];
                long lv = 0, pk = 0;
                foreach (KeyValuePair<int, Piece> kv in getAll) { live[fileOfDl[kv.Value.H]] += kv.Value.Len; lv += kv.Value.Len; }
                // A made file stays as .lbhready until Finish, so pk only grows, while a file's
                // downloaded pieces leave the cache once it is made. Example: A is 100 MB with 30
                // MB downloaded, then B is 50 MB with 20 MB. The peaks are 100 + 50 = 150 and then
                // 150 + 20 = 170, so 170 MB.
                for (int fj = 0; fj < todo.Count; fj++)
                    if (!File.Exists(Full(todo[fj].Path) + ".lbhready")) { pk += todo[fj].Size; if (pk + lv > worstPeak) worstPeak = pk + lv; lv -= live[fj]; }
            }

            // Asked before anything is downloaded: the worst case above and 256 MiB to spare.
            long room = worstPeak + (256 << 20);
            long free = -1;
            try {
                DriveInfo di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Dir)));
                free = di.AvailableFreeSpace;
                if (free < room) throw new IOException("Not enough room on drive " + di.Name + " The update needs " + Mb(room) + " free while it works; there is " + Mb(free) + ".");
            } catch (ArgumentException) { }
            Tell((cur == null ? "Installing Alpha " : "Updating to Alpha ") + m.Version + ": " + Mb(Want) + " to download.");
            Progress(0, Want);
            if (getAll.Count > 0) {
                string line = "Downloading " + (getCount == 1 ? lastGotFile : getCount + " files") + "...";
                Say(line);
                Fetch(m, Runs(getAll), line);
            }

            // --- put together: a file's pieces in order, each one out of the cache or out of a file on disk,
            //     checked by its hash, and downloaded on the spot if neither has it. The result goes beside
            //     the game's file as <name>.lbhready; the files the game runs from are not touched yet.
            byte[] buf = new byte[1 << 22];
            int fidx = -1;
            foreach (MFile f in todo) {
                fidx++;
                // .lbhnew holds a file while it is written. It becomes .lbhready only once
                // complete and of the right size, so a .lbhready found later is whole.
                string outPath = Full(f.Path), tmp = outPath + ".lbhnew", fin = outPath + ".lbhready";
                // A .lbhready left by an earlier run is already complete and is used as it is.
                if (!File.Exists(fin)) {
                    string shortN = Path.GetFileName(f.Path);
                    long made = 0;
                    int shown = Environment.TickCount;
                    Say("Putting together " + shortN + "...");
                    Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                    Dictionary<string, FileStream> open = new Dictionary<string, FileStream>();   // one open stream per file the pieces are read from
                    try {
                        using (FileStream o = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20)) {
                            foreach (Piece p in f.Pieces) {
                                if (Stop) throw new OperationCanceledException();
                                byte[] plain = null;
                                string cp = CachePath(p.H);
                                if (File.Exists(cp)) {                       // a piece that was downloaded: checked and used instead of asked for again
                                    byte[] b = File.ReadAllBytes(cp);
                                    if (b.Length == p.Len && Hash(b, p.Len) == p.H) plain = b;
                                }
                                Src d;
                                if (plain == null && know.TryGetValue(p.H, out d)) { // or a copy in a file already on disk
                                    try {
                                        FileStream s;
                                        // The sources are files already on disk, which stay
                                        // untouched until Finish, so their offsets still hold.
                                        if (!open.TryGetValue(d.File, out s)) { s = new FileStream(Full(d.File), FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20); open[d.File] = s; }
                                        s.Position = d.Off;
                                        ReadFull(s, buf, p.Len);
                                        // plain may be buf itself. It is written out before the
                                        // next piece reads into buf.
                                        if (Hash(buf, p.Len) == p.H) { plain = buf; Reused += p.Len; }
                                    } catch (IOException) { }
                                }
                                if (plain == null) {         // still not there: downloaded on its own
                                    List<KeyValuePair<int, Piece>> one = new List<KeyValuePair<int, Piece>>();
                                    one.Add(new KeyValuePair<int, Piece>(0, p));
                                    Directory.CreateDirectory(Cache);
                                    if (File.Exists(cp)) File.Delete(cp);    // a cached copy that did not check out
                                    // Want grows so that the progress total includes this piece.
                                    Want += p.Stored;
                                    Fetch(m, Runs(one), "Putting together " + shortN + "...");
                                    plain = File.ReadAllBytes(cp);           // Pull only keeps a piece that checked out
                                }
                                o.Write(plain, 0, p.Len);
                                made += p.Len;
                                if (f.Size > 1 << 26 && Environment.TickCount - shown > 250) { shown = Environment.TickCount; Say("Putting together " + shortN + ": " + made * 100 / f.Size + "% (" + Mb(made) + " of " + Mb(f.Size) + ")"); }
                            }
                        }
                    } finally { foreach (FileStream s in open.Values) s.Dispose(); }
                    if (new FileInfo(tmp).Length != f.Size) throw new IOException("A file did not come out the right size: " + f.Path);
                    if (File.Exists(fin)) File.Delete(fin);      // the last (superseded) job's result, if there is one
                    File.Move(tmp, fin);
                    Rebuilt++;
                    foreach (Piece p in f.Pieces) {              // and the pieces written down for this file are spent: this file is kept instead
                        int w;
                        // A piece shared by several files is deleted only after the last of them
                        // is made.
                        if (asked.Contains(p.H) && fileOfDl.TryGetValue(p.H, out w) && w == fidx) { try { File.Delete(CachePath(p.H)); } catch (IOException) { } }
                    }
                }
            }

            // --- everything is ready: put it in place. ------------------------------------------------
            Finish(m, cur, raw, todo);
            Log("DONE version " + m.Version + "; downloaded " + Downloaded + " bytes; reused " + Reused + " bytes from disk; files made anew " + Rebuilt);
            Tell("Ready: Alpha " + m.Version + ".");
        }

        // Moves every .lbhready over its file, removes the files the new version no longer has, writes the
        // new manifest down as the installed one, and empties the cache.
        private void Finish(Manifest nw, Manifest old, byte[] newestRaw, List<MFile> todo)
        {
            if (todo.Count > 0) Say("Finishing...");
            // Files are only swapped in after all are made, because making them reads pieces from
            // the old files.
            foreach (MFile f in todo) {                          // retried for a while in case the file is still in use
                string p = Full(f.Path), tmp = p + ".lbhready";
                for (int tries = 0;; tries++) {
                    try {
                        // The read-only flag is cleared so Delete works, and File.Move does not
                        // overwrite. If the run stops between the two, the next run finds the file
                        // missing and its .lbhready of the right size, and only moves it.
                        if (File.Exists(p)) { File.SetAttributes(p, FileAttributes.Normal); File.Delete(p); }
                        File.Move(tmp, p);
                        break;
                    } catch (Exception e) { if (!(e is IOException || e is UnauthorizedAccessException)) throw; if (tries >= 10) throw new IOException("Could not replace " + f.Path + " (" + e.Message + "). Close the game and try again."); Thread.Sleep(500); }
                }
            }
            if (old != null) {
                foreach (MFile f in old.Files) {
                    if (!nw.ByPath.ContainsKey(f.Path)) { try { File.Delete(Full(f.Path)); Log("removed " + f.Path + " (no longer part of the game)"); } catch { } }
                }
            }
            // The note is written only after every file is in place, and it is swapped in through
            // a .part file.
            Directory.CreateDirectory(Meta);
            string note = Path.Combine(Meta, "installed.json.gz");
            File.WriteAllBytes(note + ".part", newestRaw);
            if (File.Exists(note)) File.Delete(note);
            File.Move(note + ".part", note);
            // A cache that cannot be removed is left behind; its pieces are still checked by hash
            // before any use.
            try { if (Directory.Exists(Cache)) Directory.Delete(Cache, true); } catch { }
        }

        /// <summary>
        /// 1,610,612,736 bytes shows as "1.50 GB", and 5,242,880 bytes shows as "5 MB".
        /// </summary>
        public static string Mb(long b) { return b >= 1L << 30 ? (b / 1073741824.0).ToString("0.00") + " GB" : (b / 1048576.0).ToString("0") + " MB"; }
    }
}
