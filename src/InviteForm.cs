/*
 * A modal dialog collects an invite code and checks it on a background thread, and a second dialog
 * picks the install folder. InviteForm first runs the text through Gate.Clean. Only input that
 * comes back non-null is sent to Gate.Check on a worker thread, and the result is marshalled back
 * to the UI thread. There the code is saved and the dialog closes with OK only for
 * GateResult.Good. The busy flag and the disabled controls prevent a second check while one is
 * running. FolderForm hands back its current folder in Chosen when it closes with OK.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace FenteVo {

	/// <summary>
	/// Asks for an invite code, checks it in the background and keeps it
	/// once it is accepted.
	/// </summary>
	internal class InviteForm : ArtForm {
		TextBox box;
		Zone go;
		string dir, note = "";
		/// <summary>
		/// noteBad starts true, so a message carried in from an earlier result appears in warning
		/// colour.
		/// </summary>
		bool noteBad = true, busy;
		/// <summary>
		/// Starts as the result passed in and is replaced by every finished check, so the caller
		/// can read the latest outcome after the dialog closes, whatever the DialogResult.
		/// </summary>
		public GateResult Last;
		public InviteForm(string dir, GateResult before) {
			this.dir = dir;
			Last = before;
			Veil = 205;
			Logical(520, 306);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MinimizeBox = false;
			this.ShowInTaskbar = true;
			if (before != null) note = before.Message;
			box = new TextBox();
			box.BorderStyle = BorderStyle.None;
			box.Font = new Font("Consolas", 22 * S, FontStyle.Bold, GraphicsUnit.Pixel);
			box.CharacterCasing = CharacterCasing.Upper;
			box.MaxLength = 40;
			box.TextAlign = HorizontalAlignment.Center;
			box.BackColor = Look.Night1;
			box.ForeColor = Look.Cream;
			box.SetBounds((int)(44 * S), (int)(124 * S), (int)(432 * S), (int)(30 * S));
			Controls.Add(box);
			// The Continue zone is kept in go so it can be disabled while a check runs.
			go = Add("Continue", 0, 232, 232, 162, 54, 18, delegate { Try(); });
			Add("Quit", 1, 406, 232, 84, 52, 15, delegate { DialogResult = DialogResult.Cancel; });
			Shown += delegate { box.Focus(); };
		}
		protected override void Draw(Graphics g) {
			Look.Text(g, "Enter your invite code", Look.Head(25), Look.Gold,
				R(28, 22, 470, 36), StringAlignment.Near, false);
			Look.Text(g, "You need an invite code to download and update the game.\nIt looks like LBH-ABCDE-FGHJK.",
				Look.Body(13.5f), Look.Dim, R(30, 62, 462, 42), StringAlignment.Near, true);
			RectangleF frame = R(30, 112, 460, 52);
			Look.Fill(g, frame, 12 * S, Look.Night1);
			// The frame border turns dimmer while a check is in progress.
			Look.Line(g, frame, 12 * S,
				busy ? Color.FromArgb(120, Look.Sky) : Color.FromArgb(95, 182, 255), 2 * S);
			Look.Text(g, note, Look.Body(13.5f), noteBad ? Look.Warn : Look.Dim,
				R(30, 174, 462, 44), StringAlignment.Near, true);
		}
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
			// Return is always consumed here so it never reaches the text box, and it starts a
			// check only when none is running.
			if (keyData == Keys.Return) {
				if (!busy) Try();
				return true;
			}
			if (keyData == Keys.Escape) {
				DialogResult = DialogResult.Cancel;
				return true;
			}
			return base.ProcessCmdKey(ref msg, keyData);
		}
		/// <summary>
		/// Every message change repaints the form, because the note is drawn in Draw rather than
		/// held by a control.
		/// </summary>
		void Say(string text, bool bad) { note = text; noteBad = bad; Invalidate(); }
		void Try() {
			if (busy) return;
			string code = Gate.Clean(box.Text);
			// A null from Gate.Clean means the text was refused before any check, and the message
			// tells empty input apart from badly formed input.
			if (code == null) {
				Say(box.Text.Trim().Length == 0 ? "Type your invite code first."
					: "That does not look like an invite code. It looks like LBH-ABCDE-FGHJK.", true);
				box.Focus();
				return;
			}
			// These steps run before the thread starts, so a second click or Return arriving at
			// once is ignored by the busy test in Try.
			busy = true;
			go.Enabled = false;
			box.ReadOnly = true;
			Say("Checking...", false);
			// The check runs off the UI thread so the dialog stays responsive, and IsBackground
			// lets the process exit even if the check is still running.
			new Thread(delegate() {
				GateResult r = Gate.Check(code, dir);
				try {
					// The result is applied through BeginInvoke so the fields and controls are
					// touched only on the UI thread. An exception from that call, for example
					// after the form has closed, is ignored.
					this.BeginInvoke(new Action(delegate {
						Last = r;
						busy = false;
						// Only Good counts as accepted. The code is saved and the dialog closed
						// only then, and every other state reopens the box with the message.
						if (r.State == GateResult.Good) {
							Gate.SaveCode(code);
							DialogResult = DialogResult.OK;
						} else {
							go.Enabled = true;
							box.ReadOnly = false;
							Say(r.Message, true);
							box.Focus();
							box.SelectAll();
						}
					}));
				} catch (Exception) { }
			}) { IsBackground = true }.Start();
		}
	}

	/// <summary>
	/// Lets the folder be changed before anything is downloaded.
	/// </summary>
	internal class FolderForm : ArtForm {
		/// <summary>
		/// Holds the suggested folder until Pick replaces it, and it is what both Install here and
		/// Return hand back as Chosen.
		/// </summary>
		string def;
		/// <summary>
		/// Set after the first successful pick, so the hint line under the path is drawn only once
		/// the user has chosen a folder.
		/// </summary>
		bool picked;
		public string Chosen;
		public FolderForm(string def) {
			this.def = def;
			Veil = 205;
			Logical(560, 330);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MinimizeBox = false;
			this.ShowInTaskbar = true;
			Add("Install here", 0, 30, 190, 190, 54, 18, delegate {
				Chosen = this.def;
				DialogResult = DialogResult.OK;
			});
			Add("Choose a folder...", 1, 234, 190, 196, 52, 15, delegate { Pick(); });
			Add("Quit", 1, 446, 190, 84, 52, 15, delegate { DialogResult = DialogResult.Cancel; });
		}
		protected override void Draw(Graphics g) {
			Look.Text(g, "Where should the game live?", Look.Head(25), Look.Gold,
				R(28, 22, 510, 36), StringAlignment.Near, false);
			Look.Text(g, "The FenteVo needs about 5 GB, and about 5 GB more while an update is put in.",
				Look.Body(13.5f), Look.Dim, R(30, 62, 500, 42), StringAlignment.Near, true);
			RectangleF box = R(30, 112, 500, 52);
			Look.Fill(g, box, 12 * S, Look.Night1);
			Look.Line(g, box, 12 * S, Color.FromArgb(120, Look.Sky), 2 * S);
			using (StringFormat sf = new StringFormat(StringFormat.GenericTypographic))
			using (SolidBrush br = new SolidBrush(Look.Cream)) {
				sf.LineAlignment = StringAlignment.Center;
				// Long paths are shortened in the middle with an ellipsis and kept on one line
				// inside the frame.
				sf.Trimming = StringTrimming.EllipsisPath;
				sf.FormatFlags |= StringFormatFlags.NoWrap;
				g.DrawString(def, Look.BodyBold(14f), br, R(44, 112, 472, 52), sf);
			}
			if (picked)
				Look.Text(g, "The game will be installed in the folder above. Press Install here to go on.",
					Look.BodyBold(12.5f), Look.Gold, R(30, 168, 500, 20), StringAlignment.Near, false);
			Look.Text(g, "Already have the game? Choose the folder with TLBH.exe in it and almost nothing is downloaded again.",
				Look.Body(12.5f), Look.Dim, R(30, 266, 500, 42), StringAlignment.Near, true);
		}
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
			if (keyData == Keys.Return) {
				// Return accepts whatever folder is shown, just like Install here.
				Chosen = def;
				DialogResult = DialogResult.OK;
				return true;
			}
			if (keyData == Keys.Escape) {
				DialogResult = DialogResult.Cancel;
				return true;
			}
			return base.ProcessCmdKey(ref msg, keyData);
		}
		void Pick() {
			using (FolderBrowserDialog fbd = new FolderBrowserDialog()) {
				fbd.Description = "Choose the game folder (the one with TLBH.exe in it), or a folder to install into.";
				// Cancelling the browser leaves def and the display unchanged.
				if (fbd.ShowDialog(this) != DialogResult.OK) return;
				string p = fbd.SelectedPath;
				// A non-empty folder without TLBH.exe gets a FenteVo subfolder, so the game
				// never mixes with unrelated files. For example, a busy Games folder becomes
				// Games\FenteVo. An empty folder or an existing install is used as it is.
				if (!File.Exists(Path.Combine(p, "TLBH.exe")) && Directory.Exists(p)
					&& Directory.GetFileSystemEntries(p).Length > 0)
					p = Path.Combine(p, "FenteVo");
				// The adjusted path is only shown here and becomes Chosen when the user confirms.
				def = p;
				picked = true;
				Invalidate();
			}
		}
	}

}
