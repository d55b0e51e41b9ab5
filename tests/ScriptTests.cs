using System.Collections.Generic;
using BreakStep;
using Xunit;

public class ScriptTests {
  [Fact]
  public void StatementsRunToTerm() {
    Assert.Equal(new List<string> { "x is 3", "0", "1", "2" },
      TestHost.Out("var x = 1 + 2; print(\"x is\", x); var i = 0; while (i < 3) { print(i); i += 1; }"));
  }

  [Fact]
  public void SyntaxErrorEndsInErrWithPosition() {
    TestHost h= new TestHost();
    Thread th= h.Load("var q = 1 / ;");
    h.Run();
    Assert.Equal(Thread.State.ERR, th.tst);
    Assert.Matches(@"^Missing right operand at line \d+ ch \d+$", th.err.Message);
  }
}
