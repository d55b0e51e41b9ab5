/*
 * Implements a dynamically typed script value whose kind is held in a one-character tag, and which
 * can be a number, string, array, function, null or a reference to another value. Reads first call
 * su() so that a value backed by a SysVar, or a temp standing for an element of a SysVar-backed
 * array, is refreshed from the system side. Writes go through assign, which follows the
 * destination's reference chain and then takes one of three routes: to the SysVar, to the indexed
 * system array, or to a local copy. A local copy may afterwards store the value back into its
 * remembered container slot and fire watches through the owning Thread. Operator overloads and
 * implicit conversions let host code mix Var with numbers, strings and booleans. Token is a
 * parse-tree node, and StEl pairs a Token with a second token and indices.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BreakStep
{
    /// <summary>
    /// An array keeps both a positional list (a) and a keyed dictionary (d); the 'a' constructor
    /// allocates both. A ref ('r') carries its meaning only in rf, so most members first walk rf
    /// until they reach a non-ref value.
    /// </summary>
    class Var
    {
        public char ty;     // n number/s string/a array/r ref/'0' null/u function?
        public String s;
        public double n;
        /// <summary>
        /// Holds the function's token for type 'u'; assign and assignFromSys copy it, and Equals
        /// and GetHashCode compare it.
        /// </summary>
        public Token t;     // funcs
        public Scope sc;
        public List<Var> a;
        public Dictionary<Var, Var> d;  // array/map
        /// <summary>
        /// ToString prints this after "function " for values of type 'u'.
        /// </summary>
        public String name = "(rv)";
        /// <summary>
        /// TriggerWatches fires each id here and removes any id the thread no longer lists in its
        /// watches.
        /// </summary>
        public List<int> w;    // watch ids 
        public Thread th;       // the thread that this belongs to

        /// <summary>
        /// byRef and setRef collapse chains, so when rf is set it points at a value that is not
        /// itself a ref.
        /// </summary>
        public Var rf;

        /// <summary>
        /// Set by indexGet on temps it returns from a SysVar-backed container. While fa.sy and ak
        /// are present, reads pull the element through readIndexInternal and writes go through
        /// assignIndexInternal.
        /// </summary>
        public Var fa;             // fake - original array (lets us re-search dictionary/alloc missing elements when someone changes the var)
        public Var ak;          // fake
        /// <summary>
        /// While this is non-null, isn reports the value as present even when ty is '0', and reads
        /// and writes are routed to it.
        /// </summary>
        public SysVar sy;           // fake fixed functions for dict

        /// <summary>
        /// Leaves th null.
        /// </summary>
        private Var() { ty = '0'; n = 0; }
        public Var(Thread pth) { th = pth; ty = '0'; }
        /// <summary>
        /// Only type 'a' allocates collections; every other type leaves its payload fields at their
        /// defaults.
        /// </summary>
        public Var(Thread pth, char p_ty)
        {
            th = pth;
            ty = p_ty;
            if (ty == 'a')
            {
                a = new List<Var>();
                d = new Dictionary<Var, Var>();
            }
        }

        /// <summary>
        /// The value constructors set no thread; assign later takes th from the source when it is
        /// still null.
        /// </summary>
        public Var(double pn) { ty = 'n'; n = pn; }
        public Var(String ps) { ty = 's'; s = ps; }
        public Var(int i) { ty = 'n'; n = i; }

        /// <summary>
        /// Copies through assign, so copying a ref yields another ref to the same target. Copying
        /// an array copies its elements recursively through cpa.
        /// </summary>
        public Var(Var r)
        {
            th = r.th;
            assign(r);
        }

        /// <summary>
        /// Follows the chain so the new ref points straight at the final target: with refs
        /// a-&gt;b-&gt;c, the result's rf is c.
        /// </summary>
        public static Var byRef(Var v)
        {
            Var b = new Var(v.th);
            b.ty = 'r';
            while (v.ty == 'r')
                v = v.rf;
            b.rf = v;
            return b;
        }

        public Var getRef() { return byRef(this); }

        /// <summary>
        /// Reset clears the payload first. Because isn follows refs and treats type '0' without sy
        /// as null, pointing at a null-like target leaves this var null instead of a ref.
        /// </summary>
        public void setRef(Var target)
        {
            Reset();
            if (isn(target))
                return;
            while (target.ty == 'r')
                target = target.rf;
            ty = 'r';
            rf = target;
        }

        public char Type  // type of ref destination (not ref itself) - for assembly/help system
        {
            get
            {
                // Also true for a ref chain that ends in a null value.
                if (isn(this))
                    return '0';
                Var v = this;
                while (v.ty == 'r')
                    v = v.rf;
                return v.ty;
            }
        }

        /// <summary>
        /// Throws a plain Exception carrying the message.
        /// </summary>
        void exn(String msg) { throw new Exception(msg); }

        /// <summary>
        /// Drops the current list and dictionary, then fills fresh ones from r through apa. Nested
        /// arrays are copied in turn because the Var copy constructor reaches cpa again, but the
        /// dictionary key objects are shared.
        /// </summary>
        public void cpa(Var r)   // note: only call within assignment!
        {
            if (isn(this))
                return;
            a = new List<Var>();
            d = new Dictionary<Var, Var>();
            apa(r);
        }

        /// <summary>
        /// For a SysVar-backed value, sy.read updates this in place. For a temp standing for an
        /// element of a SysVar-backed array, the element is read by its key and copied in through
        /// assignFromSys.
        /// </summary>
        public void su() { if (sy != null) sy.read(this); else { if (!isn(fa) && !isn(ak) && !isn(fa.sy)) assignFromSys(fa.sy.readIndexInternal(fa, ak)); } }

        /// <summary>
        /// Appends rather than replaces: list elements of r are added after the existing ones, and
        /// dictionary entries overwrite equal keys. For example, a=[1] merged with r.a=[2,3] gives
        /// [1,2,3]. Both sides are refreshed first.
        /// </summary>
        public void apa(Var r)   // note: only call within assignment!
        {
            if (isn(r) || isn(this))
                return;
            while (r.ty == 'r')
                r = r.rf;
            su();
            r.su();
            if (a == null) a = new List<Var>();
            if (d == null) d = new Dictionary<Var, Var>();
            if (r.d != null)
                foreach (var b in r.d.Keys)
                {
                    Var v = new Var(r.d[b]);
                    d[b] = v;
                }
            if (r.a != null)
                foreach (var v in r.a)
                    a.Add(new Var(v));
        }

        /// <summary>
        /// Resolves refs and refreshes before formatting. For an array only the list length is
        /// shown, so dictionary entries are not counted.
        /// </summary>
        public override string ToString()
        {
            Var v = this;
            if ((object)v == null)
                return "null";
            while (v.ty == 'r')
                v = v.rf;
            v.su();
            // Checked after the refresh, so a system value that reads as null prints "null".
            if (isn(this))
                return "null";
            switch (v.ty)
            {
                case 'n': return v.n.ToString();
                case 's': return v.s;
                case 'a': return "Array[" + v.a.Count + "]";
                case '0': return "null";
                case 'u': return "function " + v.name;
                default: throw new Exception("Value has unknown type");
            }
        }

        /// <summary>
        /// Leaves s, n and t untouched; only ty says which payload field is meaningful.
        /// </summary>
        void Reset() { ty = '0'; a = null; d = null; rf = null; sy = null; }  // clear to be assigned

        /// <summary>
        /// Copies only the payload by type. It leaves watches, fa/ak and the SysVar link alone, so
        /// refreshing from the system neither fires watches nor writes back.
        /// </summary>
        public void assignFromSys(Var cp)   // re-assign based on system call result 
        {
            if (isn(cp)) { ty = '0'; return; }
            ty = cp.ty;
            switch (cp.ty)
            {
                case 's': s = cp.s; return;
                case 'n': n = cp.n; return;
                case 'a': cpa(cp); return;
                case 'u': t = cp.t; return;
                case '0': return;
                default: exn("Unknown var type"); break;
            }
        }

        /// <summary>
        /// When the source is a ref, this var itself is rebound to the source's target. Otherwise
        /// the value is written into v, the end of this var's own ref chain, so assigning through a
        /// ref changes the shared target. The source is refreshed before either route.
        /// </summary>
        public void assign(Var cp, bool noWatch = false)
        {
            if ((object)this == null) return;
            // A C# null source clears this var itself, not its ref target.
            if ((object)cp == null) { Reset(); return; }
            if (th == null) th = cp.th;
            Var v = this;
            cp.su();
            while (v.ty == 'r') v = v.rf;
            if (cp != null && cp.ty == 'r')
                setRef(cp);
            else
            {
                while (cp != null && cp.ty == 'r') cp = cp.rf;
                if (v.th == null) v.th = cp.th;
                // The local copy is updated before sy.assign pushes the value to the system side.
                if (v.sy != null) { v.assignFromSys(cp); v.sy.assign(v, cp); }
                else if (!isn(v.ak) && !isn(v.fa) && !isn(v.fa.sy)) v.fa.sy.assignIndexInternal(v.fa, v.ak, cp);
                else
                {
                    // Clears stale fields such as rf and sy before the null type is copied.
                    if (isn(cp))
                        v.Reset();
                    v.ty = cp.ty;

                    // List and map are cleared rather than replaced so the cpa call below starts
                    // empty; a list or map shared with the source is kept, as it already holds the
                    // source's elements.
                    if (cp.a == null) v.a = null;
                    else if (v.a != null && v.a != cp.a) v.a.Clear();

                    if (cp.d == null) v.d = null;
                    else if (v.d != null && v.d != cp.d) v.d.Clear();

                    switch (cp.ty)
                    {
                        case 's': v.s = cp.s; break;
                        case 'n': v.n = cp.n; break;
                        // When v is cp itself, cpa would replace the lists before apa reads them
                        // and empty the array, so the copy is skipped.
                        case 'a': if (v.a != cp.a) v.cpa(cp); break;
                        case 'u': v.t = cp.t; break;
                        case '0': break;
                        default: exn("Unknown var type"); break;
                    }
                    // A var that still remembers a container and key is stored into that slot, and
                    // the link is then dropped so later writes are not stored again.
                    if ((object)v.fa != null && (object)v.ak != null)
                    {
                        v.fa[v.ak] = this;
                        v.fa = v.ak = null;
                    }
                    // Fires the watches on this var, not on the resolved target v; noWatch lets a
                    // caller suppress this.
                    if (!noWatch && w != null)
                        TriggerWatches();
                }
            }
        }

        /// <summary>
        /// The index steps back after a removal so the id that shifts into the freed position is
        /// not skipped.
        /// </summary>
        public void TriggerWatches()
        {
            if (w == null) return;
            for (int i = 0; i < w.Count; i++)
            {
                int wi = w[i];
                th.TriggerWatch(wi);
                if (!th.watches.ContainsKey(wi))
                {
                    w.RemoveAt(i); i--;
                }
            }
        }

        public String str
        {
            get { su(); return ToString(); }
            // A SysVar-backed value receives the string directly; anything else goes through
            // assign after the implicit string-to-Var conversion.
            set
            {
                if (sy != null) sy.assign(this, value);
                else assign(value);
            }
        }

        public double num
        {
            get
            {
                su();
                if (isn(this))
                    return 0;
                // Checked on this before refs are followed; a ref resolves to its target below.
                if (ty == 'n')
                    return n;
                Var v = this;
                while (v.ty == 'r')
                    v = v.rf;
                if (v.ty == 's')
                {
                    if (v.s.Length > 0)
                    {
                        if (v.s[0] == '#')  // #RRGGBB => 0xBBGGRR
                        {
                            String hs = v.s.Substring(1);
                            uint hv = Convert.ToUInt32(hs, 16);
                            // Six digits: "#FF8000" gives 0xFF8000, which becomes 0x0080FF. Three
                            // digits: "#F80" gives 0xF80, and each digit lands in the high nibble
                            // of its swapped byte, giving 0x0080F0.
                            if (hs.Length == 6)
                                hv = ((hv & 0xFF) << 16) | (hv & 0xFF00) | ((hv & 0xFF0000) >> 16);
                            else if (hs.Length == 3)
                                hv = ((hv & 0xF) << 20) | ((hv & 0xF0) << 8) | ((hv & 0xF00) >> 4);
                            else exn("HTML color codes using # should be 3 or 6 digits, or use 0x prefix for non-translated hex.");
                            return hv;
                        }
                        else if (v.s.Length > 1 && v.s[0] == '0' && (v.s[1] == 'x' || v.s[1] == 'X'))
                            return Convert.ToUInt32(v.s.Substring(2), 16);
                        else
                            return Convert.ToDouble(v.s);
                    }
                    else
                        return 0;
                }
                else
                    return 0;
            }
            // Routes through assign after converting the double to a number Var, so watches fire.
            set
            {
                assign(value);
            }
        }

        public bool tr   // ! not floating point safe (use explicit class comparison for floating values)
        {
            get
            {
                // An array is true when either its list or its dictionary holds entries, a string
                // when it is non-empty, and a function when it has a token.
                if (isn(this)) return false;
                Var v = this;
                v.su();
                while (v.ty == 'r')
                    v = v.rf;
                switch (v.ty)
                {
                    case 'n': return v.n != 0;
                    case 's': return v.s.Length > 0;
                    case 'a': return v.a.Count > 0 || v.d.Count > 0;
                    case '0': return false;
                    case 'u': return v.t != null;
                    default: exn("Unknown type"); return false;
                }
            }
        }
        /// <summary>
        /// True for a SysVar-backed value and for a temp that stands for an element of one.
        /// </summary>
        public bool isSystemVar { get { return sy != null || (fa != null && fa.sy != null && ak != null); } }

        /// <summary>
        /// The tolerance is relative to the larger magnitude: feq(1000, 1000.05) has an allowance
        /// of about 0.1 and returns true.
        /// </summary>
        public static bool feq(double a, double b, double factor = 0.0001) { double mx = Math.Max(Math.Abs(a), Math.Abs(b)) * factor; return Math.Abs(a - b) < mx; } // floating point equals

        public static implicit operator bool(Var v) { return v.tr; }

        /// <summary>
        /// Booleans become the numbers 1 and 0.
        /// </summary>
        public static implicit operator Var(bool b) { return new Var(b ? 1 : 0); }

        public static implicit operator Var(double pn) { return new Var(pn); }
        public static implicit operator Var(String ps) { return new Var(ps); }

        public static implicit operator string(Var v) { return v.str; }
        public static implicit operator double(Var v) { return v.num; }
        public static implicit operator float(Var v) { return (float)v.num; }
        /// <summary>
        /// The int and long conversions truncate toward zero, so 2.9 becomes 2 and -2.9 becomes -2.
        /// </summary>
        public static implicit operator int(Var v) { return (int)v.num; }
        public static implicit operator long(Var v) { return (long)v.num; }

        public static implicit operator Var(long pn) { return new Var((double)pn); }

        /// <summary>
        /// A string on either side concatenates with the other side's text, and two numbers add. A
        /// left-hand array gets a new array: a right-hand array's list is appended element by
        /// element, sharing the same element objects without the dictionary, and any other
        /// right-hand value is copied in as one element, so [1,2]+3 has three elements. Every other
        /// pairing gives a new null Var.
        /// </summary>
        public static Var operator +(Var l, Var r)
        {
            if (isn(l) || isn(r)) return null;
            Thread th = l.th != null ? l.th : r.th;
            while (l.ty == 'r') l = l.rf;
            while (r.ty == 'r') r = r.rf;
            l.su(); r.su();
            if (l.ty == 's') return l.s + r.str;
            else if (r.ty == 's') return l.str + r.s;
            else if (l.ty == 'n' && r.ty == 'n') return l.n + r.n;
            else if (l.ty == 'a')
            {
                Var v = new Var(th, 'a');
                v.a.AddRange(l.a);
                if (r.ty == 'a') v.a.AddRange(r.a);
                else { Var v2 = new Var(r); if (v2.th == null) v2.th = th; v.a.Add(v2); }
                return v;
            }
            else
                return new Var(th);
        }

        /// <summary>
        /// Refreshes both operands and rejects any non-number, including numeric strings.
        /// </summary>
        static void rqn(Var l, Var r) { l.su(); r.su(); if (l.ty != 'n' || r.ty != 'n') throw new Exception("Operands must be numbers"); }

        /// <summary>
        /// Subtraction, multiplication and division all require two numbers. Division follows
        /// double rules, so dividing by zero gives infinity or NaN instead of throwing.
        /// </summary>
        public static Var operator -(Var l, Var r)
        {
            if (isn(l) || isn(r)) return null;
            l.su(); r.su(); while (l.ty == 'r') l = l.rf; while (r.ty == 'r') r = r.rf; rqn(l, r);
            return l.num - r.num;
        }

        public static Var operator *(Var l, Var r)
        {
            if (isn(l) || isn(r)) return null;
            l.su(); r.su(); while (l.ty == 'r') l = l.rf; while (r.ty == 'r') r = r.rf; rqn(l, r);
            return l.num * r.num;
        }

        public static Var operator /(Var l, Var r)
        {
            if (isn(l) || isn(r)) return null;
            l.su(); r.su(); while (l.ty == 'r') l = l.rf; while (r.ty == 'r') r = r.rf; rqn(l, r);
            return l.num / r.num;
        }

        /// <summary>
        /// Returns a signed magnitude, not just -1/0/1: numbers 3 and 5 give -2, and a null against
        /// a number n gives -n. The case is picked from the two type characters joined together.
        /// Arrays compare by their total list and dictionary count. A number against a string
        /// compares the number's text.
        /// </summary>
        public double cmp(Var r)
        {
            Var l = this;
            if ((object)l != null) l.su();
            if ((object)r != null) r.su();
            // A C# null operand is treated as type '0'.
            string ty_l = "0";
            while (l != null && l.ty == 'r') l = l.rf;
            if (l != null) ty_l = l.ty.ToString();
            string ty_r = "0";
            while (r != null && r.ty == 'r') r = r.rf;
            if (r != null) ty_r = r.ty.ToString();
            string tys = ty_l + ty_r;
            switch (tys)
            {
                case "00": return 0;
                case "0n": return -r.n;
                case "n0": return l.n;
                case "nn": return l.n - r.n;
                case "ss": return string.Compare(l.s, r.s);
                case "ns": return string.Compare(l.n.ToString(), r.s);
                case "sn": return string.Compare(l.s, r.n.ToString());
                case "aa": return l.a.Count + l.d.Count - r.a.Count - r.d.Count;
                case "an": return l.a.Count + l.d.Count - r.n;
                case "na": return l.n - r.a.Count - r.d.Count;
                case "sa":              // sorting names & lists
                    if (r.d.Count > 0)
                        return -1;      // lists with labels come last
                    else
                    {
                        // The string is matched character by character against the list's entries
                        // read as one joined text. For "abc" against ["ab","c"]: "ab" matches and
                        // is used up, then "c" matches, the list and the string end together, and
                        // the result is 0.
                        string s = l.s;
                        List<Var> lst = r.a;
                        double mul = 1;
                        {
                            int lsti = 0;
                            int si = 0;
                            while (true)
                            {
                                if (lsti >= lst.Count)          // end of list - string goes first
                                {
                                    if (s.Length > si) return mul;
                                    else if (s.Length < si) return -mul;
                                    else return 0;
                                }
                                else if (si >= s.Length)        // end of string - list goes first
                                {
                                    if (lst.Count > lsti) return -mul;
                                    else if (lst.Count < lsti) return mul;
                                    else return 0;
                                }
                                else                            // compare letter to letter
                                {
                                    Var lstl = lst[lsti];
                                    String lsts = lstl.str;
                                    int li = 0;
                                    for (; si < s.Length && li < lsts.Length; si++, li++)
                                    {
                                        int cmp;
                                        if ((cmp = string.Compare(s[si].ToString(), lsts[li].ToString())) != 0)
                                            return mul * cmp;
                                    }

                                    // The next list entry is taken once the current list string ran
                                    // out, also when the string ended with it.
                                    if (li >= lsts.Length) lsti++;  // grab next list string if we finished the current one
                                }
                            }
                        }
                    }
                case "as":              // sorting lists & names
                    if (l.d.Count > 0)
                        return 1;       // lists with labels come last
                    else
                    {
                        string s = r.s;
                        List<Var> lst = l.a;
                        // The sign is flipped, so results are given from the list's side.
                        double mul = -1;
                        {
                            int lsti = 0;
                            int si = 0;
                            while (true)
                            {
                                if (lsti >= lst.Count)          // end of list - string goes first
                                {
                                    if (s.Length > si) return mul;
                                    else if (s.Length < si) return -mul;
                                    else return 0;
                                }
                                else if (si >= s.Length)        // end of string - list goes first
                                {
                                    if (lst.Count > lsti) return -mul;
                                    else if (lst.Count < lsti) return mul;
                                    else return 0;
                                }
                                else                            // compare letter to letter
                                {
                                    Var lstl = lst[lsti];
                                    String lsts = lstl.str;
                                    int li = 0;
                                    for (; si < s.Length && li < lsts.Length; si++, li++)
                                    {
                                        int cmp;
                                        if ((cmp = string.Compare(s[si].ToString(), lsts[li].ToString())) != 0)
                                            return mul * cmp;
                                    }

                                    if (li >= lsts.Length) lsti++;  // grab next list string if we finished the current one
                                }
                            }
                        }
                    }
                // A null sorts before any other value, and a function against anything gives a
                // descriptive exception. Every other pairing falls through to the generic
                // exception.
                default:
                    if (l.ty == '0') return -1;
                    if (r.ty == '0') return 1;
                    if (l.ty == 'u' || r.ty == 'u') exn("Function objects can only be tested for equality, not compared or sorted. (Did you mean to call the function?)");
                    break;
            }
            exn("Values can not be compared (" + tys + ")");
            return 0;
        }

        /// <summary>
        /// A Var holding the null type counts as equal to C# null. Otherwise the comparison is by
        /// value through Equals after both refs are resolved.
        /// </summary>
        public static bool operator ==(Var l, Var r)
        {
            if (isn(l)) return isn(r);
            if (isn(r)) return false;
            l.su(); r.su(); while (l.ty == 'r') l = l.rf; while (r.ty == 'r') r = r.rf;
            return l.Equals(r);
        }

        public static bool operator !=(Var l, Var r) {
            if (isn(l)) return !isn(r);
            if (isn(r)) return true;
            l.su(); r.su(); while (l.ty == 'r') l = l.rf; while (r.ty == 'r') r = r.rf;
            return !l.Equals(r);
        }

        /// <summary>
        /// Plain reference check, used for non-Var operands such as sy.
        /// </summary>
        static bool isn(object o) { return o == null; }

        /// <summary>
        /// Follows refs. A SysVar-backed value counts as present even with type '0'.
        /// </summary>
        static bool isn(Var v)
        {
            while ((object)v != null && v.ty == 'r')
                v = v.rf;
            if ((object)v == null)
                return true;
            if (v.sy != null) return false;
            return v.ty == '0';
        }

        /// <summary>
        /// A C# null or non-Var argument equals this only when this is null-typed. Arrays are equal
        /// only when they share the same list and dictionary objects, so a copied array is unequal
        /// to its source.
        /// </summary>
        public override bool Equals(object o)
        {
            Var l = this, r = o as Var;
            if (isn(o) || isn(r)) return isn(l) || l.ty == '0';
            l.su(); r.su();
            while (l.ty == 'r') l = l.rf;
            while (r.ty == 'r') r = r.rf;
            if (l.ty != r.ty)
                return false;
            switch (l.ty)
            {
                case 's': return l.s == r.s;
                case 'n': return l.n == r.n;
                case 'a': return l.a == r.a && l.d == r.d;  // reference comparison only
                case 'u': return l.t == r.t;
                case '0': return true;
                default: return true;
            }
        }

        /// <summary>
        /// Kept consistent with Equals so Var works as a dictionary key: strings and numbers hash
        /// by value, arrays by their collection objects.
        /// </summary>
        public override int GetHashCode()
        {
            Var v = this;
            if (isn(v)) return 0;
            su();
            while (v.ty == 'r') v = v.rf;
            switch (v.ty)
            {
                case 's': return v.s.GetHashCode();
                case 'n': return v.n.GetHashCode();
                case 'a': return v.a.GetHashCode() + v.d.GetHashCode();
                case 'u': return v.t.GetHashCode();
                case '0': return 0;
                default: return base.GetHashCode();
            }
        }

        /// <summary>
        /// Returns the stored element itself, not a copy, so a caller can assign into it.
        /// </summary>
        public Var this[Var k]
        {
            get
            {
                if ((object)this == null || (object)k == null) return null;
                su();
                return indexGet(k);
            }
            set
            {
                // A numeric key is truncated to int, and the list is padded with null Vars up to
                // it; setting index 3 on an empty list gives four entries, with 0-2 null. The
                // value object itself is stored. A null key is ignored, and other keys go into the
                // dictionary.
                if (isn(this) || isn(k)) return;
                while (k.ty == 'r') k = k.rf;
                if (!isn(sy)) sy.assignIndexInternal(this, k, value);
                else
                    switch (k.ty)
                    {
                        case 'n':
                            if (a == null) a = new List<Var>();
                            while (a.Count <= (int)k.n) a.Add(new Var(th, '0'));
                            a[(int)k.n] = value;
                            break;
                        case '0': return;
                        default:
                            if (d == null) d = new Dictionary<Var, Var>();
                            d[k] = value;
                            break;
                    }
            }
        }

        /// <summary>
        /// An element found in the array is returned as is. A missing string key or a numeric key
        /// on a non-list adds a new null element to this var's own list or dictionary and returns
        /// it, so a read creates the slot. A SysVar-backed container yields a detached temp that
        /// remembers this var and the key.
        /// </summary>
        Var indexGet(Var k)
        {
            if ((object)this == null) return null;
            Var v = this;
            Var t;
            k.su();
            while (v.ty == 'r') v = v.rf;
            if (v.sy != null)
            {
                // The temp is not stored anywhere. Its fa/ak make later su() reads and assign
                // writes go through the container's SysVar.
                t = th.mkv('0', "*temp");
                t.fa = this;
                t.ak = k;
                return t;
            }
            switch (v.ty)
            {
                case 's':
                    switch (k.ty)
                    {
                        case 'n':
                            t = new Var(th, 's');
                            // Returns a one-character string. An index outside the string throws
                            // from the string indexer.
                            t.s = v.str[(int)k.n].ToString();
                            return t;
                        default:
                            exn("[]: index to string was non numeric");
                            break;
                    }
                    break;
                default:
                    switch (k.ty)
                    {
                        case 'n':
                            if (v.a != null)
                            {
                                // A read past the end pads the array with null-typed temps, so
                                // reading index 5 of a 2-element array leaves 6 elements and returns
                                // the new element 5; a read in range adds nothing.
                                if (v.a.Count <= k.n)   // array didn't have item - expand to null
                                    v.a.Capacity = (int)k.n + 1;
                                for (int i = v.a.Count; i <= (int)k.n; i++)
                                    v.a.Add(th.mkv('0', "*temp"));
                                return v.a[(int)k.n];
                            }
                            break;
                        case 's':
                            // k.s is converted back to a Var here, which matches a string key
                            // because Equals and GetHashCode compare strings by value.
                            if (v.d != null && v.d.ContainsKey(k.s)) return v.d[k.s];
                            break;
                        case 'a':
                            exn("[]: An array can not be an index to another array");
                            break;
                        // A null index reads as C# null and creates nothing.
                        case '0':
                            return null;
                        default:
                            exn("[]: Unknown index type");
                            break;
                    }
                    break;
            }

            // var wasn't found

            {
                t = new Var(th, '0');      // null to start as we don't know the type to allocate the array as?
                switch (k.ty)
                {
                    case 'n':
                        if (a == null) a = new List<Var>();
                        // Count is padded with null-typed values, as in the lookup branch above.
                        if (k.n >= a.Count) a.Capacity = (int)k.n + 1;
                        while (a.Count <= (int)k.n) a.Add(new Var(th, '0'));
                        a[(int)k.n] = t;
                        break;
                    case 's':
                        if (d == null) d = new Dictionary<Var, Var>();
                        d[k] = t;
                        break;
                    default: exn("invalid array/object key"); break;
                }
                return t;
            }
        }
    }

    /// <summary>
    /// Holds the token t, a second token tkc and three integers; i and pi start at -1 and ph at 0.
    /// </summary>
    class StEl
    {
        public Token t;
        public Token tkc;
        public int i = -1;
        public int pi = -1;
        public int ph;
        public StEl(Token tp) { t = tp; }
    }

    /// <summary>
    /// A parse-tree node with its source position (ln, ch), a type character starting at '?', text
    /// in con, child tokens in sub and a parent in p.
    /// </summary>
    class Token
    {
        public char ty = '?';
        public int ln, ch;
        public string con = "";
        public List<Token> sub = new List<Token>();
        public Token p;
        public int idx;
        public Dictionary<string, Token> lbls;
        public Dictionary<string, Token> fns;
        public int touched;

        /// <summary>
        /// Detaches and empties the whole subtree depth first. ln, ch, idx, lbls, fns and touched
        /// are left as they were.
        /// </summary>
        public void Clear()
        {
            p = null;
            foreach (var t in sub)
                t.Clear();
            sub.Clear();
            ty = '?';
            con = "";
        }

        /// <summary>
        /// Formats as "ln:ch ty  con" with two spaces before the content.
        /// </summary>
        public override string ToString()
        {
            return ln + ":" + ch + " " + ty + "  " + con;
        }
    }
}
