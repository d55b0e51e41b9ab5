/*
 * Attaches host-supplied behaviour to a Var through replaceable delegates for reading, assigning,
 * indexing, calling, truthiness and watch notification. The default delegates fall back to the
 * Var's own list or dictionary. Properties and methods registered by name are checked before the
 * indexing delegates. Calls collect their arguments by popping the thread's value stack and push
 * their result back onto it.
 */
using System.Collections.Generic;
using System;

namespace BreakStep {
  class SysVar {
    public delegate void VarReadFn(Var v);
    public delegate void VarAssignFn(Var v, Var value);
    public delegate Var VarReadIndexFn(Var v, Var index);
    public delegate void VarAssignIndexFn(Var v, Var index, Var value);
    public delegate Var SysCallFn(object cx, List<Var> args);
    public delegate bool VarTruthyFn(Var v);
    public delegate void VarNotifyWatchingFn(Var v);

    public VarReadFn           read=       NullRead;
    public VarAssignFn         assign=     NullAssign;
    public VarReadIndexFn      readIndex=  NullReadIndex;
    public VarAssignIndexFn    assignIndex=NullAssignIndex;
    public SysCallFn           call=       NullCall;
    public VarTruthyFn         truthy=     (Var v) => {return v.tr;};
    public VarNotifyWatchingFn watch=      NullWatch;
    public VarNotifyWatchingFn unwatch=    NullWatch;

    public object cx= null;

    public Dictionary<string,PropertyHandlerPair> props= new Dictionary<string,PropertyHandlerPair>();
    public Dictionary<string,Method> methods= new Dictionary<string,Method>();

    public SysVar(object cx_p)
    {
      cx= cx_p;
    }

    public static Var New(object cx_p, Thread th)
    {
      Var v= th.mkv('0', "*temp");
      v.sy= new SysVar(cx_p);
      return v;
    }

    /// <summary>
    /// A string key resolves first to a registered getter, then to a registered method. A method
    /// match yields a 'u'-typed Var named "owner.key", with fa and ak holding the owner and key;
    /// for example, key "len" on a Var named "arr" gives "arr.len". Anything else goes to
    /// readIndex.
    /// </summary>
    public Var readIndexInternal(Var v, Var index) {
      if(index.ty=='s') {
        if(props.ContainsKey(index.s) &&
           props[index.s].get!=null) {
          return props[index.s].get(cx);
        }
        if(methods.ContainsKey(index.s)) {
          Var u= v.th.mkv('0', "*temp");
          u.ty= 'u';
          u.s= v.name+"."+index.s;
          u.name= u.s;
          u.fa=v;
          u.ak= index.s;
          return u;
        }
      }
      return readIndex(v, index);
    }
    public void assignIndexInternal(Var v, Var index, Var value) {
      // A non-string index, or a property without a setter, falls through to assignIndex.
      if(index.ty=='s' &&
         props.ContainsKey(index.s) &&
         props[index.str].set!=null) {
        props[index.str].set(cx, value);
        return;
      }
      assignIndex(v, index, value);
    }

    public delegate Var Method(object cx, List<Var> args);
    public delegate Var PropertyGetFn(object cx);
    public delegate void PropertySetFn(object cx, Var value);
    public struct PropertyHandlerPair {
      public PropertyGetFn get;
      public PropertySetFn set;
    }
    public void AddProp(string name, PropertyGetFn get, PropertySetFn set= null) {
      props[name]= new PropertyHandlerPair {get=get, set=set};
    }
    public void AddMethod(string name, Method m) {
      methods[name]= m;
    }
    public void CallMethodInternal(Var vthis, string name) {
      if(!methods.ContainsKey(name)) return;

      List<Var> args= new List<Var>();
      // At most 100 values are popped. The 'u'-typed value that stops the loop is consumed but not
      // passed on.
      for(int i=0; i<100; i++) { // arg unroll
        Var aarg= vthis.th.popv();
        if(aarg.ty=='u') { break; }
        args.Add(aarg);
      }

      vthis.th.pushv(methods[name](cx, args));
    }

    public static void NullRead(Var v) {}
    public static void NullAssign(Var v, Var value) { v.assignFromSys(value); }
    public static Var NullReadIndex(Var v, Var index) {
      // A miss never returns null. An absent key, a missing list or dictionary, or a negative or
      // out-of-range index all yield a new '0'-typed temporary.
      if(index.ty=='n' && v.a!=null && index.n>=0 && v.a.Count>index.n) {
        return v.a[(int)index.n];
      } else if(index.ty=='s' && v.d!=null && v.d.ContainsKey(index.s)) {
        return v.d[index.s];
      }
      return v.th.mkv('0', "*temp");
    }
    public static void NullAssignIndex(Var v, Var index, Var value) {
      // Pads the list with '0'-typed temporaries until the index exists. For example, index 3 on a
      // one-element list adds three, then slot 3 is replaced.
      if(index.ty=='n' && v.a!=null && index.n>=0) {
        while(v.a.Count <= index.n) {
          v.a.Add(v.th.mkv('0', "*temp"));
        }
        v.a[(int)index.n]= value;
      } else if(index.ty=='s' && v.d!=null) {
        v.d[index.s]= value;
      }
    }
    public static Var NullCall(object cx, List<Var> args) { return null; }
    public static void NullWatch(Var v) {}

    /// <summary>
    /// Builds a 'u'-typed Var whose call delegate is fn, so call_internal can invoke it with popped
    /// arguments.
    /// </summary>
    public static Var mkfn(Thread th, string name, object cx, SysCallFn fn) {
      Var f= th.mkv('u', name);
      f.sy= new SysVar(cx);
      f.sy.call= fn;
      f.sy.cx= cx;
      return f;
    }
    // externally provided method with arguments
    public void call_internal(Var v) {
      Var aarg;
      List<Var> args= new List<Var>();
      for(int i=0; i<100; i++) { // arg unroll
        aarg= v.th.popv();
        if(aarg.ty=='u') { break; }
        args.Add(aarg);
      }
      v.th.pushv(call(cx, args));
    }
  }
}
