using System.Linq;
using System.Windows.Forms;
using FenteVo;
using Xunit;

namespace FenteVo.Tests
{
  public class InviteFormTests : Base
  {
    static string NoteOf(InviteForm f) { return (string)Field(f, "note"); }

    static void Type(InviteForm f, string text)
    {
      f.Controls.OfType<TextBox>().Single().Text = text;
      f.Press(ZoneOf(f, "Continue"));
    }

    [Fact]
    public void OnlyAShapedCodeIsCheckedAndARefusalKeepsTheDialog()
    {
      var w = new Window<InviteForm>(() => new InviteForm(Dir, null));
      w.Do(f => Type(f, "  "));
      Assert.Equal("Type your invite code first.", w.On(NoteOf));
      w.Do(f => Type(f, "hello"));
      Assert.Equal("That does not look like an invite code. It looks like LBH-ABCDE-FGHJK.", w.On(NoteOf));
      Assert.Null(w.On(f => f.Last));

      w.Do(f => Type(f, "lbh-abcde-fghjk"));
      Assert.True(w.Until(f => f.Last != null));
      Assert.Equal("This invite code was not accepted.", w.On(NoteOf));
      Assert.False(w.On(f => f.Controls.OfType<TextBox>().Single().ReadOnly));
      Assert.True(w.On(f => ZoneOf(f, "Continue").Enabled));
      Assert.True(w.On(f => f.Visible));
      Assert.Null(Gate.LoadCode());

      w.Do(f => f.Press(ZoneOf(f, "Quit")));
      Assert.True(w.Closed());
    }
  }
}
