/*
 * Holds one level of named variables, linked through p to its enclosing Scope and tied to the
 * Token that opened it.
 */
using System.Collections.Generic;

namespace BreakStep {
  class Scope {
    public Scope p;
    public Token t;

    public bool iso= false;

    public Dictionary<string, Var> v= new Dictionary<string, Var>();

    public Scope(Token p_token)
    {
      p= null; v= new Dictionary<string, Var>();
      t= p_token;
    }
    public Scope(Token p_token, Scope parent= null)
    {
      p= parent; v= new Dictionary<string, Var>();
      t= p_token;
    }
  }
}
