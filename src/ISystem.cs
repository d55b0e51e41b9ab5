using System.Collections.Generic;

namespace BreakStep {
  /// <summary>
  /// What the host hands a thread: it fills the global scope, resolves the '$' operator and serves
  /// module sources to 'import' and 'run'.
  /// </summary>
  interface ISystem {
    // fill the global scope before the first step
    void InitScope(Thread th, Dictionary<string, Var> scope);
    // value of the '$' operator, as in $"name"
    Var Resolve(Thread th, Var v);
    // source text of a module, "" when there is none
    string GetSource(string name);
  }
}
