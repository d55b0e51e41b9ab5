using System;
using System.Collections.Generic;
using System.IO;
using BreakStep;

// A minimal host: runs one script file through a Scheduler, with 'print', '$' as environment
// variables, and modules read from the script's folder.
class Host : ISystem {
  string dir;

  public Host(string dir_p) { dir= dir_p; }

  public void InitScope(Thread th, Dictionary<string, Var> scope) {
    scope["print"]= SysVar.mkfn(th, "print", th, (cx, args) => {
      Console.WriteLine(string.Join(" ", args));
      return th.mkv();
    });
  }

  public Var Resolve(Thread th, Var v) {
    return Environment.GetEnvironmentVariable(v.str) ?? "";
  }

  public string GetSource(string name) {
    string path= Path.Combine(dir, name);
    return File.Exists(path) ? File.ReadAllText(path) : "";
  }

  static int Main(string[] args) {
    if(args.Length<1) {
      Console.WriteLine("usage: example <script.bs>");
      return 2;
    }
    string path= Path.GetFullPath(args[0]);
    Scheduler sch= new Scheduler();
    Thread th= sch.Load(File.ReadAllText(path), args[0], new Host(Path.GetDirectoryName(path)));
    // step until no thread is left loading, running or sleeping
    while(sch.ths.Exists(t => t.tst==Thread.State.LOAD || t.tst==Thread.State.RUN || t.sleeping)) {
      sch.Step();
      sch.CheckAllWatches();
    }
    if(th.err!=null) {
      Console.Error.WriteLine(th.err.Message);
      return 1;
    }
    return 0;
  }
}
