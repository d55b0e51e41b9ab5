/*
 * Carries a Token plus integer, flag and object fields; only the Token is set on construction.
 */
namespace BreakStep {
  class tsel {
    public Token t;
    public int ph;
    public int i;

    public int vsc;
    public int ssc;

    public bool vdecl= false;
    public bool iso= false;

    public Var scv= null;
    public object extra= null;

    public tsel(Token tp) { t= tp; }
  }
}
