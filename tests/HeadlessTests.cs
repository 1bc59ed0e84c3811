using System.Diagnostics;
using System.IO;
using FenteVo;
using Xunit;

namespace FenteVo.Tests
{
  /// <summary>The built launcher run with -auto, as a scheduled task or a script runs it.</summary>
  public class HeadlessTests : Base
  {
    int Auto(string args)
    {
      var p = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Gate).Assembly.Location + "\" -auto " + args) { UseShellExecute = false });
      Assert.True(p.WaitForExit(60000));
      return p.ExitCode;
    }

    [Fact]
    public void EachStopHasItsExitCode()
    {
      string code = "-codefile \"" + Gate.CodeFile + "\"";
      Assert.Equal(2, Auto("-service " + StandIn + " -code LBH-ABCDE-FGHJK"));

      Assert.Equal(3, Auto("-dir \"" + Dir + "\" -service " + StandIn + " " + code));
      Assert.Contains("STOPPED: no invite code", Log(Dir));

      Assert.Equal(3, Auto("-dir \"" + Dir + "\" -service " + StandIn + " -code lbh-abcde-fghjk " + code));
      Assert.Contains("STOPPED: invite code refused (unknown). This invite code was not accepted.", Log(Dir));

      // A saved code is used when no -code is given.
      Gate.SaveCode("LBH-ABCDE-FGHJK");
      Assert.Equal(4, Auto("-dir \"" + Dir + "\" -service " + Closed + " " + code));
      Assert.Contains("invite service could not be reached", Log(Dir));
      Assert.DoesNotContain("---- launcher", Log(Dir));
    }
  }
}
