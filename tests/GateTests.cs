using System.IO;
using FenteVo;
using Xunit;

namespace FenteVo.Tests
{
  public class GateTests : Base
  {
    [Fact]
    public void CleanTakesOnlyTheCodeShape()
    {
      Assert.Equal("LBH-ABCDE-FGHJK", Gate.Clean("  lbh-abcde-fghjk \r\n"));
      Assert.Equal("LBH-12345-A1B2C", Gate.Clean("LBH-12345-A1B2C"));
      foreach (string bad in new[] { null, "", "   ", "LBH-ABCD-FGHJK", "LBH-ABCDE-FGHJKL", "XYZ-ABCDE-FGHJK", "LBH-ABCDE-FGH!K", "LBHABCDEFGHJK", "LBH-ABCDE-FG HJ" })
        Assert.Null(Gate.Clean(bad));
    }

    [Fact]
    public void CodeIsKeptInTheCodeFile()
    {
      Assert.Null(Gate.LoadCode());
      Gate.SaveCode("LBH-ABCDE-FGHJK");
      Assert.Equal("LBH-ABCDE-FGHJK", File.ReadAllText(Gate.CodeFile));
      Assert.Equal("LBH-ABCDE-FGHJK", Gate.LoadCode());
      File.WriteAllText(Gate.CodeFile, "not a code");
      Assert.Null(Gate.LoadCode());
      // A code file that cannot be written, under a plain file, is passed over without a word.
      Gate.CodeFile = Path.Combine(Gate.CodeFile, "code.txt");
      Gate.SaveCode("LBH-ABCDE-FGHJK");
      Assert.Null(Gate.LoadCode());
    }

    [Fact]
    public void StandInRefusesEveryCode()
    {
      GateResult r = Gate.Check("LBH-ABCDE-FGHJK", Dir);
      Assert.Equal(GateResult.Bad, r.State);
      Assert.Equal("unknown", r.Reason);
      Assert.Equal("This invite code was not accepted.", r.Message);
    }

    [Fact]
    public void NoServiceIsOffline()
    {
      Gate.Service = Closed;
      GateResult r = Gate.Check("LBH-ABCDE-FGHJK", Dir);
      Assert.Equal(GateResult.Offline, r.State);
      Assert.Contains("invite service could not be reached", r.Message);
    }

    [Fact]
    public void HaveVersionReadsTheInstallNote()
    {
      Assert.Equal("", Gate.HaveVersion(null));
      Assert.Equal("", Gate.HaveVersion(Dir));
      Note(Dir, "0.7.2");
      Assert.Equal("0.7.2", Gate.HaveVersion(Dir));
      File.WriteAllText(Path.Combine(Dir, "_launcher", "installed.json.gz"), "damaged");
      Assert.Equal("", Gate.HaveVersion(Dir));
    }
  }
}
