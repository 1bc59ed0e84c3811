/*
 * Drives the launcher window through a Window wrapper and reads results back from form fields, the
 * files Gate writes and the log in Dir. One test closes the service with a version note and
 * TLBH.exe already on disk, then toggles auto-play twice and plays in dry-run mode. The other
 * expects the saved invite code to be refused, so an InviteForm opens and its Quit button closes
 * everything.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FenteVo;
using Xunit;

namespace FenteVo.Tests
{
  public class LauncherFormTests : Base
  {
    Window<LauncherForm> Open()
    {
      // Saves an invite code before the form is made, so the launcher starts from a saved code
      // rather than none.
      Gate.SaveCode("LBH-ABCDE-FGHJK");
      return new Window<LauncherForm>(() => new LauncherForm(null, Dir, owner => null));
    }

    [Fact]
    public void OfflineWithTheGameInstalledStillPlays()
    {
      Gate.Service = Closed;
      Gate.DryPlay = true;
      Note(Dir, "0.3");
      File.WriteAllText(Path.Combine(Dir, "TLBH.exe"), "game");
      var w = Open();
      // PLAY is expected to become enabled even though the service is closed, because a version
      // note and TLBH.exe are on disk.
      Assert.True(w.Until(f => ZoneOf(f, "PLAY").Enabled));
      Assert.Equal("Could not check for updates. You can still play.", w.On(f => Field(f, "amount")));
      Assert.Equal("Alpha 0.3", w.On(f => Field(f, "version")));

      // The auto-play tick box, clicked twice.
      w.Do(f => f.Press(ZoneOf(f, "Auto play when up to date")));
      // Each press writes the new tick state to Gate.AutoFileOver, so the file reads 1 after the
      // first press and 0 after the second.
      Assert.Equal("1", File.ReadAllText(Gate.AutoFileOver));
      w.Do(f => f.Press(ZoneOf(f, "Auto play when up to date")));
      Assert.Equal("0", File.ReadAllText(Gate.AutoFileOver));

      w.Do(f => f.Press(ZoneOf(f, "PLAY")));
      // With DryPlay set, pressing PLAY closes the window and leaves a dry-run line in the log.
      Assert.True(w.Closed());
      Assert.Contains("PLAY (dry run", Log(Dir));
    }

    [Fact]
    public void ARefusedSavedCodeAsksAgainAndQuitCloses()
    {
      var w = Open();
      // The invite dialog is looked up through Application.OpenForms rather than through the
      // launcher form.
      Assert.True(w.Until(f => Application.OpenForms.OfType<InviteForm>().Any()));
      Assert.Equal("This invite code was not accepted.", w.On(f => Field(Application.OpenForms.OfType<InviteForm>().Single(), "note")));
      Assert.False(w.On(f => ZoneOf(f, "PLAY").Enabled));
      w.Do(f => { InviteForm d = Application.OpenForms.OfType<InviteForm>().Single(); d.Press(ZoneOf(d, "Quit")); });
      Assert.True(w.Closed());
      Assert.Contains("invite code: unknown: This invite code was not accepted.", Log(Dir));
      // Quitting at the invite prompt logs the refusal but never writes the launcher start marker.
      Assert.DoesNotContain("---- launcher", Log(Dir));
    }
  }
}
