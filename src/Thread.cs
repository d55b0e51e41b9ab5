/*
 * Runs a tokenized script one small step at a time as a resumable thread. Load pushes a tokenizer,
 * and step calls LoadContinue while the state is LOAD; once the tokenizer is ready, StartRun
 * builds the first frame and the global scope, and later steps go to stepIn. Execution state lives
 * in three stacks: ts holds frames (a token, a child index i, a phase ph, and the vs and ss
 * heights captured when the frame was pushed), ss holds scopes, and vs holds values. Each stepIn
 * call works only on the top frame: it either finishes the current child token or pushes a child
 * frame and bumps its own phase so it resumes once that child is done. Watches, sleeping and
 * sub-module imports park the thread in WAIT or LOAD; TriggerWatch and the LOAD branch of step set
 * it running again.
 */
using System;
using System.Diagnostics.Contracts;
using System.Collections.Generic;
using System.Linq;

namespace BreakStep
{
    class Thread
    {
        /// <summary>
        /// Name of the source being run; it switches to a sub-module's name while that module
        /// loads, and is restored from the tokenizer below when the module ends or is unloaded.
        /// </summary>
        public string sourceName;
        public enum State { LOAD, RUN, WAIT, SUSP, TERM, ERR };
        /// <summary>
        /// tst is the current state. pst gets the old value only when the Status setter is used,
        /// because several paths assign tst directly.
        /// </summary>
        public State tst;
        public State pst;

        /// <summary>
        /// Frame stack, used through Last, Add and RemoveAt; each frame's vsc and ssc record the vs
        /// and ss heights that endv, ends and popv must not go below.
        /// </summary>
        public List<tsel> ts = new List<tsel>();
        /// <summary>
        /// Scope stack; fvsc follows each scope's p outward from the last entry until it reaches an
        /// iso scope.
        /// </summary>
        public List<Scope> ss = new List<Scope>();
        /// <summary>
        /// Value stack; as a Stack, its LINQ First() is the most recently pushed value, which
        /// ReturnValue and the call path rely on.
        /// </summary>
        private Stack<vsel> vs = new Stack<vsel>();
        /// <summary>
        /// Set when loading or running fails; step wraps run-time exceptions with line, column and
        /// source name before storing them here.
        /// </summary>
        public Exception err = null;

        /// <summary>
        /// Receives modules imported with the 'run' form of the 'M' token; such an import throws
        /// when this is null.
        /// </summary>
        public Scheduler sch = null;

        /// <summary>
        /// Watches registered by 'I' tokens, keyed by id; while any exist, SoftEnd leaves the main
        /// script in WAIT instead of TERM.
        /// </summary>
        public Dictionary<int, Watch> watches = new Dictionary<int, Watch>();

        /// <summary>
        /// Both are set by the 'A' token: the wake time is now plus the evaluated number of
        /// seconds.
        /// </summary>
        public DateTime wakeTime;
        public bool sleeping = false;

        /// <summary>
        /// State of one 'watch (var) { ... }': the watched ref, a copy of its value, the 'I' token
        /// whose body TriggerWatch runs, and a snapshot of the variables visible when the watch was
        /// made.
        /// </summary>
        public class Watch
        {
            public Var v;
            public Var prev;
            public Token t;
            /// <summary>
            /// Ids come from a static counter shared by every thread; each new Watch takes the next
            /// number, starting at 1.
            /// </summary>
            public int id = nextId++;
            static int nextId = 1;
            /// <summary>
            /// Snapshot of visible variables, filled by md from the scopes at creation and copied
            /// into a fresh scope by TriggerWatch; it also holds _watch_id.
            /// </summary>
            public Dictionary<string, Var> sc = new Dictionary<string, Var>();
        }

        public ISystem sys = null;

        /// <summary>
        /// Copies entries from src into dest, keeping dest's existing entries unless overwrite is
        /// set; a null dictionary on either side makes it a no-op. With dest {x:1}, src {x:2, y:3}
        /// and overwrite false, dest becomes {x:1, y:3}.
        /// </summary>
        private static void md<K,V>(Dictionary<K,V> dest, Dictionary<K,V> src, bool overwrite) {
            if (dest == null || src == null) { return; }
            foreach (KeyValuePair<K, V> kvp in src) {
                bool keyExist = dest.ContainsKey(kvp.Key);
                if (!keyExist || (keyExist && overwrite)) {
                    dest[kvp.Key] = kvp.Value;
                }
            }
        }

        /// <summary>
        /// A thread made this way has no tokenizer and starts in TERM, so step does nothing until
        /// Load is called.
        /// </summary>
        public Thread()
        {
            tst = State.TERM;
        }

        // Make a new thread, and load the given source
        public Thread(String sourceCode, String srcName, ISystem p_sys, Scheduler sch_p) {
            sys = p_sys;
            // Load leaves the thread in LOAD; nothing runs until step has driven the tokenizer
            // through LoadContinue.
            Load(sourceCode, srcName, p_sys, sch_p);
        }

        /// <summary>
        /// Discards frames, values and every tokenizer, then starts tokenizing src in a fresh
        /// tokenizer. The push must come before tz is used, because tz reads the top of tzs. Scopes
        /// are left for StartRun to clear.
        /// </summary>
        public void Load(String src, String srcName, ISystem p_sys, Scheduler sch_p) {
            tzs.Clear();
            ts.Clear();
            vs.Clear();
            tzs.Push(new Tokenizer());
            sys = p_sys;
            tst = State.LOAD;
            sourceName = srcName;
            tz.sourceName = srcName;
            tz.LoadStart(src, srcName);
            sch = sch_p;
        }

        /// <summary>
        /// Throws without a position; ex below adds the line and column of a token when one is
        /// available.
        /// </summary>
        private void exn(String msg) {
            throw new Exception(msg);            
        }

        /// <summary>
        /// Tokenizer stack: the bottom entry holds the main script, and each sub-module import by
        /// an 'M' token pushes one more until SoftEnd or Unload pops it.
        /// </summary>
        private Stack<Tokenizer> tzs = new Stack<Tokenizer>();

        // Tokenizer on top of the stack
        public Tokenizer tz {
            // The top tokenizer is the one currently loading or running; frames compare against
            // tz.top to tell when a sub-module's top token has finished.
            get { return (tzs.Count > 0) ? tzs.Peek() : null; }
        }

        // Clear the token and variable stack; load top again; run top again
        public void Restart() {
            // Restart does nothing while loading; StartRun would return early in that state
            // anyway.
            if (tst == State.LOAD) { return; }
            ts.Clear();
            vs.Clear();
            // Drops sub-module tokenizers so only the bottom one remains, and its name becomes
            // sourceName again.
            while (tzs.Count > 1) {
                tzs.Pop();
            }
            if (tzs.Count > 0) {
                sourceName = tz.sourceName;
            }
            StartRun();
        }

        public int VarStackDepth { get { return vs.Count; } }
        public int TokenStackDepth { get { return ts.Count; } }

        /// <summary>
        /// Builds the first frame on the top token and a fresh global scope, then lets sys fill
        /// that scope through InitScope before switching to RUN.
        /// </summary>
        private void StartRun() {
            if (tst == State.LOAD) {
                return;
            }

            ts.Clear();
            pusht(tz.top, 0);
            ts[0].iso = true; // Make isolation layer
            // pusht captured ssc before ss was cleared, so it is set to 1 here; ends on the top
            // frame then keeps the global scope at ss[0].
            ts[0].ssc = 1;
            
            ss.Clear();
            pushs(tz.top);
            // An iso global scope is where fvsc's outward search stops.
            ss[0].iso = true;
            sys.InitScope(this, ss[0].v);
            tst = State.RUN;
        }

        /// <summary>
        /// Setting Status moves the old state into pst; code that writes tst directly leaves pst
        /// unchanged.
        /// </summary>
        public State Status {
            get { return tst; }
            set {
                pst = tst;
                tst = value;
            }
        }

        private void ex(string msg, Token tk) {
            if (tk == null) {
                throw new Exception(msg);
            }
            throw new Exception(String.Format("{0} at line {1} ch {2}", msg, tk.ln, tk.ch));
        }
        /// <summary>
        /// Uses the top frame's current child as the position while the frame's index is still
        /// inside its children; otherwise the error has no position.
        /// </summary>
        private void ex(string msg) {
            Token tk = null;
            if (ts.Count > 0) {
                var tcs = ts.Last().t; // top current stack
                if (tcs.sub.Count > ts.Last().i) {
                    tk = tcs.sub[ts.Last().i];
                }
            }
            ex(msg, tk);
        }

        /// <summary>
        /// Before the push, a var with an sy hook gets read called with the ref, and the var's th
        /// is pointed at this thread.
        /// </summary>
        public void pushv(Ref vp) {
            if ((vp.v != null) && (vp.v.sy != null)) {
                vp.v.sy.read(vp);
            }
            vp.v.th = this;
            vs.Push(vp);
        }

        /// <summary>
        /// Pops only values above the top frame's vsc mark; at or below the mark, a fresh temporary
        /// var is returned instead, so an expression never takes values that belong to an outer
        /// frame. With vsc 2 and three values on the stack, the first call pops and the second
        /// returns an empty temp.
        /// </summary>
        public Ref popv() {
            if (vs.Count > ts.Last().vsc) {
                return vs.Pop().rv;
            } else {
                return mkv();
            }
        }

        /// <summary>
        /// Looks the name up in the scope chain first; if no scope holds it, falls back to a
        /// function declared on the current token or one of its ancestors, and returns null when
        /// neither exists. A scope hit stamps the var with the innermost scope, which a later call
        /// of that var pushes back onto ss.
        /// </summary>
        public Ref fv(String name, bool p_throw = false)
        {
            Scope sc = fvsc(name);
            Ref ret;
            if (sc == null)
            {
                Var v = ffn(name);
                if (isnr(v)) { return null; }
                return new Ref(v);
            }
            
            ret = new Ref(sc.v, name);
            ret.v.sc = (ss.Count > 0) ? ss.Last() : null;
            return ret;            
        }

        // find the scope where a var is
        private Scope fvsc(String name, bool p_throw = false) {
            // Walks from the innermost scope outward via p and stops after the first iso scope, so
            // names below an isolation layer are hidden. With p_throw set, a miss throws with the
            // current token's position instead of returning null.
            if (ss.Count == 0)
            {
                return null;
            }
            Scope sc = ss.Last();
            do
            {
                if (sc.v != null && sc.v.ContainsKey(name))
                {
                    return sc;
                }
                if (sc.iso)
                {
                    break;
                }
                sc = sc.p;
            }
            while (sc != null);
            if (p_throw) {
                ex("Variable not found: '" + name + "'");
            }
            return null;
        }

        // find a function, given a name
        private Var ffn(String name)
        {
            // Searches the fns table of the top frame's token, then each parent token up to the
            // root, so the nearest declaration wins. The result is a new 'u' var pointing at the
            // declaring token and stamped with the innermost scope.
            for (Token cs = ts[ts.Count - 1].t; cs != null; cs = cs.p)
            {
                if ((cs.fns != null) && (cs.fns.ContainsKey(name)))
                {
                    Var ret = mkv('u', cs.fns[name].con);
                    ret.t = cs.fns[name];
                    ret.sc = (ss.Count > 0) ? ss.Last() : null;
                    return ret;
                }
            }
            return null;
        }

        // Push a token onto the token stack
        public void pusht(Token t, int i = 0) {
            // The new frame records the current vs and ss heights; endv, ends, popv and pops all
            // measure against these marks. i is the child index the frame starts at.
            tsel tss = new tsel(t);
            tss.i = i;
            tss.vsc = vs.Count; // capture vs height
            tss.ssc = ss.Count; // capture scope height
            ts.Add(tss);
        }

        // Pop a token from the token stack
        public void popt() {
            if (ts.Count == 0) {
                exn("Stack underflow");
            }
            // Scopes above the frame's recorded height are dropped before the frame itself, so a
            // block's scope goes away with its frame.
            ends();
            ts.RemoveAt(ts.Count - 1);
        }

        /// <summary>
        /// The new scope links to the current innermost scope, or to none when ss is empty; it is
        /// returned so callers can fill its v table.
        /// </summary>
        public Scope pushs(Token t = null) {
            ss.Add(new Scope(t,(ss.Count > 0) ? ss.Last() : null));
            return ss.Last();
        }

        /// <summary>
        /// Returns null when ss is already below the frame's height; otherwise returns the scope
        /// that is innermost after the removal.
        /// </summary>
        public Scope pops() {
            // Drop the innermost scope if it is above the frame's scope height
            var depth = ts.Last().ssc;
            if (ss.Count > depth)
            {
                ss.RemoveAt(ss.Count - 1);
            }
            return (ss.Count < depth) ? null : ss.Last();
        }

        // Declare a variable
        private Ref decl(String name) {
            // Declares only in the innermost scope, replacing any entry with the same name there;
            // the returned ref goes through the table and name.
            Var v = mkv('0', name);
            ss.Last().v[name] = v;
            return new Ref(ss.Last().v, name);
        }

        // Make a variable
        public Var mkv(char ty = '0', string name = "*temp") {
            // The default type '0' and name "*temp" make a temporary; popv, ReturnValue and
            // several error paths return these rather than null.
            Var r = new Var(this, ty);
            r.name = name;
            return r;
        }


        // Is a null reference
        private bool isnr(object o) { return o == null; }

        // v-stack marker
        public void begv() { ts.Last().vsc = vs.Count; }
        /// <summary>
        /// Pops values down to the top frame's vsc mark set by begv or pusht; finding the stack
        /// already below the mark means something popped past it, and that throws with the frame's
        /// token position.
        /// </summary>
        public void endv()
        {
            int depth = ts.Last().vsc;
            while (vs.Count > depth) { vs.Pop(); }
            if (vs.Count < depth) {
                ex("Var stack corrupted, too many pops.", ts.Last().t);
            }
        }

        /// <summary>
        /// Does for scopes what endv does for values: removes scopes above the frame's ssc and
        /// throws when fewer remain.
        /// </summary>
        public void ends()
        {
            var depth = ts.Last().ssc;
            while (ss.Count > depth) { ss.RemoveAt(ss.Count - 1); }
            if (ss.Count < depth) {
                ex("Scope stack corrupted, too many pops.");
            }
        }

        /// <summary>
        /// After TERM, the most recently pushed value is the result; HardExit and a top-level
        /// return both push their value just before ending. In any other state, or with an empty
        /// stack, a fresh temp is returned.
        /// </summary>
        public Var ReturnValue {
            get {
                if (tst == State.TERM && vs.Count > 0)
                {
                    return vs.First().rv.v;
                }
                return mkv();
            }
        }


        /// <summary>
        /// Truncates toward zero to a long and keeps its low 52 bits, so bt(5.9) is 5 and bt(-1) is
        /// 4503599627370495 (2^52 - 1).
        /// </summary>
        private static long bt(double n) {
            return ((long)n) & 0x000FFFFFFFFFFFFF;
        }

        /// <summary>
        /// Runs one unit of work for the current state; ERR, TERM, SUSP and WAIT do nothing, so
        /// something outside decides when the thread moves again.
        /// </summary>
        public void step()
        {
            switch (tst)
            {
                case State.ERR: break; // nop (outer exec should halt us)
                case State.TERM: break;
                case State.SUSP: break;
                case State.LOAD:
                    if (tzs.Count == 0) {
                        err = new Exception("Tokenizer stack is empty.");
                        Status = State.ERR;
                        return;
                    }
                    // While LoadContinue returns true, the thread stays in LOAD and the next step
                    // calls it again; only a false return is checked against the tokenizer's
                    // status.
                    if (!tz.LoadContinue())
                    {
                        switch (tz.Status) {
                            case Tokenizer.State.ERR:
                                tst = State.ERR;
                                err = tz.err;
                                break;
                            case Tokenizer.State.READY:
                                // For the main script, StartRun then builds the frames; for a
                                // sub-module, the importing 'M' frame is already at phase 2 and
                                // pushes the module's top token on the next step.
                                tst = State.RUN;
                                // A sub-module goes on in the importing script's frames.
                                if (tzs.Count <= 1) { StartRun(); }
                                break;
                            default:
                                tst = State.ERR;
                                err = new Exception("Parser in an undefined state");
                                break;
                        }
                    }
                    break;
                case State.RUN:
                    try {
                        stepIn();                        
                    }
                    catch (Exception e) {
                        // Any exception during a run step becomes err, carrying the current frame
                        // token's line and column, the source name and the inner stack trace; the
                        // thread goes to ERR with its frame stack left as it was.
                        if (ts.Count > 0) {
                            Token t = ts.Last().t;
                            err = new Exception(String.Format("{0},{1} {2}: {3} \r\n(internal info)\r\n{4}", t.ln, t.ch, tz.sourceName, e.Message, e.StackTrace), e);
                        } else {
                            err = e;
                        }
                        tst = State.ERR;
                    }
                    break;
            }
        }
        /// <summary>
        /// Performs one phase of the top frame's current child token ct. A case that sets adv
        /// finishes ct, and the frame moves to its next child. A case that leaves adv false has
        /// usually pushed a child frame, and ph is bumped so this case resumes at the next phase
        /// once that frame has been popped. Cases that return directly skip this bookkeeping,
        /// either because they set ph themselves or because scts may no longer be on the stack.
        /// </summary>
        public void stepIn()
        {
            tsel scts = ts.Last();
            Token t = scts.t;
            // A negative index is treated as the first child.
            if (scts.i < 0) { scts.i = 0; }
            int i = scts.i;
            int s = t.sub.Count;
            int ph = scts.ph;
            // nt lets 'var' and the dot operator look one token ahead.
            Token ct = (i < s) ? t.sub[i] : null; //current token
            Token pt = (i > 0 && i <= s) ? t.sub[i - 1] : null; //prev token
            Token nt = (i < (s - 1)) ? t.sub[i + 1] : null; //next token

            if (i < s)
            {
                Ref r;
                Ref vA = null;
                bool adv = false; // move on to the next token when done

                switch (ct.ty)
                {
                    case 'T': //should never happen
                        ex("Top should not be a sub element");
                        break;
                    case '{': // isolated scope
                        // pusht comes before pushs, so the block frame's ssc excludes the block's
                        // own scope, and popping that frame through popt removes the scope. By ph
                        // 1 the block's frame has run out and been popped.
                        if (ph == 0) { pusht(ct); pushs(ct); }
                        if (ph == 1) { adv = true; }
                        break;
                    case ';': // statement end
                        // An empty statement whose top value is a 'u' function var drops that
                        // value at once. Otherwise ph 0 marks the value height and runs the
                        // statement's children, and ph 1 throws away whatever they left behind.
                        if (ct.sub.Count == 0 && vs.Count > 0 && (vs.Peek().rv != null && vs.Peek().rv.v != null && vs.Peek().rv.v.ty == 'u')) {
                            vs.Pop(); // Discard last return value, it's a fun :)
                            adv = true;
                            break;
                        }
                        if (ph == 0) { begv(); pusht(ct); }
                        if (ph == 1) { endv(); adv = true; }
                        break;
                    case '-': // op with left,right pairs
                        Token lph = null; // left pair head
                        Token rph = null; // right and beyond head
                        // The operator's children must be an 'l' pair followed by an 'r' pair; the
                        // left side runs first, so its value sits below the right side's.
                        if (ct.sub.Count >= 1 && ct.sub[0].ty == 'l') { lph = ct.sub[0]; }
                        if (ct.sub.Count >= 2 && ct.sub[1].ty == 'r') { rph = ct.sub[1]; }
                        if (lph == null || rph == null) {
                            ex("Operator missing left/right pair", ct);
                        }
                        if (ph == 0) { begv(); pusht(lph); }
                        if (ph == 1) { // check early exit conditions
                            // The left value decides whether the right side runs. For 0 && x, the
                            // 0 is pushed back as the result and x is never evaluated; otherwise
                            // the right frame is pushed with adv already set, so its value is the
                            // result once that frame is popped.
                            if (ct.con == "&&" || ct.con == "and") {
                                Var A_var = popv();
                                adv = true;
                                if (!A_var.tr) { pushv(A_var); break; }
                                pusht(rph); // right side gives the result
                            } else if (ct.con == "||" || ct.con == "or") {
                                Var A_var = popv();
                                adv = true;
                                if (A_var.tr) { pushv(A_var); break; }
                                pusht(rph); // right side gives the result
                            } else {
                                // Every other operator runs the right side and comes back at ph 2
                                // with both values on the stack.
                                pusht(rph);
                            }
                        }
                        if (ph == 2) {
                            Var B_var, A_var;
                            // B comes off first because the right side was pushed last.
                            Ref B = popv();
                            Ref A = popv();
                            A_var = A.v;
                            B_var = B.v;
                            endv(); // Makes these invalid
                            switch (ct.con) 
                            {
                                case "+": r = A_var + B_var; break;
                                case "-": r = A_var - B_var; break;
                                case "*": r = A_var * B_var; break;
                                case "/": r = A_var / B_var; break;
                                // '%' and 'mod' use the C# remainder on num, so -7 % 3 gives -1.
                                case "%": r = A_var.num % B_var.num; break;
                                case "mod": r = A_var.num % B_var.num; break;
                                case "%=": A_var.assign(A_var.num % B_var.num); r = A_var; break;
                                case "==":
                                    // Equality and ordering go through cmp and yield 1.0 or 0.0;
                                    // for example, 2 < 3 gives 1.0.
                                    r = (A_var.cmp(B_var) == 0) ? 1.0 : 0.0; break;
                                case "!=": case "<>":
                                    r = (A_var.cmp(B_var) == 0) ? 0.0 : 1.0; break;
                                case "&&": case "and":
                                    ex("Interpreter bug, || past end phase", ct);
                                    r = null;
                                    break;
                                case "||": case "or":
                                    ex("Interpreter bug, && past end phase", ct);
                                    r = null;
                                    break;
                                case "^^": case "xor":
                                    // Logical xor compares the truth of each side, not its value.
                                    r = ((A_var.tr != B_var.tr)); break;
                                case "@=":
                                    A.AssignRef(B); // assign var in A's root to B
                                    r = A;
                                    break;
                                case "=":
                                    // '=' takes the AssignRef path only when the right side came
                                    // from '@' and so has xr set; otherwise it uses AssignValue.
                                    if (B.xr)
                                    {
                                        A.AssignRef(B); // assign var in A's root to B
                                    }
                                    else {
                                        A.AssignValue(B);
                                    }
                                    r = A;
                                    break;
                                // Each compound assignment writes the result into A's var and
                                // returns that var, so the expression's value is the updated
                                // variable.
                                case "+=": A_var.assign(A_var + B_var); r = A_var; break;
                                case "-=": A_var.assign(A_var - B_var); r = A_var; break;
                                case "*=": A_var.assign(A_var * B_var); r = A_var; break;
                                case "/=": A_var.assign(A_var / B_var); r = A_var; break;
                                case "<": r = (A_var.cmp(B_var) < 0) ? 1.0 : 0.0; break;
                                case "<=": r = (A_var.cmp(B_var) <= 0) ? 1.0 : 0.0; break;
                                case ">": r = (A_var.cmp(B_var) > 0) ? 1.0 : 0.0; break;
                                case ">=": r = (A_var.cmp(B_var) >= 0) ? 1.0 : 0.0; break;
                                case "&":
                                    // '&' and '|' convert through 32-bit integers, so fractions
                                    // are dropped: 6 & 3 is 2 and 6 | 3 is 7.
                                    r = (double)((((uint)A_var.num) & ((uint)B_var.num)) & 0x000FFFFFFFFFFFFF); break;
                                case "|":
                                    r = (double)(((uint)(((int)A_var.num) | ((int)B_var.num))) & 0x000FFFFFFFFFFFFF); break;
                                case "&=":
                                    A_var.assign((double)((((uint)A_var.num) & ((uint)B_var.num)) & 0x000FFFFFFFFFFFFF)); r = A_var; break;
                                case "|=":
                                    A_var.assign((double)(((uint)(((int)A_var.num) | ((int)B_var.num))) & 0x000FFFFFFFFFFFFF)); r = A_var; break;
                                // '^' is the exponent operator, so 2 ^ 3 is 8; bitwise xor is
                                // '+^'.
                                case "^": r = Math.Pow(A_var.num, B_var.num); break;
                                case "^=": A_var.assign(Math.Pow(A_var.num, B_var.num)); r = A_var; break;
                                // '+^' xors the 52-bit forms that bt produces: 6 +^ 3 is 5.
                                case "+^":
                                    r = (double)(bt(A_var.num) ^ bt(B_var.num)); break;
                                case "+^=":
                                    A_var.assign(bt(A_var.num) ^ bt(B_var.num)); r = A_var; break;
                                // Shifts work on the 52-bit form and mask again, so 1 << 4 is 16
                                // but 1 << 52 is 0, because the set bit falls outside the mask.
                                case "<<":
                                    r = (double)(bt(bt(A_var.num) << ((int)B_var.num))); break;
                                case ">>":
                                    r = (double)(bt(bt(A_var.num) >> ((int)B_var.num))); break;
                                case "<<=":
                                    A_var.assign(bt(bt(A_var.num) << ((int)B_var.num))); r = A_var; break;
                                case ">>=":
                                    A_var.assign(bt(bt(A_var.num) >> ((int)B_var.num))); r = A_var; break;
                                // Unary operators read only B, the right side's value.
                                case "!": case "not":
                                    r = B_var.tr ? 0.0 : 1.0; break;
                                case "~":
                                    // '~' flips the low 32 bits, so ~0 is 4294967295.
                                    r = (double)(0xFFFFFFFF ^ ((uint)(B_var.num))); break;
                                case "@":
                                    // '@' wraps B in a new Ref flagged xr, which a following '='
                                    // uses to bind by reference.
                                    r = new Ref(B);
                                    r.xr = true;
                                    break;
                                case "$":
                                    // '$' follows the chain of 'r' vars to its end and hands the
                                    // last var to sys.Resolve.
                                    while (B_var.ty=='r')
                                    {
                                        B_var = B_var.rf;
                                    }
                                    r = sys.Resolve(this, B_var);
                                    break; // finish resolve, it's done
                                default:
                                    exn("Unknown operator '" + ct.con + "'");
                                    r = mkv();
                                    break;
                            }
                            // The result replaces the pair's values, which endv cleared above the
                            // mark.
                            pushv(r);
                            adv = true;
                        }
                        break;
                    case 'a':
                        adv = true;
                        // 'var' only sets a flag on the frame; the next identifier token does the
                        // declaring.
                        if (ct.con == "var") {
                            if (nt == null || nt.ty != 'a') {
                                ex("No name following 'var'");
                            }
                            scts.vdecl = true;
                            break;
                        }
                        if (scts.vdecl) {
                            // Only the innermost scope is searched, so a block may shadow an
                            // outer name.
                            Scope sc;
                            sc = ss.Last().v.ContainsKey(ct.con) ? ss.Last() : null;
                            if (sc == null) {
                                r = decl(ct.con);
                            } else {
                                // An existing name is reused rather than rejected when the
                                // innermost scope belongs to an 'f', 'w' or 'd' token; those loop
                                // scopes stay on ss across passes, so a declaration that runs
                                // again while such a scope is innermost finds the same variable.
                                if ("fwd".Contains(sc.t.ty)) { // find forward declaration
                                    r = sc.v[ct.con];
                                } else {
                                    ex("Var already declared in this scope: " + ct.con);
                                    r = null;
                                }                                
                            }
                            pushv(r);
                            scts.vdecl = false;
                            break;
                        }

                        // A plain identifier is resolved through the scopes and then through
                        // declared functions; an unknown name is an error.
                        r = fv(ct.con);
                        if (isnr(r)) {
                            ex("Var '" + ct.con + "' not found", ct);
                        }
                        pushv(r); // accept initial ref into expr
                        break;
                    case 'R':
                        if (ph == 0) { begv(); pusht(ct); break; }
                        if (ph == 1) {
                            r = popv();
                            endv();
                            ends(); // clean up ss bleeding from functions
                            // Frames are popped until only the top frame is left or a function
                            // body frame is reached, meaning one whose token's parent is a 'u'
                            // token. The popt after the loop removes that body frame too, and the
                            // returned value is then pushed for the caller.
                            while (ts.Count > 0 && (ts.Last().t.ty != 'T'))
                            {
                                if (ts.Last().t.p.ty=='u') { break; }
                                popt();
                            }
                            if (ts.Count > 1)
                            {
                                popt();
                            }
                            // discard current level of evaluation						
                            pushv(r);
                            // A return at top level has no caller, so it ends the script through
                            // SoftEnd.
                            if (ts.Count <= 1)
                            {
                                SoftEnd();
                            }
                            return; // exit loop immediately.
                        }
                        break;
                    case 'X': // exit, with the value as the thread's return value
                        // ph 0 evaluates the exit value; the next visit takes it and ends the
                        // thread at once, whatever frames are open.
                        if (ph == 0) { begv(); pusht(ct); break; }
                        r = popv();
                        endv();
                        HardExit(r);
                        return;
                    case 'u': // Is a function-type
                        // A function literal becomes a 'u' var that points at its own token; a
                        // later call pushes that token as the function frame.
                        r = mkv('u', ct.con);
                        r.v.t = ct;
                        pushv(r);
                        adv = true;
                        break;
                    case 'Q': case 'q': // is a quoted string type
                        r = ct.con;
                        pushv(r);
                        adv = true;
                        break;
                    case 'n': // is a number type
                        // The number is read as Var.num reads text: 0x hex, #RRGGBB colour, or
                        // decimal with the current culture's format rules.
                        r = ((Var)ct.con).num;
                        pushv(r);
                        adv = true;
                        break;
                    case '.': // dot operator
                        if (nt == null) {
                            ex("Dot (.) missing operands", ct);
                        }
                        if (nt.ty != 'a' && nt.ty != 'q' && nt.ty != 'Q') { ex("Syntax error following '.'"); }
                        Var sv = popv();
                        // The member is looked up by the next token's text, and that name token is
                        // skipped, so "a . b" moves the index two places: once with scts.i++ here
                        // and once more through adv.
                        r = sv[nt.con];
                        pushv(r);
                        scts.i++; // skip next one
                        adv = true;
                        break;
                    case '[': // array index, also array constructor                        
                        if (ct.sub.Count == 0) { pushv(mkv('a')); adv = true; break; } // empty array
                        if (ph==0)
                        {
                            // The value before '[' is the one being indexed. It is popped and
                            // pushed back above a fresh mark so the index value lands on top of
                            // it; ph 1 then takes the index, then the object, and pushes the
                            // element.
                            Var av = popv();
                            begv(); // mark the pair
                            pushv(av); pusht(ct); // keep the lhs, and eval index
                        }
                        if (ph==1)
                        {
                            Var v = popv();
                            Var av = popv(); // lhs pulled from stack
                            endv(); // pure indexes
                            pushv(av[v]); // done!
                            adv = true;
                        }
                        break; 
                    case '(': // function call, round brackets
                        adv = true; // a call moves on once done
                        if (ph == 0)
                        {
                            // A call follows a value pushed in this frame; otherwise it is a group.
                            if (vs.Count <= scts.vsc)
                            {
                                pusht(ct); break; // parenthesis
                            }
                            // When '(' is the first child of a 'u' frame, the function is being
                            // entered, and its parameter list binds the argument values already on
                            // the stack to names in a new scope.
                            if (t.ty == 'u' && i == 0)
                            { //decl before call!
                                Scope isc = pushs(ct);
                                tsel itss = ts[ts.Count - 1];
                                if (ct.sub.Count > 0)
                                {
                                    bool thisIsProto = false;
                                    if (ct.sub[0].ty==',')
                                    {
                                        // Arguments are evaluated last to first, so the first
                                        // argument is on top and is popped for the first
                                        // parameter. If a pop hits the function value itself,
                                        // fewer arguments were passed than there are parameters,
                                        // and that parameter and all later ones get fresh temps.
                                        for (int ix = 0; ix < ct.sub[0].sub.Count; ix++)
                                        {
                                            Token tp = ct.sub[0].sub[ix].sub[0];
                                            if (tp.ty != 'a') { ex("Bad parameter name",tp); }
                                            if (!thisIsProto)
                                            {
                                                vA = popv();
                                                if (vA.v!=null && vA.v.t == t)
                                                {
                                                    thisIsProto = true;
                                                }
                                            }
                                            if (thisIsProto) {
                                                vA = mkv();
                                            }
                                            vA.v.name = tp.con;
                                            isc.v[tp.con] = vA;
                                        }
                                    }
                                    else
                                    {
                                        if (ct.sub[0].ty != 'a') { ex("Bad parameter name",ct.sub[0]); }
                                        if (!thisIsProto)
                                        {
                                            vA = popv();
                                            if (vA.v != null && vA.v.t == t)
                                            {
                                                thisIsProto = true;
                                                vA = mkv();
                                            }
                                        }
                                        vA.v.name = ct.sub[0].con;
                                        isc.v[vA.v.name] = vA;
                                    }
                                }

                                // Discard the rest, down to the function prototype
                                do
                                {
                                    // Whatever is left above the frame's mark, such as surplus
                                    // arguments, is popped until the function value itself comes
                                    // off; a var whose v is null also stops the loop.
                                    vA = popv();
                                    if (vA.v == null) { break; }
                                    if (vA.v.t == t) { break; } // we ended on the function prototype
                                } while (vs.Count > ts.Last().vsc);
                        
                                break; // parenthesis
                            }

                            // We have some value on the value stack...
                            vA = vs.First().rv; // peek the top of the v stack
                            Var fv = vA.v;
                            fv.su(); // ensure unpacked
                            // A 'u' value makes this a call. For a script function, its token
                            // becomes a new frame and each argument then gets its own frame on top
                            // of it, so the arguments run first, last to first, before the
                            // function frame starts.
                            if (fv.ty == 'u') {
                                if (!fv.isSystemVar)
                                {
                                    pusht(fv.t); // push the sa prototype
                                    ts.Last().vsc--; // the prototype belongs to the call frame
                                    if ((fv.sc != null) && !fv.isSystemVar)
                                    {
                                        // The scope stamped on the function var at lookup is
                                        // pushed back after the function frame captured its ssc,
                                        // so the body sees that scope's chain and the scope is
                                        // dropped when the function frame is popped. ph 3 together
                                        // with the return below keeps the caller from advancing
                                        // until the call is done.
                                        ss.Add(fv.sc);
                                        scts.ph = 3; // push in scope so we have nice things.
                                    }
                                }
                                if (ct.sub.Count > 0)
                                {
                                    if (ct.sub[0].ty == ',') // change behavior based on parameter
                                    {
                                        for (int ix = 0; ix < ct.sub[0].sub.Count; ix++)
                                        {
                                            pusht(ct.sub[0].sub[ix]); // push each parameters
                                        } 
                                    }
                                    else {
                                        pusht(ct);  // push anything else as one
                                    }                                    
                                }
                                // A system function is called at ph 2 once its argument frames
                                // finish; scv remembers which var to call.
                                if (fv.isSystemVar) {
                                    scts.ph = 2;
                                    scts.scv = fv;
                                    return;
                                }
                                // Without a pushed scope the caller advances now; the function and
                                // argument frames above it still run before its next child.
                                if (scts.ph != 3) { break; }
                                return; // Scope push usually causes weirdness
                            }

                            // otherwise, it's just parenthesis
                            pusht(ct);
                            break;
                        }

                        if (ph == 1) { pushv(mkv()); break; } //funcs return a value on value stack
                        if (ph == 2)
                        {
                            // Call syscall
                            if (scts.scv==null) { ex("Internal error making system call",ct); }

                            // The call goes to the var's sy hook when set, otherwise to
                            // CallMethodInternal on fa's sy with fa and ak; scv is cleared in
                            // every case.
                            if (scts.scv.sy != null)
                            {
                                scts.scv.sy.call_internal(scts.scv);
                            }
                            else if ((scts.scv.fa != null) && (scts.scv.ak != null) && (scts.scv.fa.sy != null))
                            {
                                scts.scv.fa.sy.CallMethodInternal(scts.scv.fa, scts.scv.ak);
                            }
                            scts.scv = null;
                            break;
                        }
                        if (ph == 3)
                        {
                            // End PH --- do nothing
                            break;
                        }
                    break;

                    case 'i':
                        // An 'if' needs a 'c' first child; its own frame then walks its 'c' and
                        // 'e' children in order.
                        if (ct.sub.Count==0 || ct.sub[0].ty != 'c') { ex("'if' missing condition"); }

                        pusht(ct);
                        adv = true;
                        break;
                    case 'c':
                        if (scts.t.ty != 'i') { break; } // Cheap way to make c,x,x sequence
                        if (ph == 0) {
                            begv();
                            pusht(ct.sub[0]);
                        }
                        // A true condition pops the 'if' frame and runs only this branch's body,
                        // so later 'c' and 'e' siblings are skipped; a false one moves on to the
                        // next sibling. The return is needed because scts has just been popped.
                        if (ph == 1)
                        {
                            r = popv();
                            endv();
                            if (r.v.tr) {
                                popt();
                                pusht(ct.sub[1]);
                                return;
                            } else
                            {
                                adv = true;
                                break;
                            }                             
                        }
                        break;
                    case 'e':
                        if (ct.sub.Count != 1 || ct.sub[0].ty != '{') { ex("Syntax error near 'else'"); }

                        // 'else' is reached only when every earlier condition was false; it
                        // replaces the 'if' frame with its block.
                        popt();
                        pusht(ct.sub[0]);
                        return;
                    case 'w':
                        // Later passes come back to ph 0, and the scope check stops them from
                        // stacking a new scope each time; the loop scope stays until the frame
                        // running the loop is popped.
                        if (ph == 0)
                        {
                            if (ss.Last().t != ct) { pushs(ct); } // the loop's scope, kept over its passes
                            begv();
                            pusht(ct.sub[0]);
                        }
                        if (ph == 1)
                        {
                            // A true condition runs the body and resets ph to 0, so the condition
                            // is checked again after the body frame is popped; the return keeps
                            // the bookkeeping at the end from bumping ph.
                            r = popv();
                            endv();
                            if (r.v.tr)
                            {
                                pusht(ct.sub[1]);
                                scts.ph = 0;
                                return;
                            }
                            else
                            {
                                adv = true;
                                break;
                            }
                        }
                        break;
                    case 'd':
                        // The body runs before the first test: ph 0 runs the body, ph 1 drops its
                        // values and evaluates the condition, and ph 2 goes back to ph 0 while the
                        // condition holds.
                        if (ph == 0) {
                            if (ss.Last().t != ct) { pushs(ct); } // the loop's scope, kept over its passes
                            begv();
                            pusht(ct.sub[0]);
                        }
                        if (ph == 1)
                        {
                            endv();
                            begv();
                            pusht(ct.sub[1]);
                        }
                        if (ph == 2)
                        {
                            r = popv();
                            endv();
                            if (r.v.tr)
                            {
                                scts.ph = 0;
                                return;
                            }
                            else
                            {
                                adv = true;
                                break;
                            }
                        }
                        break;
                    case 'f':
                        // ct.sub[0] holds init, condition and step, and ct.sub[1] is the body.
                        // Phases run init (0), condition (1), body (2) and step (3), and ph 4 goes
                        // back to 1. The scope is pushed only once, because later passes restart
                        // at ph 1.
                        if (ph == 0)
                        {
                            pushs(ct); // the loop's scope, kept over its passes
                            begv();
                            pusht(ct.sub[0].sub[0]);
                        }
                        if (ph == 1)
                        {
                            // On the first pass this drops init's value; on later passes nothing
                            // is above the mark, so popv just makes a temp.
                            popv();
                            endv();
                            pusht(ct.sub[0].sub[1]);
                        }
                        if (ph == 2)
                        {
                            r = popv();
                            endv();
                            if (r.v.tr)
                            {
                                begv();
                                pusht(ct.sub[1]);
                            }
                            else
                            {
                                adv = true;
                            }
                        }
                        if (ph == 3)
                        {
                            endv();
                            begv();
                            pusht(ct.sub[0].sub[2]);
                        }
                        if (ph == 4)
                        {
                            popv();
                            endv();
                            scts.ph = 1;
                            return;
                        }
                        break;
                    case 's':
                        ex("'switch' statements not supported", ct);
                        break;

                    case 'l':
                    case 'r':
                        ex("Internal error: left/right operands should have been handled by operator");
                        break;

                    case 'I':
                        // ph 0 checks the shape and evaluates only the '(' part; the body does not
                        // run when the watch is created.
                        if (ph == 0)
                        {
                            if (ct.sub.Count < 2 || ct.sub[0].ty != '(' || ct.sub[1].ty != '{')
                            {
                                ex("Syntax error, expected 'watch (var) { ... }'");
                            }
                            begv();
                            pusht(ct.sub[0]);
                        }
                        if (ph == 1)
                        {
                            r = popv();
                            endv();
                            // return value as watch-id
                            var watch = new Watch();
                            watch.t = ct;
                            watch.v = r; // ref not copy
                            // prev starts as the current value; TriggerWatch refreshes it each
                            // time the body runs.
                            watch.prev = mkv();
                            watch.prev.assign(r);
                            if (r.v.w == null) { r.v.w = new List<int>(); }
                            r.v.w.Add(watch.id); // track watchers on this var
                            // Walking from the innermost scope outward with overwrite off means
                            // the innermost binding of each name is the one kept.
                            for (int i2g = ss.Count - 1; i2g >= 0; i2g--)
                            {
                                md(watch.sc, ss[i2g].v, false); // inner scopes take precedence
                            }
                            // _watch_id lets the body find its own id; a bare 'unwatch' looks it
                            // up.
                            watch.sc["_watch_id"] = (Var)(long)(watch.id);
                            watches.Add(watch.id,watch);
                            // The var's sy hook, if any, is told about the new watch.
                            if (r.v.sy != null)
                            {
                                r.v.sy.watch(r);
                            }
                            pushv((Var)(long)(watch.id));
                            adv = true;
                        }
                        break;
                    case 'J':
                        if (ph == 0)
                        {
                            begv();
                            pusht(ct);
                        }
                        if (ph == 1)
                        {
                            r = popv();
                            endv();
                            // Without an argument, the id comes from _watch_id, which exists in
                            // the scope TriggerWatch builds for a watch body.
                            if (ct.sub.Count == 0)
                            {
                                // no id specified, look for current
                                r = fv("_watch_id");
                                if (isnr(r))
                                {
                                    ex("unwatch: no id");
                                }
                            }
                            // The id's chain of 'r' vars is followed to its end; an id that is not
                            // in watches is ignored.
                            while (r.v.ty == 'r') { r = r.v.rf; }
                            if (r.v.ty != 'n') { ex("'unwatch' id must be a number/integer", ct); }
                            int id = (int)r.v.n;
                            if (watches.ContainsKey(id))
                            {
                                var wref = watches[id].v;
                                watches.Remove((int)r.v.n);
                                wref.w.Remove(id);
                                if (wref.sy != null)
                                {
                                    wref.sy.unwatch(wref);
                                }
                            }
                            adv = true;
                        }
                        break;

                    case 'A': // async!
                        if (ph == 0)
                        {
                            begv();
                            pusht(ct);
                        }
                        if (ph == 1)
                        {
                            r = popv();
                            endv();
                            // go to sleep
                            wakeTime = DateTime.Now + TimeSpan.FromSeconds(r.v);
                            sleeping = true;
                            Status = State.WAIT;
                            adv = true;
                        }
                        break;

                    case 'M':
                        // Module import: ph 0 evaluates the name and ph 1 fetches the source from
                        // sys. The 'run' form hands the source to the scheduler and carries on.
                        // Otherwise a new tokenizer is pushed and the thread goes back to LOAD
                        // with this frame at ph 2; after loading, ph 2 runs the module's top token
                        // in this thread, and ph 3 keeps one value above the mark and moves on.
                        if (ph == 0)
                        {
                        // Expect string at top, which is module name
                            pusht(ct);
                        }
                        if (ph == 1)
                        {
                        // Load a module - name now top of v stack
                            r = popv();
                            String mod_src = sys.GetSource(r.v.str);
                            if (mod_src.Length > 0)
                            {
                                if (ct.con == "run")
                                {
                                // RUN
                                    if (sch == null) { ex("No scheduler",ct); }

                                    sch.Load(mod_src, r.v.str, sys);
                                    adv = true;
                                }
                                else
                                {
                                // SUB
                                    begv(); // remember this
                                    tzs.Push(new Tokenizer());
                                    tz.LoadStart(mod_src, r.v.str);
                                    // extra keeps the module's top token until ph 2 pushes it.
                                    scts.extra = tz.top;
                                    sourceName = r.v.str;
                                    Status = State.LOAD;
                                }
                            }
                        }
                        if (ph == 2 && scts.extra != null)
                        {
                        // Run the loaded module's top in this thread
                            pusht((Token)scts.extra);
                        }
                        if (ph == 3)
                        {
                            r = popv();
                            endv();
                            pushv(r);
                            adv = true;
                        }
                        break;

                    // Tokens of these types carry nothing to run and are stepped over.
                    case ':':
                    case 'h':
                    case 't':
                    case 'y':
                        adv = true;
                        break;

                    default:
                        ex(String.Format("Unknown token '{0}' (type '{1}')", ct.con, ct.ty), ct);
                        break;
                }
                if (adv)
                {
                    scts.ph = 0;
                    scts.i++;
                }
                else
                {
                    scts.ph++;
                }
            }
            else
            {
                // A frame with no children left is popped, unless it is a sub-module's top token,
                // whose end goes through SoftEnd.
                if (ts.Count > 1)
                {
                    if (t == tz.top) { SoftEnd(); return; } // a finished sub-module
                    popt(); // clean up empty paren ( ) and anything else sub-less
                }
                // The last frame reaching its end means the main script ran to completion.
                if (ts.Count <= 1 && ts.Last().i>=ts.Last().t.sub.Count)
                {
                    SoftEnd(); // Clean END
                }
            }
        }

        /// <summary>
        /// Position of the top frame's token, or 0 when there are no frames.
        /// </summary>
        public int ln { get { return (ts.Count > 0) ? ts[ts.Count - 1].t.ln : 0; } }
        public int ch { get { return (ts.Count > 0) ? ts[ts.Count - 1].t.ch : 0; } }

        /// <summary>
        /// Clears and pops every sub-module tokenizer, then stops the thread with empty frame and
        /// value stacks; the bottom tokenizer stays, so Restart can start it again.
        /// </summary>
        public void Unload() {
            while (tzs.Count > 1)
            {
                tz.top.Clear();
                tzs.Pop();
                sourceName = tz.sourceName;
            }
            tst = State.TERM;
            ts.Clear();
            vs.Clear();
        }
        /// <summary>
        /// While watches are registered and no sub-module is loaded, the thread waits for
        /// TriggerWatch instead of ending. Otherwise frames are popped down to the frame of the
        /// current tokenizer's top token, and that frame is popped too when other frames remain
        /// below it. The main script then ends in TERM, while a sub-module's tokenizer is popped
        /// and control returns to the importing 'M' frame.
        /// </summary>
        public void SoftEnd()
        {
            if (watches.Count > 0 && tzs.Count <= 1)
            {
                Status = State.WAIT;
                return;
            }
            while (ts.Count>0 && ts.Last().t != this.tz.top) { popt(); }
            if (ts.Count > 1)
            {
                popt();
            }
            if (tzs.Count <= 1)
            {
                Status = State.TERM;
                return;
            }
            tzs.Pop();
            sourceName = tz.sourceName;
        }
        /// <summary>
        /// Stops at once from any depth: both states become TERM, frames and values are dropped,
        /// and the exit value is pushed so ReturnValue finds it. Scopes and tokenizers are left as
        /// they are.
        /// </summary>
        public void HardExit(Var ret) {
            tst = State.TERM;
            pst = State.TERM;
            ts.Clear();
            vs.Clear();
            pushv(ret); // shove return value onto stack            
        }

        /// <summary>
        /// An unknown id is ignored.
        /// </summary>
        public void TriggerWatch(int wid) {
            if (watches.ContainsKey(wid)) {
                TriggerWatch(watches[wid]);
            }
        }

        /// <summary>
        /// Runs a watch body: the 'I' token is pushed as a frame, a fresh scope receives the
        /// snapshot taken when the watch was made, and starting at child 1 skips the '(' part so
        /// the '{' body runs next. The thread is set to RUN, so it leaves the WAIT that SoftEnd put
        /// it in.
        /// </summary>
        public void TriggerWatch(Watch w)
        {
            // Resume execution, with scope stored from sc
            pusht(w.t);
            tsel sc = ts.Last();
            Scope csc = pushs(sc.t); //this is the watch{} body scope
            foreach (KeyValuePair<string,Var> kvp in w.sc)
            {
                csc.v.Add(kvp.Key, kvp.Value);
            }
            sc.i= 1;

            // update prev to the current value
            w.prev.assign(w.v, true);

            Status = State.RUN;
        }

    }
}
