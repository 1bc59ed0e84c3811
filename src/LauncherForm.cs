/*
 * The launcher window checks the player's invite code, picks a game folder, brings the game files
 * up to date and then lets the player start the game. Begin does this work on a background thread.
 * WayIn supplies an invite-code result, asking through a dialog on the UI thread when needed, and
 * an Updater does the download. The Updater's Say and Progress callbacks post changes to the
 * status fields back to the UI thread through Ui, and Draw paints the window from those fields.
 * When the worker ends, one last UI step decides whether Play is offered. It can also start a
 * three-second auto-play countdown, driven by the auto-play setting kept in a small file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace FenteVo
{
  class LauncherForm : ArtForm
  {
    /// <summary>
    /// Draw moves play and auto down the window on every paint, so their Y values set here are only
    /// a starting point.
    /// </summary>
    Zone play, verify, folder, change, auto, move;

    /// <summary>
    /// autoPlay is the saved tick-box state. plainRun is true only for a Begin(false) run, so
    /// "Check my files" never starts the game by itself.
    /// </summary>
    bool autoPlay, plainRun;
    /// <summary>
    /// Seconds left in the countdown. Zero means no countdown is running, which is how AutoToggle
    /// tells whether there is one to cancel.
    /// </summary>
    int autoLeft;
    Timer autoTimer;
    static string AutoFile
    {
      // The -autofile path when one was given, otherwise autoplay.txt in the launcher's
      // LocalApplicationData folder.
      get { return Gate.AutoFileOver != null ? Gate.AutoFileOver : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenteVoLauncher", "autoplay.txt"); }
    }
    /// <summary>
    /// Only "1" after trimming turns auto play on. A missing file, any other text or a read error
    /// all mean off.
    /// </summary>
    static bool AutoLoad() { try { return File.Exists(AutoFile) && File.ReadAllText(AutoFile).Trim() == "1"; } catch (Exception) { return false; } }
    /// <summary>
    /// Write errors are swallowed, so the new setting then holds only until the launcher closes.
    /// </summary>
    void AutoSave() { try { Directory.CreateDirectory(Path.GetDirectoryName(AutoFile)); File.WriteAllText(AutoFile, autoPlay ? "1" : "0"); } catch (Exception) { } }
    void AutoStop()
    {
      // Stopping, disposing and nulling lets this run any number of times. Every path that starts
      // a timer calls it first, so at most one timer ticks.
      if (autoTimer != null) { autoTimer.Stop(); autoTimer.Dispose(); autoTimer = null; }
      autoLeft = 0;
    }
    /// <summary>
    /// Ticking the box does not start a countdown; only the end of a plain run does. Unticking
    /// during a countdown cancels it and puts back the ready text.
    /// </summary>
    void AutoToggle() { autoPlay = !autoPlay; AutoSave(); if (!autoPlay && autoLeft > 0) { AutoStop(); amount = "Ready to play"; } Invalidate(); }
    void AutoCount()
    {
      AutoStop();
      // The ticks bring autoLeft to 2, then 1, then 0, so Play runs on the third tick, about three
      // seconds after the call.
      autoLeft = 3;
      amount = "Starting the game in 3... (untick the box to stay here)";
      autoTimer = new Timer();
      autoTimer.Interval = 1000;
      autoTimer.Tick += delegate
      {
        // Each tick checks again: unticking, or a new Begin (which clears ready), ends the
        // countdown.
        if (!autoPlay || !ready) { AutoStop(); return; }
        autoLeft--;
        if (autoLeft <= 0) { AutoStop(); Play(); return; }
        amount = "Starting the game in " + autoLeft + "... (untick the box to stay here)";
        Invalidate();
      };
      autoTimer.Start();
    }
    /// <summary>
    /// Builds the speed and time-left text added after the download amount. It uses progress
    /// samples from about the last six seconds and runs on the UI thread inside the Progress
    /// callback.
    /// </summary>
    string Rate(long got, long want)
    {
      int now = Environment.TickCount;
      if (rateSeen.Count > 0 && got < rateSeen[rateSeen.Count - 1].Value) rateSeen.Clear(); // a new file started
      rateSeen.Add(new KeyValuePair<int, long>(now, got));
      while (rateSeen.Count > 2 && now - rateSeen[0].Key > 6000) rateSeen.RemoveAt(0);
      int ms = now - rateSeen[0].Key;
      if (ms < 1500 || got >= want) return "";   // too little time to have an opinion
      // Example: the oldest sample is 2000 ms old at 10 MB and 30 MB has arrived now, so the rate
      // is 20 MB × 1000 / 2000 = 10 MB/s. With 300 MB wanted, 270 MB remains, 27 s, shown as
      // "about a minute left".
      double rate = (got - rateSeen[0].Value) * 1000.0 / ms;
      // Below 1 KiB/s no time estimate is shown.
      if (rate < 1024) return "   stalled: waiting for the connection";
      double left = (want - got) / rate;
      // Example: 600 s left gives "about 10 min left"; 5400 s gives "about 1.5 h left".
      string when = left < 90 ? "about a minute left" : left < 3600 ? "about " + (int)Math.Round(left / 60) + " min left" : "about " + (left / 3600).ToString("0.0") + " h left";
      return "   " + (rate / (1024.0 * 1024.0)).ToString("0.0") + " MB/s   " + when;
    }

    string baseUrl, dir; // the build when given on the command line; the game folder
    bool ready;
    /// <summary>
    /// chooseFolder is called once, on the UI thread, the first time a good code arrives with no
    /// folder. changeFolder is set after construction and may be null.
    /// </summary>
    Func<IWin32Window, string> chooseFolder;
    public Func<IWin32Window, string, string> changeFolder;
    /// <summary>
    /// Set when the folder changes away from one that held TLBH.exe, so the footer can say the old
    /// copy may be deleted.
    /// </summary>
    string movedFrom;
    string status = "Starting...", version = "", amount = "", percent = "", news = "";
    readonly List<KeyValuePair<int, long>> rateSeen = new List<KeyValuePair<int, long>>(); // when each progress report came in, and how far along it was then
    /// <summary>
    /// Draws the status line in the warning colour.
    /// </summary>
    bool trouble;
    float filled;     // 0..1
    int barKind;      // 0 applying an update, 1 checking, 2 done: picks the colours
    int lastTick;     // so the window spends no more than about ten screens a second on progress
    System.Threading.Thread worker;
    Updater up;       // the running attempt; the window closes with a gentler Stop
    System.Drawing.Bitmap logoNow; // the logo, already the size it is drawn at, rebuilt only when the window is rescaled

    public LauncherForm(string baseUrl, string dir, Func<IWin32Window, string> chooseFolder)
    {
      this.baseUrl = baseUrl;
      this.dir = dir;
      this.chooseFolder = chooseFolder;
      Logical(760, 538);
      FormBorderStyle = FormBorderStyle.FixedSingle;
      Veil = 70;

      // Play stays disabled until a run finishes or falls back to the files already on disk.
      play = Add("PLAY", 0, 240, 378, 280, 72, 30, delegate { Play(); });
      play.Enabled = false;
      autoPlay = AutoLoad();
      auto = AddLink("Auto play when up to date", 392, 462, 1, delegate { AutoToggle(); });
      auto.PadLeft = 24;
      verify = AddLink("Check my files", 42, 494, 0, delegate { if (Idle()) Begin(true); });
      change = AddLink("Change invite code", 262, 494, 1, delegate { ChangeCode(); });
      move = AddLink("Change game folder", 500, 494, 1, delegate { ChangeFolder(); });
      move.Enabled = false;
      folder = AddLink("Open game folder", 718, 494, 2, delegate
      {
        try { if (this.dir != null) System.Diagnostics.Process.Start("explorer.exe", "\"" + this.dir + "\""); }
        catch (Exception) { }
      });
      // The folder link works only when a folder is known. The other links wait for the first run
      // to end.
      verify.Enabled = false; change.Enabled = false; folder.Enabled = dir != null;

      string v = Gate.HaveVersion(dir);
      if (v.Length > 0) version = "Alpha " + v;
      // The first run starts on Shown, once the window handle exists, because the worker posts to
      // the window with BeginInvoke and Invoke.
      Shown += delegate { Begin(false); };
      // Closing cancels the countdown and asks the running updater to stop. The worker is a
      // background thread, so it does not keep the process alive.
      FormClosing += delegate { AutoStop(); if (up != null) up.Stop = true; };
    }

    /// <summary>
    /// True once a run is ready or no worker thread is alive. Actions that would start another run
    /// check this first.
    /// </summary>
    bool Idle() { return ready || worker == null || !worker.IsAlive; }

    void Ui(Action a)
    {
      // BeginInvoke queues the change without waiting, so the worker never blocks here. Once the
      // window is closing or gone, the call is skipped or its error swallowed.
      try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); }
      catch (Exception) { }
    }

    protected override void Draw(Graphics g)
    {
      bool posted = news.Length > 0;
      float lift = posted ? 0 : 20;    // the emblem sits higher when there is another line below it
      RectangleF lr = R(236, 8 + lift, 288, 164);
      // The logo is drawn once at the size it is shown at. Where it already has that size it is drawn pixel for pixel.
      int lw = (int)lr.Width, lh = (int)lr.Height;
      System.Drawing.Image logo = Look.LogoFor(lw);
      if (logo != null)
      {
        // The cached logo is rebuilt only when the drawn width changes. Otherwise every paint
        // reuses it unscaled.
        if (logoNow == null || logoNow.Width != lw)
        {
          if (logoNow != null) logoNow.Dispose();
          logoNow = new System.Drawing.Bitmap(lw, lh, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
          using (Graphics ng = Graphics.FromImage(logoNow))
          {
            // When the source image already matches the target size, nearest-neighbour copying
            // keeps its pixels sharp; any other size gets bicubic smoothing.
            bool exact = logo.Width == lw && logo.Height == lh;
            ng.InterpolationMode = exact ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
            ng.PixelOffsetMode = exact ? PixelOffsetMode.Half : PixelOffsetMode.HighQuality;
            ng.DrawImage(logo, new System.Drawing.Rectangle(0, 0, lw, lh), 0, 0, logo.Width, logo.Height, GraphicsUnit.Pixel);
          }
        }
        g.DrawImageUnscaled(logoNow, (int)lr.X, (int)lr.Y);
      }
      else
        Look.Text(g, "The FenteVo", Look.Head(34), Look.Gold, R(40, 60 + lift, 680, 60), StringAlignment.Center, false);

      float cy = 182 + lift;
      float ch = posted ? 170 : 124;     // a bigger card when there are words to show
      Look.Card(g, R(40, cy, 680, ch));
      Look.Text(g, status, Look.Body(15), trouble ? Look.Warn : Look.Cream, R(62, cy + 14, 500, 42), StringAlignment.Near, true);
      Look.Text(g, version, Look.Head(16), Look.Gold, R(540, cy + 14, 158, 24), StringAlignment.Far, false);

      // The progress bar, then the line under it.
      RectangleF a = R(62, cy + 62, 636, 20);
      Look.Fill(g, a, 10 * S, Color.FromArgb(255, 7, 13, 36));
      if (filled > 0.001f)
      {
        // The fill is never narrower than the bar is tall, so a small fraction still shows a whole
        // rounded end. At 1%, 6.36 wide becomes 20 wide, in the units of R.
        float w = Math.Max(a.Height, a.Width * Math.Min(1f, filled));
        // Gold while updating, cyan while checking, green when done.
        Color hi = barKind == 0 ? Color.FromArgb(255, 226, 110) : barKind == 1 ? Color.FromArgb(130, 225, 238) : Color.FromArgb(160, 238, 140);
        Color lo = barKind == 0 ? Color.FromArgb(255, 176, 0) : barKind == 1 ? Color.FromArgb(40, 160, 184) : Color.FromArgb(70, 180, 70);
        Look.Fill(g, new RectangleF(a.X, a.Y, w, a.Height), 10 * S, hi, lo);
      }
      Look.Line(g, a, 10 * S, Color.FromArgb(255, Look.Row), 1.5f * S);
      Look.Text(g, amount, Look.Body(12.5f), Look.Dim, R(62, cy + 88, 480, 20), StringAlignment.Near, false);
      Look.Text(g, percent, Look.BodyBold(12.5f), Look.Dim, R(578, cy + 88, 120, 20), StringAlignment.Far, false);
      if (posted)
      {
        using (Pen p = new Pen(Color.FromArgb(70, Look.Sky), Math.Max(1, S))) g.DrawLine(p, 62 * S, (cy + 114) * S, 698 * S, (cy + 114) * S);
        Look.Text(g, "WHAT'S NEW", Look.BodyBold(11), Look.Gold, R(62, cy + 122, 100, 16), StringAlignment.Near, false);
        Look.Text(g, news, Look.Body(12.5f), Look.Cream, R(152, cy + 120, 546, 38), StringAlignment.Near, true);
      }

      play.Y = cy + ch + 26;     // the button always sits just under the card, however tall it is
      // Where the game goes, shown rather than asked.
      if (dir != null)
        using (StringFormat sf = new StringFormat(StringFormat.GenericTypographic))
        using (var foot = new SolidBrush(Color.FromArgb(170, Look.Dim)))
        {
          sf.Alignment = StringAlignment.Center;
          sf.Trimming = StringTrimming.EllipsisPath;
          sf.FormatFlags |= StringFormatFlags.NoWrap;
          g.DrawString("Game folder: " + dir + (movedFrom != null ? "   (the old copy in " + movedFrom + " can be deleted)" : ""),
            Look.Body(11f), foot, R(42, 512, 676, 16), sf);
        }

      // The tick box sits just left of the link, centred on it.
      auto.Y = play.Y + 72 + 12;
      {
        Font f = Look.Body(auto.FontPx);
        SizeF tw = g.MeasureString(auto.Text, f, 4000, StringFormat.GenericTypographic);
        // Places the 14-unit box 22 units left of the start of the link text, treating auto.X as
        // the text's centre, which leaves an 8-unit gap.
        float bx = auto.X * S - tw.Width / 2 - 22 * S;
        float by = auto.Y * S + (tw.Height - 14 * S) / 2;
        RectangleF box = new RectangleF(bx, by, 14 * S, 14 * S);
        Look.Fill(g, box, 3 * S, Color.FromArgb(255, 7, 13, 36));
        Look.Line(g, box, 3 * S, autoPlay ? Look.Gold : Color.FromArgb(215, Look.Dim), 1.5f * S);
        if (autoPlay)
          using (Pen tick = new Pen(Look.Gold, 2.2f * S)) { tick.StartCap = LineCap.Round; tick.EndCap = LineCap.Round; tick.LineJoin = LineJoin.Round; g.DrawLines(tick, new PointF[] { new PointF(bx + 3 * S, by + 7.5f * S), new PointF(bx + 6 * S, by + 10.5f * S), new PointF(bx + 11 * S, by + 3.5f * S) }); }
      }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
      // Enter or Space plays only while Play is enabled; otherwise the key goes on to the base
      // form.
      if ((keyData == Keys.Return || keyData == Keys.Space) && play.Enabled) { Play(); return true; }
      return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void Dispose(bool disposing)
    {
      // The cached logo bitmap belongs to this window and is freed with it.
      if (disposing && logoNow != null) { logoNow.Dispose(); logoNow = null; }
      base.Dispose(disposing);
    }

    // ------------------------------------------------------------------
    // The work, kept off the window so the window never stops answering.
    // ------------------------------------------------------------------

    GateResult WayIn()
    {
      // Runs on the worker thread. A saved code is checked first; a good or offline answer is
      // returned as it is, and only a refused or missing code falls through to the dialog.
      GateResult r = null;
      string code = Gate.LoadCode();
      if (code != null)
      {
        Ui(delegate { status = "Checking your invite code..."; Invalidate(); });
        r = Gate.Check(code, dir);
        // The outcome is logged only when there is a folder to log into.
        if (dir != null) Updater.LogTo(dir, "invite code: " + (r.State == GateResult.Good ? "good (" + r.Kind + ")" : r.Reason + ": " + r.Message));
        if (r.State != GateResult.Bad) return r;
      }

      // Ask for one.
      GateResult before = r, after = null;
      bool quit = false;
      try
      {
        Invoke((Action)(delegate
        {
          status = "Waiting for your invite code...";
          Invalidate();
          // Invoke blocks the worker until the modal invite dialog closes on the UI thread. The
          // dialog's last check result is kept either way.
          using (var d = new InviteForm(dir, before)) { quit = d.ShowDialog(this) != DialogResult.OK; after = d.Last; }
        }));
      }
      catch (Exception) { return null; }
      // A cancelled dialog still returns its last offline result, so files on disk can be played.
      // Any other cancel returns null, which closes the launcher.
      return quit ? (after != null && after.State == GateResult.Offline ? after : null) : after;
    }

    // Asks for the new folder, then starts the check again in it, which simply downloads it.
    void ChangeFolder()
    {
      // Ignored during a run, and when no folder chooser was supplied.
      if (!Idle() || changeFolder == null) return;
      string current = dir;
      string chosen = changeFolder(this, dir);
      if (chosen == null) return;
      if (current != null)
      {
        // Full paths are compared without trailing separators and ignoring case, so choosing the
        // current folder again does nothing.
        string was = Path.GetFullPath(current).TrimEnd(Path.DirectorySeparatorChar);
        if (string.Equals(Path.GetFullPath(chosen).TrimEnd(Path.DirectorySeparatorChar), was, StringComparison.OrdinalIgnoreCase)) return;
      }
      AutoStop();   // a deliberate change waits for a decision
      dir = chosen;
      // Clearing up makes Play fall back to TLBH.exe until the new run sets it again.
      up = null;
      folder.Enabled = true;
      string v = Gate.HaveVersion(dir);
      version = v.Length > 0 ? "Alpha " + v : "";
      movedFrom = current != null && File.Exists(Path.Combine(current, "TLBH.exe")) ? current : null;
      Begin(false);
    }

    void ChangeCode()
    {
      // A successful dialog starts a fresh run; a cancel leaves everything as it was.
      if (!Idle()) return;                  // never while the game is being checked or updated
      bool entered;
      using (var d = new InviteForm(dir, null)) entered = d.ShowDialog(this) == DialogResult.OK;
      if (entered) Begin(false);            // a new code may unlock a different build
    }

    void Begin(bool verifyAll)
    {
      // Resets the window to its busy state and disables the links, then starts the worker. Any
      // countdown is cancelled first.
      AutoStop();
      plainRun = !verifyAll;
      ready = false;
      play.Enabled = false; verify.Enabled = false; change.Enabled = false; move.Enabled = false;
      filled = 0; amount = ""; percent = ""; trouble = false;
      barKind = verifyAll ? 1 : 0;
      Invalidate();
      worker = new System.Threading.Thread(delegate ()
      {
        string problem = null;
        bool offline = false, accepted = false;
        Updater mine = null;
        try
        {
          // A null result means the invite dialog was cancelled or the window went away, so the
          // launcher closes.
          GateResult gate = WayIn();
          if (gate == null) { Ui(delegate { Close(); }); return; }
          if (gate.State != GateResult.Good)
          {
            problem = gate.Message + " Nothing was downloaded.";
            offline = gate.State == GateResult.Offline;   // a refused code is not "you are offline"
          }
          else
          {
            accepted = true;
            if (dir == null)
            {
              // First time here: now that the code turned out to be good, ask where to put the game.
              Invoke((Action)(delegate { dir = chooseFolder(this); folder.Enabled = dir != null; }));
              if (dir == null) { Ui(delegate { Close(); }); return; }   // the window was closed on the choice
            }
            // A -base address from the command line wins over the build the service names.
            string url = baseUrl != null ? baseUrl : gate.Base;
            mine = new Updater(url, dir);
            mine.Say = delegate (string s)
            {
              Ui(delegate
              {
                status = s;
                news = mine.News;
                // From the writing phase on, the speed samples are cleared and the amount line
                // just says the file is being written.
                if (s.StartsWith("Putting together") || s.StartsWith("Finishing"))
                { amount = "Writing the file to disk"; rateSeen.Clear(); }
                Invalidate();
              });
            };
            mine.Progress = delegate (long got, long want)
            {
              int now = Environment.TickCount;
              // Reports closer than 100 ms apart are dropped, except the one where got reaches
              // want, so the bar always ends full.
              if (got < want && now - lastTick < 100) return;
              lastTick = now;
              Ui(delegate
              {
                // Example: got 50 and want 200 give 0.25 and "25%". When want is zero or less, the
                // bar shows empty with no text.
                filled = want <= 0 ? 0 : (float)Math.Max(0, Math.Min(1, (double)got / want));
                percent = want <= 0 ? "" : ((int)(filled * 100)) + "%";
                amount = want <= 0 ? "" : verifyAll ? "Checking your files" : Updater.Mb(got) + " of " + Updater.Mb(want) + Rate(got, want);
                barKind = verifyAll ? 1 : 0;
                Invalidate();
              });
            };
            up = mine;
            mine.Run(verifyAll);
          }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception e)
        {
          problem = e.Message;
          if (mine != null) { mine.Log("STOPPED: " + e); offline = mine.Newest == null; }   // offline only if no build was ever seen
        }

        Ui(delegate
        {
          verify.Enabled = true; change.Enabled = true; move.Enabled = true;
          // Playing from disk needs both the installed marker file and the game executable.
          bool canPlay = dir != null
            && File.Exists(Path.Combine(dir, "_launcher", "installed.json.gz"))
            && File.Exists(Path.Combine(dir, "TLBH.exe"));
          if (mine != null) news = mine.News;   // what the build just answered with, once
          if (problem == null)
          {
            ready = true; filled = 1; barKind = 2; percent = "";
            amount = "Ready to play";
            // The wording comes from the last status the updater reported.
            status = status.StartsWith("Up to date") ? "You are up to date." : "Updated and ready.";
            play.Enabled = true;
            version = "Alpha " + mine.Newest.Version;
            // Only a plain run with the box ticked starts the countdown.
            if (autoPlay && plainRun) AutoCount();   // the normal run only
          }
          else
          {
            status = problem;
            trouble = true;
            filled = 0; percent = ""; amount = "";
            // The fallback Play needs files on disk and either an offline check or an accepted
            // code. A refused code never enables it.
            if (canPlay && (offline || accepted))
            {
              play.Enabled = true;
              amount = "Could not check for updates. You can still play.";
              string v = Gate.HaveVersion(dir);
              if (v.Length > 0) version = "Alpha " + v;
            }
          }
        Invalidate();
        });
      });
      // The worker is a background thread, so closing the window ends the process without waiting
      // for it.
      worker.IsBackground = true;
      worker.Start();
    }

    void Play()
    {
      if (dir == null) return;
      AutoStop();
      if (Gate.DryPlay) { Updater.LogTo(dir, "PLAY (dry run: the game is not started)"); Close(); return; }
      // The build's launch path uses forward slashes and is taken relative to the game folder.
      // Without a finished run it is TLBH.exe.
      string exe = Path.Combine(dir, up != null && up.Newest != null ? up.Newest.Launch.Replace('/', '\\') : "TLBH.exe");
      try
      {
        // The game starts in its own folder and the launcher closes. If the start fails, the
        // window stays open with the error in the status line.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
        { WorkingDirectory = dir, UseShellExecute = false });
        Close();
      }
      catch (Exception e) { status = "Could not start the game: " + e.Message; trouble = true; Invalidate(); }
    }
  }
}
