using System;
using System.Collections.Generic;
using BreakStep;

// The tests' host: records what 'print' gets, serves modules from mods and resolves $name as
// "env:name"; init lets a test add host values to the global scope.
class TestHost : ISystem {
  public List<string> lines= new List<string>();
  public Dictionary<string, string> mods= new Dictionary<string, string>();
  public Action<Thread, Dictionary<string, Var>> init= null;
  public Scheduler sch= new Scheduler { autoUnload= false };

  public void InitScope(Thread th, Dictionary<string, Var> scope) {
    scope["print"]= SysVar.mkfn(th, "print", th, (cx, args) => {
      lines.Add(string.Join(" ", args));
      return th.mkv();
    });
    if(init!=null) init(th, scope);
  }

  public Var Resolve(Thread th, Var v) { return "env:"+v.str; }

  public string GetSource(string name) { return mods.TryGetValue(name, out string s) ? s : ""; }

  public Thread Load(string src, string name= "main") { return sch.Load(src, name, this); }

  // step, as a host does, until no thread is left loading, running or sleeping
  public void Run() {
    DateTime end= DateTime.Now.AddSeconds(10);
    while(DateTime.Now<end && sch.ths.Exists(t => t.tst==Thread.State.LOAD || t.tst==Thread.State.RUN || t.sleeping)) {
      sch.Step();
      sch.CheckAllWatches();
    }
  }

  // load, run to the end and return the lines printed
  public static List<string> Out(string src) {
    TestHost h= new TestHost();
    Thread th= h.Load(src);
    h.Run();
    Xunit.Assert.True(th.err==null, th.err?.Message);
    Xunit.Assert.Equal(Thread.State.TERM, th.tst);
    return h.lines;
  }
}
