/*
 * Tests how the Scheduler drives several script threads loaded through a TestHost: timed waits,
 * suspend and resume, kill, lookup by name, unloading, runtime errors, restart and watches on host
 * values. Tests step the scheduler directly or through TestHost.Run, then check thread states, the
 * scheduler's counters and the printed lines.
 */
using System.Collections.Generic;
using System.Diagnostics;
using BreakStep;
using Xunit;

public class SchedulerTests {
  /// <summary>
  /// Steps without calling CheckAllWatches, and for a fixed count, so scripts that never end still
  /// leave the test bounded.
  /// </summary>
  static void Steps(TestHost h, int n) { for(int i= 0; i<n; i++) h.sch.Step(); }

  static double Count(Thread th) { return th.ss[0].v["n"].num; }

  const string Counter= "var n = 0; while (1) { n += 1; }";

  [Fact]
  public void WaitWakesEachThreadAfterItsOwnTime() {
    TestHost h= new TestHost();
    h.Load("print(\"start\"); wait 0.1; print(\"a\");", "a");
    h.Load("wait 0.3; print(\"b\");", "b");
    h.Load("wait 0.6; print(\"c\");", "c");
    Stopwatch sw= Stopwatch.StartNew();
    List<double> at= new List<double>();
    while(h.lines.Count<4 && sw.Elapsed.TotalSeconds<10) {
      int n= h.lines.Count;
      h.sch.Step();
      // Notes the time of each step that added output, so with one line per step at[k] matches
      // lines[k].
      if(h.lines.Count>n) at.Add(sw.Elapsed.TotalSeconds);
    }
    Assert.Equal(new[] { "start", "a", "b", "c" }, h.lines);
    // b must wake after its own 0.3 s yet before c's 0.6 s, showing that each thread sleeps its
    // own time rather than the sum of the waits.
    Assert.True(at[1]>=0.1 && at[2]>=0.3 && at[2]<0.6 && at[3]>=0.6, string.Join(" ", at));
  }

  [Fact]
  public void SuspendStopsAThreadAndResumeGoesOn() {
    TestHost h= new TestHost();
    Thread a= h.Load(Counter, "a");
    Thread b= h.Load(Counter, "b");
    Steps(h, 3000);
    Assert.Equal(1, h.sch.Suspend("a"));
    Assert.Equal(Thread.State.SUSP, a.tst);
    Assert.Equal(1, h.sch.SuspCount);
    Assert.Equal(1, h.sch.RunnableCount);
    double na= Count(a), nb= Count(b);
    Steps(h, 1000);
    Assert.Equal(na, Count(a));
    Assert.True(Count(b)>nb);
    Assert.Equal(1, h.sch.Resume("a"));
    Assert.Equal(Thread.State.RUN, a.tst);
    Assert.Equal(0, h.sch.SuspCount);
    Assert.Equal(2, h.sch.RunnableCount);
    Steps(h, 1000);
    Assert.True(Count(a)>na);
  }

  [Fact]
  public void KillWithAndWithoutAutoUnload() {
    TestHost h= new TestHost();
    Thread a= h.Load(Counter, "a");
    h.Load(Counter, "b");
    Steps(h, 500);
    // Without autoUnload the killed thread stays in ths as TERM, so TermCount counts it and
    // RunnableCount no longer does.
    Assert.Equal(1, h.sch.Kill("a"));
    Assert.Equal(Thread.State.TERM, a.tst);
    Assert.Equal(2, h.sch.ths.Count);
    Assert.Equal(1, h.sch.TermCount);
    Assert.Equal(1, h.sch.RunnableCount);
    h.sch.autoUnload= true;
    Assert.Equal(1, h.sch.Kill("b"));
    Assert.Equal(new[] { "a" }, h.sch.ths.ConvertAll(t => t.sourceName));
  }

  [Fact]
  public void ThreadNamesAndLookup() {
    TestHost h= new TestHost();
    h.Load(Counter, "a");
    Thread b= h.Load(Counter, "b");
    // The list starts non-empty to show that GetThreadNames replaces its content rather than
    // appending to it.
    List<string> names= new List<string> { "old" };
    h.sch.GetThreadNames(names);
    Assert.Equal(new[] { "a", "b" }, names);
    Assert.Same(b, h.sch.GetThread("b"));
    Assert.Null(h.sch.GetThread("c"));
  }

  [Fact]
  public void UnloadRemovesEndedThreadsAndAutoUnloadDoesItWhileStepping() {
    TestHost h= new TestHost();
    h.Load("print(1);", "done");
    h.Load("var z = 1 - \"a\";", "failed");
    h.Load(Counter, "running");
    // By now "done" has ended and "failed" has stopped on its error, so Unload removes both,
    // returns 2 and keeps the endless counter.
    Steps(h, 3000);
    Assert.Equal(2, h.sch.Unload());
    Assert.Equal(new[] { "running" }, h.sch.ths.ConvertAll(t => t.sourceName));
    h.sch.autoUnload= true;
    h.Load("print(2);", "short");
    Steps(h, 3000);
    Assert.Equal(new[] { "running" }, h.sch.ths.ConvertAll(t => t.sourceName));
  }

  [Fact]
  public void RuntimeErrorIsPrintedWithLineAndColumn() {
    TestHost h= new TestHost();
    Thread th= h.Load("print(\"ok\");\nvar z = 1 - \"a\";\nprint(\"no\");");
    h.Run();
    Assert.Equal(Thread.State.ERR, th.tst);
    Assert.StartsWith("2,", th.err.Message);
    Assert.Equal("ok", h.lines[0]);
    Assert.StartsWith(" E 2,8 main: Operands must be numbers", h.lines[1]);
    Assert.Equal(2, h.lines.Count);
  }

  [Fact]
  public void RestartRunsAnEndedScriptAgain() {
    TestHost h= new TestHost();
    Thread th= h.Load("var v = 1; print(\"run\", v);");
    h.Run();
    th.Restart();
    h.Run();
    Assert.Equal(new[] { "run 1", "run 1" }, h.lines);
    Assert.Equal(Thread.State.TERM, th.tst);
  }

  [Fact]
  public void WatchOnAHostPropertyFiresWhenTheHostChangesIt() {
    TestHost h= new TestHost();
    double level= 1;
    h.init= (th, sc) => {
      Var o= SysVar.New(null, th);
      o.sy.AddProp("level", cx => level);
      sc["obj"]= o;
    };
    Thread t= h.Load("watch (obj.level) { print(\"level\", obj.level); }");
    h.Run();
    // After the script's own statements end, the watch keeps the thread in WAIT, and its body has
    // not run yet.
    Assert.Equal(Thread.State.WAIT, t.tst);
    Assert.Empty(h.lines);
    level= 5;
    // The body runs only after CheckAllWatches sees the new level, and then Run executes it once.
    h.sch.CheckAllWatches();
    h.Run();
    Assert.Equal(new[] { "level 5" }, h.lines);
  }
}
