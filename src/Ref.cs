/*
 * Wraps a Var so it can be changed either by value or by rebinding. When built from a scope
 * dictionary and key, rebinding also rewrites that dictionary entry. Implicit conversions let Var,
 * numbers, strings and bools, as 1 or 0, be used as a Ref.
 */
using System.Collections.Generic;

namespace BreakStep {
  class Ref {
    public Var v;

    public Dictionary<string, Var> sc= null;
    public bool xr= false;

    void iv(Var vp) {
      v= vp;
    }

    public string k= "";

    public Ref(Var vp)
    {
      v= vp;
    }
    public Ref(Dictionary<string,Var> scp, string kp)
    {
      sc= scp; k= kp;
      v= sc[k];
    }

    public static implicit operator Var(Ref vr) {
      return vr.v;
    }
    public static implicit operator Ref(Var v) {
      return new Ref(v);
    }
    public void AssignValue(Ref rp)
    {
        v.assign(rp.v, false);
    }
    public void AssignRef(Ref rp)
    {
        v= rp;

      // Only a Ref built from a scope and a non-empty key writes the new Var back into the
      // dictionary.
      if(k!=null && k.Length>0 && sc!=null) {
        sc[k]= rp.v;
      }
    }

    public static implicit operator Ref(double n) {
      return new Ref(n);
    }
    public static implicit operator Ref(string s) {
      return new Ref(s);
    }
    public static implicit operator Ref(bool b) {
      return new Ref(b?1:0);
    }

    public override string ToString()
    {
      if(k!=null && k.Length>0) {
        return k+"@="+v.name+"="+v.ToString();
      }
      return v.name+"="+v.ToString();
    }
  }
}
