using System;
using System.Collections.Generic;
using System.Linq;

namespace BreakStep {
  // given a break step script, find its component parts
  /*
  // eat whitespace, using " \t\r\n",
  // word characters are A-Z a-z 0-9 _ $    , with numbers not allowed as the first word chracter.. no $ in the first word character.
  ,{}[]() are by themselves
  '".: are by themselves
  ; is by itself
  #rrggbb can be alone
  '.' Is forced to start a material name by itself ie  potato.darkblue  converts to (potato . darkblue)
      numbers can come out like this
  other characters are grouped together, so $()[].-+ become multiple tokens instead become 1 ($)  [ ] . -+
  */

  class Tokenizer {
    public enum State { LOADING, ERR, READY };

    State state;
    public State Status { get { return this.state; } }
    public string sourceName;  // / ex, filename
    private string srctxt;
    public string sourceCodeText { get { return this.srctxt; } }

    private string cp;     // current phase
    private int poi;       // position in Phases
    private char ty;       // type of the token being read
    private string nl;     // newline used by the source
    private string s;      // source being read
    private bool hex;
    private char c, pc;
    private bool pwh = true;
    private int lf, innl, iu, en;
    private Stack<StEl> stk;
    public System.Exception err;

    void init() {
      this.PhFns["READ"] = read;
      this.PhFns["FLOW"] = Flow;
      this.PhFns["COMMAS"] = Commas;
      this.PhFns["STATEMENTS"] = Statements;
      this.PhFns["LABELS"] = labels;
      this.PhFns["SIGN"] = sign;
      this.PhFns["ASGN"] = () => this.bop(" = += /= -= *= @= &= |= ^= %= <<= >>= +^= ", " - ");
      this.PhFns["BOOLOR"] = () => this.bop(" || or ", " a - ");
      this.PhFns["BOOLXOR"] = () => this.bop(" ^^ xor ", " a - ");
      this.PhFns["BOOLAND"] = () => this.bop(" && and ", " a - ");
      this.PhFns["EQ"] = () => this.bop(" == != ", " - ");
      this.PhFns["CMP"] = () => this.bop(" >= <= > < <> ", " - ");
      this.PhFns["BITOR"] = () => this.bop(" | ", " - ");
      this.PhFns["BITXOR"] = () => this.bop(" +^ ", " - ");
      this.PhFns["BITAND"] = () => this.bop(" & ", " - ");
      this.PhFns["SHIFT"] = () => this.bop(" << >> ", " - ");
      this.PhFns["AS"] = () => this.bop(" + - | ", " - ");
      this.PhFns["MD"] = () => this.bop(" * / & % mod ", " - a ");
      this.PhFns["EXP"] = () => this.bop(" ^ ", " - ");
      this.PhFns["NOT"] = () => this.uop(" ! ~ not ", " - a ", true);
      this.PhFns["AT"] = () => this.uop(" @ ", " - ", true);
      this.PhFns["SYS"] = () => this.uop(" $ ", " - ", false);
      this.PhFns["INDEX"] = index;
      this.PhFns["DONE"] = () => this.ex("Internal error: Tried to continue loading after done.");
    }

    public delegate void NextWordFn_t(string word, char ty, char quoteDelim);
    private delegate void PhFn();
    private Dictionary<string, PhFn> PhFns = new Dictionary<string, PhFn>();

    private string word = "";  // part of the source code

    public Tokenizer() {
      this.init();
    }

    private void ex(string s, int l, int c) {
      throw new System.Exception($"{s} at line {l} ch {c}");
    }

    private void ex(string s) {
      this.ex(s, this.ln, this.ch);
    }
    private void ex(string s, Token t) {
      this.ex(s, t.ln, t.ch);
    }
    private int nextAnonId = 1;

    // experiment:  -------- non blocking --------
    public void Load(string ps) {
      // synchronous load, does all at once
      this.LoadStart(ps);
      // Each call does one step, so the loop spins until the phase list reaches DONE or an error
      // stops loading.
      while (this.LoadContinue())
        ;  // delay, wait for load complete
    }

    public void LoadStart(string ps, string pSourceName = "") {
      // do first phase work until done or it´s time to give other code a chance
      // and then return.. they can call LoadContinue to keep going
      this.s = ps + " ";
      this.sourceName = pSourceName;
      this.srctxt = ps;
      // "\r\n" is tested first because a source with CRLF also contains both "\r" and "\n" on
      // their own.
      if (this.s.IndexOf("\r\n") != -1)
        this.nl = "\r\n";
      else
      if (this.s.IndexOf("\r") != -1)
        this.nl = "\r";
      else
      if (this.s.IndexOf("\n") != -1)
        this.nl = "\n";
      else
        this.nl = System.Environment.NewLine;      // if there is no newline.. we can pick any

      // phase 2a: parsing marks up as token types
      // c = parsed character at hand
      // word = current token being parsed
      // ty = c token type
      this.top = new Token { ty = 'T', con = "top" };    // this will hold the complete program
      this.nest = new Stack<Token>();
      this.cur = this.top;
      this.ln = 1;
      this.ch = 0;
      this.ty = '?';
      this.c = ' ';
      this.pc = ' ';
      this.pwh = true;
      // innl holds the index of the next newline ahead of the read position; line counting
      // compares the consumed position against it.
      this.innl = this.s.IndexOf(this.nl);
      this.iu = -1;      // marks last token ended

      // phases
      this.stk = new Stack<StEl>();
      // The stack never starts empty; read works through the frame on top of it.
      this.stk.Push(new StEl(this.top));  // just incase.. put something there
      this.cp = "READ";
      this.poi = 0;
      this.state = State.LOADING;
    }
    /// <summary>
    /// Moving to the next phase always discards the whole walk stack and restarts at top; any phase
    /// that pops its last frame lands here.
    /// </summary>
    private void NextPh() {
      this.stk.Clear();
      this.poi++;
      this.cp = Phases[this.poi];
      StEl t = new StEl(this.top);
      // Reverse-parsed phases need the start index on the last child; for a top with 5 children
      // that is 4.
      if (irev.Contains(this.cp)) {
        t.i = this.top.sub.Count - 1;
      }
      this.stk.Push(t);
    }
    /// <summary>
    /// Runs exactly one step of the current phase, so a caller can spread loading over many calls;
    /// returns false once DONE, or as soon as an error sets ERR.
    /// </summary>
    public bool LoadContinue() {
      // ideally you would call this from some foreground timer so the app stays alive
      // while stuff is parsing.. maybe a while(true) loop is ok too~
      if (this.state != State.LOADING) return false;   // this cant continue
      try {
        // Any exception from a phase is kept in err instead of escaping, so the caller sees it
        // through Status and this returns false on later calls.
        this.PhFns[this.cp]();
      } catch (System.Exception e) {
        this.err = e;                        // handler can throw better exception
        this.state = State.ERR;
      }
      // Reaching DONE flips the state to READY in the same call, which is why the DONE phase
      // function itself is never run by a normal load.
      if (this.cp == "DONE") this.state = State.READY;
      return this.cp != "DONE";     // return true to be called again
    }
    /// <summary>
    /// Handles one character per call; iu is where this token ended and becomes the next start, so
    /// multi-character strings and comments are skipped in one step.
    /// </summary>
    public void read() {   // phase 1: scan for Strings, comments, language punctuation like ";" and {..}
      StEl t2 = this.stk.First();
      if (this.cp == "READ") {     // just incase the phase changes
        int i = ++t2.i; // avance to next character
        // Open blocks at end of input mean a {, [ or ( was never closed; cur still points at the
        // innermost one for the error position.
        if (i >= this.s.Length) {
          // done.    -- don´t throw error here.. it needs to finish normal
          if (this.nest.Count > 0)
            this.ex("Reached end of file unexpectedly during " + this.cur.ty + " block", this.cur);
          this.NextPh();
          return;
        }
        this.iu = -1;    // don´t keep old token.. you have to set.. or it´s a problem..
        ch++;
        this.pc = this.c;     // "previous character".. so we can see if we are in whitespace
        this.c = this.s[i];  // current working character position
        // "@" without a following "=", it´s a literal like import @"c:/……"
        this.pwh = this.isWhite(this.pc);    //char before is whitespace
        // A lone "@" is flushed as its own token unless the next character makes "@=", so @"path"
        // splits into @ and a string.
        if (this.word == "@" && this.c != '=')      // not everything in breakstep is math
          this.clw();
        /// //////////////////////////////////  string
        if (this.c == '\"') {
          this.clw();  // save so far, if there is any
          this.curQuoteDelim = '"';
          // Three double quotes start a multi line string; the text up to the closing three quotes
          // is taken raw, then escapes are resolved by resolveEscapes.
          if (this.s[i + 1] == '"' && this.s[i + 2] == '"') {
            this.en = this.s.IndexOf("\"\"\"", i + 3); // end at 3 or -1
            // A multi line string with no closing triple quote is an error.
            if (this.en == -1) this.ex("Unterminated multi line string", this.ln, this.ch);
            this.curQuoteDelim = 't';
            this.word = this.s.Substring(i + 3, this.en - i - 3);
            this.next(this.resolveEscapes(this.word), 'Q');  // next word, true quote

            // move counters to end
            this.lf = this.word.LastIndexOf(this.nl[this.nl.Length - 1]);
            if (this.lf == -1)
              this.ch = 0;
            else {
              // compute the last column and new line
              this.ln += (from x in this.word
                          where x == this.nl[0]
                          select x).Count();
              this.ch = this.word.Length - this.lf;
            }

            // The closing triple quote spans en..en+2, so en+2 is the last consumed character and
            // the read resumes after it.
            this.iu = en + 2;    // this will become the next i value from here.. we inherit from "i" the rest of the way

            this.innl = this.s.IndexOf(this.nl, this.iu + 1);
          } else {
            this.rEsc(i, out this.word, out this.iu);   // could adjust i for it should be i=iu == now after this.word was found.
            this.next(this.word, 'q');  // next word, true quote
          }
          this.ty = '?';
          this.word = "";
        }
        /// //////////////////////////////////  alt string
        else
          if (this.c == '\'') {
          this.clw();  // save so far, if there is any
          this.curQuoteDelim = '\'';
          this.rEsc(i, out this.word, out this.iu);   // could adjust i for it should be i=iu == now after this.word was found.
          this.next(this.word, 'q');
          this.ty = '?';
          this.word = "";
        }
        /// //////////////////////////////////// a
        else
          if ((this.c >= 'A' && this.c <= 'Z') || (this.c >= 'a' && this.c <= 'z') || (this.c == '_')) {  // in A-Za-z letter guy
          // Letters inside a number are only allowed as hex digits after 0x or #, as an exponent e
          // or E, or as the x of a leading "0x"; anything else is an error.
          if (this.ty == 'n') {
            // maybe allow hex only..
            if (hex && ((this.c >= 'A' && this.c <= 'F') || (this.c >= 'a' && this.c <= 'f'))) {
              // add this numberals
              this.word += this.c;
              return;      // don´t clw... it may be valid in word..  otherwise make an error AFTER word is done
            } if (!this.hex && (this.c == 'e' || this.c == 'E' || this.c == '+' || this.c == '-')) {
              // valid scientific notation digits.. might just be 0e- but we check when done...
              this.word += this.c;
              return;
            }
            // hex is true here.. and else
            if (this.c == 'x' && this.pc == '0' && this.word.Length == 1) {
              this.hex = true;
              this.word += this.c;
              return;
            }
            this.ex("Number contains invalid characters");
          } else
            this.hex = false;
          // Letters after digits of an identifier keep building the same word, so a1 stays one
          // token.
          if (this.ty != 'a') this.clw();
          this.word += this.c;
          this.ty = 'a';
        }
        /// //////////////////////////////////// numbers
        else
          if (this.c >= '0' && this.c <= '9') {  // 0-9 it´s a number
          if (this.ty != 'a' && this.ty != 'n') this.clw();  // save last digit :D
          this.word += this.c;
          // Digits inside an identifier keep it an identifier; only digits after non-word
          // characters start a number.
          if (this.ty != 'a') this.ty = 'n';
        }
        /// //////////////////////////////////// #font
        else
          if (this.pwh && this.c == '#') {     // #ff33cc
          this.clw();  // save last digit :D
          this.word += this.c;
          this.ty = 'n';
          this.hex = true;
        }
        /// //////////////////////////////////// space
        else
          if (this.c == ' ' || this.c == '\x09' || this.c == '\n' || this.c == '\r') {
          this.clw();  // save last digit :D
          this.ty = ' ';
        } else
          /// //////////////////////////////////// comment
          if (this.c == '/' && this.s[i + 1] == '/') {
          this.clw();  // save that word, til comment
          // The cached newline position is refreshed only if it lies behind the comment start,
          // then the comment is skipped to that newline.
          if (this.innl < i) this.innl = this.s.IndexOf(this.nl, i + 1);
          this.iu = this.innl;  // end right there
          // A line comment with no newline after it ends the file, so reading moves straight to
          // the next phase.
          if (this.iu == -1) {  // end of file eh.. no need to count down...?
            this.iu = this.s.Length;
            this.NextPh();
          }
          this.ty = ' ';
        } else
          /// //////////////////////////////////// comment 2
          if (this.c == '/' && this.s[i + 1] == '*') {
          this.iu = this.s.IndexOf("*/", i + 2);
          if (this.iu == -1) {
            this.ex("Unterminated comment", this.ln, this.ch);
            return;
          }
          this.iu++;
          int nn = (from x in this.s.Substring(i, this.iu - i)
                    where x == this.nl[0]   // the source's own newline
                    select x).Count();      // note that . might not be sensible here, but substring is
          if (nn > 0) {
            this.ln += nn;
            this.ch = 0;    //  1 line min.. hurry up
          }
          this.ty = ' ';
          this.innl = this.s.IndexOf(this.nl, this.iu + 1);  // -1 or meh
        }
        /// //////////////////////////////////// math
        else
          if ("+-*/%=!~&|^<>:@$".Contains(this.c)) {
          // +-=><!&!~ mostly left on own
          if (this.c == '-' || this.c == '+') {   // is it "e-" or "e+" from a number? 
            // A + or - right after e or E in a number stays in the number, as in 1e-5.
            if (this.ty == 'n' && (this.pc == 'e' || this.pc == 'E')) {
              this.word += this.c;
              return;
            }
          }
          // Consecutive operator characters join into one token, so "<=" or "+=" come out whole.
          if (this.ty != '-') this.clw();

          // A + or - directly after a non-whitespace, non-matching character is split off, so "=-"
          // gives "=" and "-", while "++" and " -" stay grouped.
          if ((this.c == '-' && this.pc != '-' && !this.pwh)
                || (this.c == '+' && this.pc != '+' && !this.pwh)) this.clw();
          this.ty = '-';
          // "$" is always its own token, never part of a longer operator.
          if (this.c == '$') {
            this.clw();
            this.next("$", '-');   // special
          } else
            this.word += this.c;
        }
        /// //////////////////////////////////// semi-color
        else
          if (this.c == ';') {
          this.clw();  // save last digit :D
          this.next(";", ';');
        }
        /// //////////////////////////////////// comma
        else
          if (this.c == ',') {
          this.clw();  // save last digit :D
          this.next(",", ',');
        } else
          /// //////////////////////////////////// "."  mostly left alone, to allow easy numbers and property access with dot
          if (this.c == '.') {
          // A dot inside a number stays in it, as in 3.14.
          if (this.ty == 'n') {  // put back into number mode
            this.word += this.c;
          } else {
            this.clw();  // save last digit :D
            // A dot followed by a digit starts a number, as in .5; otherwise it is a separate "."
            // token.
            if (this.s[i + 1] >= '0' && this.s[i + 1] <= '9') {
              // decimal it´s really a number
              this.word = ".";
              this.ty = 'n';
            } else
              this.next(".", '.');   // special
          }
        }
        /// //////////////////////////////////// def
        else {
          if (this.word.Length > 0) this.clw();
          // Every other character, including brackets, goes out alone as type '?', which next uses
          // to open and close blocks.
          this.next("" + this.c, '?');
          this.ty = this.c;
        }
        /// store / reset at last real character
        /// iu is the one being totally removed (or added in error case
        /// so be sure it is !!!!
        if (this.iu == -1) this.iu = i;
        // Reaching the cached newline position counts a line and resets the column.
        if (this.iu == innl) {
          this.innl = s.IndexOf(nl, iu + 1);   // -1 or meh
          this.ln++;
          this.ch = 0;
        }
        t2.i = this.iu;
      }
    }

    private bool isWhite(char c) {
      switch (c) {
        case ' ':
        case '\x009':
        case '\r':
        case '\n':
          return true;
        default:
          return false;
      }
    }
    public bool IsDone() {
      return this.cp == "DONE";
    }

    /// <summary>
    /// Flushes the pending word as a token and resets the type and hex flag; an empty word emits
    /// nothing.
    /// </summary>
    private void clw() {  // store current word
      this.hex = false;
      if (this.word.Length > 0) {
        this.next(this.word, this.ty);  // save numeral
        this.word = "";
        this.ty = '?';       // invalid now
      }
    }
    // make word remembered in syntax tree
    private void next(string w) {
      this.next(w, this.ty);
    }
    //           branching
    // {
    int ln, ch;   // track line, char
    public Token top;
    Token cur;  // just incase.. might want to simplify.. toss no parens
    Stack<Token> nest;    // stack
    public NextWordFn_t NextWordCallback;
    public char curQuoteDelim = '"';  // if string, which character¿
    public bool DefaultParse = true;   // if true, do the normal, making blocks
    /// <summary>
    /// Adds a token to the current block; brackets of type '?' open or close nested blocks instead
    /// of being stored as text.
    /// </summary>
    private void next(string w, char ty) {
      // var t:Token, hat ty of ? can be looked at later for subtype..
      if (this.NextWordCallback != null) {
        this.NextWordCallback(w, ty, this.curQuoteDelim);
        // With DefaultParse off the callback gets every token and no tree is built.
        if (!this.DefaultParse) return;   // the callback will do it
      }
      // Empty words are dropped except for quotes, so "" is kept as an empty string token.
      if (w.Length == 0 && ty != 'q') return;   // no default parse, an empty "" can be a token
      var t = new Token { ln = this.ln, ch = this.ch };
      // Any typed token is stored as is; only '?' tokens can be brackets.
      if (ty != '?') {  // what is the point of this.. might be no real reason
        t.con = w;
        t.ty = ty;
        this.cur.sub.Add(t);    // description
        return;
      }

      switch (w) {
        case "{":
          t.ty = '{';
          this.cur.sub.Add(t);
          this.nest.Push(this.cur);
          this.cur = t;
          break;
        case "}":
          // A closer must match the block opened last, otherwise it is an error; the closer itself
          // never becomes a token.
          if (this.cur.ty != '{') this.ex("Unmatched }");
          this.cur = this.nest.Pop();
          break;
        case "[":
          t.ty = '[';
          this.cur.sub.Add(t);
          this.nest.Push(this.cur);
          this.cur = t;
          break;
        case "]":
          if (this.cur.ty != '[') this.ex("Unmatched ]");
          this.cur = this.nest.Pop();
          break;
        case "(":
          t.ty = '(';
          this.cur.sub.Add(t);
          this.nest.Push(this.cur);
          this.cur = t;
          break;
        case ")":
          if (this.cur.ty != '(') this.ex("Unmatched )");
          this.cur = this.nest.Pop();
          break;
        default:
          if (ty == '?') t.ty = 'a'; else
            t.ty = ty;
          t.con = w;
          this.cur.sub.Add(t);
          break;
      }
    }
    //  i - pos in script.. bg - begining.. r everything up til bg matches...
    private void rEsc(int beg, out string ret, out int endPos) {
      // r Escaped...       cur.sub.push( rEsc(cur, i+1);  --returns number of chars to skip, ino¿
      // using ´ or ".. try " IF first and last character match (sd;ds'ddfsfd)
      ret = "";
      char cur = this.s[beg];
      char c = cur, p = cur;
      int i = beg + 1;
      int ch0 = this.ch;
      // we have a string so we can skip a lot
      while (true) {
        if (i >= this.s.Length) this.ex("Reached end of file inside quotes");

        this.ch = ch0 + i - beg;     // keep char counter in check
        p = (p == '\x5c' && c == '\x5c') ? ' ' : c;   // an escaped backslash escapes nothing
        c = this.s[i];
        // Single and double quoted strings cannot span lines.
        if (c == '\n' || c == '\r')
          this.ex("Reached end of line during quotes (Use triple quotes for multi line strings)");
        // A quote only ends the string when the character before it is not an escaping backslash.
        if (c == cur && p != '\x5c') break;       // unescaped quote... or just "' no.. they said '
        ret += c;
        i++;
      }
      endPos = i;
    }

    private string resolveEscapes(string w) {
      string res = "";
      int posn = 0;
      int np = -1;
      do {
        np = w.IndexOf('\x5c', posn);
        if (np != -1) {  // keep some/all
          res += w.Substring(posn, np - posn);
          posn = np;
          switch (w[np + 1]) {
            case '\'': res += '\''; posn += 2; continue;
            case '"': res += '\"'; posn += 2; continue;
            case 't': res += '\t'; posn += 2; continue;
            case 'r': res += '\r'; posn += 2; continue;
            case 'n': res += '\n'; posn += 2; continue;
            case 'a': res += '\x007'; posn += 2; continue;
            case 'b': res += '\x008'; posn += 2; continue;
            case 'f': res += '\x00C'; posn += 2; continue;
            case 'v': res += '\x00B'; posn += 2; continue;
            case '\x5c': res += '\x5c'; posn += 2; continue;
            case 'x':
              res += (char)System.Convert.ToUInt16(w.Substring(posn + 2, 2), 16);
              posn += 4;
              continue;
            case 'u':
              res += (char)Convert.ToUInt16(w.Substring(posn + 2, 4), 16);
              posn += 6;
              continue;  // avance 6 the rest of the way
            case '0': res += '\x000'; posn += 2; continue;
            // An unknown escape keeps the backslash and the character as written.
            default: res += w.Substring(np, 2); posn += 2; continue;
          }
        }

      } while (np != -1 && posn < w.Length);

      // Everything after the last escape is appended unchanged.
      res += w.Substring(posn, w.Length - posn);  // one char min
      return res;
    }

    // STATEMENT phase ********************************************************
    private void Statements() {
      StEl t2 = this.stk.First();
      Token t = t2.t;    // the actual token

      // Each frame is visited twice: phase 0 descends into the child, phase 1 handles it on
      // return.
      if (t2.i < 0) t2.i = 0;
      if (t2.pi < 0) t2.pi = 0;
      int i = t2.i;
      int pi = Math.Max(t2.pi, 0);      // block start

      if (i < t.sub.Count) {  // just incase
        Token ti = t.sub[i];
        if (t2.ph == 0) { // phase, first round to get lowest
          t2.ph = 1;
          this.stk.Push(new StEl(ti));
          return;
        }
        if (t2.ph == 1) {  // back to me
                           // part 2
                           // make a ";" if not there... walk back to block (parent) start..  then forward to author version of  ;
          if (ti.ty == ';' && ti.sub.Count == 0) {   // end of a statement...  make a statement out of it.. "done a statement"
            Token tki = this.mknt(';', ti);
            // The tokens from the statement start pi up to the ';' move into the new statement and
            // replace the range, so for pi=2 and ';' at 5, indexes 2..5 collapse to one token at
            // 2.
            for (int k = pi; k < i; k++) {
              tki.sub.Add(t.sub[k]);
            }
            t.sub.RemoveRange(pi, i - pi + 1);
            t.sub.Insert(pi, tki);
            // The loop goes on right after the new statement, which now sits at pi.
            t2.i = pi;
            t2.pi++;
          } else
            if ((ti.ty == '-' && ti.con == ":") || "{iwfds".Contains(ti.ty) || (ti.ty == 'u' && i == pi)) {
            t2.pi = i + 1;    // new start... copy forward
          }
          t2.ph = 0;
          t2.i++;
          return;
        }
      } else {
        this.stk.Pop();
        if (this.stk.Count == 0) this.NextPh();
      }
    }

    private Token mknt(char ty, int ln, int ch) {
      return new Token { ty = ty, ln = ln, ch = ch };
    }
    private Token mknt(char ty, Token pos) {
      return this.mknt(ty, pos.ln, pos.ch);
    }

    private void mv(Token src, int idx, Token dest) {
      dest.sub.Add(src.sub[idx]);
      src.sub.RemoveAt(idx);
    }
    private void rm(Token t, int idx) {
      t.sub.RemoveAt(idx);
    }
    // INDEX phase
    // parent and last label stuff..
    // pass: topmost.T is parent for most... ie first one seen
    // any label,set,  s.t Note that a new T is introduced if a new function body is made
    private void index() {
      var t2 = this.stk.First();
      if (t2.i < 0) t2.i = 0;
      if (t2.i < t2.t.sub.Count) {
        Token t = t2.t.sub[t2.i];
        t.p = t2.t;      // let them know about their parent.. might help for getting to grandparent T..
        t.idx = t2.i;    // and position in parent
        if (t.ty == ':') {
          // remember all labels for quick finding..
          Token pt;
          // Walks up parents to the nearest function or top to scope the label.
          for (pt = t2.t; pt.p != null && !"uT".Contains(pt.ty); pt = pt.p)
            ;
          if (pt.lbls != null && pt.lbls.ContainsKey(t.con)) this.ex("Duplicate label", t);

          if (pt.lbls == null) pt.lbls = new Dictionary<string, Token>();
          pt.lbls[t.con] = t;

        } else
          if (t.ty == 'u') {
          // remember all functions for quick finding..
          Token pt;
          for (pt = t2.t; pt.p != null && !"uT".Contains(pt.ty); pt = pt.p)
            ;
          if (pt.fns != null && pt.fns.ContainsKey(t.con)) this.ex("Function name already defined", t);

          if (pt.fns == null) pt.fns = new Dictionary<string, Token>();
          pt.fns[t.con] = t;
        }

        t2.i++;
        this.stk.Push(new StEl(t));  // go forward 
        return;
      } else {
        this.stk.Pop();
        if (this.stk.Count == 0) this.NextPh();
      }
    }
    /// <summary>
    /// Returns '?' for an out of range index instead of throwing.
    /// </summary>
    private char sty(Token t, int i) {    // and no array crashing..
      if (i >= t.sub.Count || i < 0) return '?';
      return t.sub[i].ty;
    }
    /// <summary>
    /// Cuts tokens from iStart through the next ';' into a new container token and removes them
    /// from t; no ';' ahead is an error.
    /// </summary>
    private Token tkUntilSemi(Token t, int iStart, char containerType = '{') {
      // return up to and including the next semicolon..   or error
      Token t2 = this.mknt(containerType, t.sub[iStart]);
      int i = iStart;
      for (; i < t.sub.Count; i++) {
        t2.sub.Add(t.sub[i]);     // parent is added once more later
        if (t.sub[i].ty == ';') break;
      }
      if (i >= t.sub.Count || t.sub[i].ty != ';') {
        this.ex("Missing a ;", t2);
      }
      t.sub.RemoveRange(iStart, i - iStart + 1);
      return t2;
    }
    // FLOW according to their rules, move to arrange if/else/for/while/do/who/function/return/exit/done/wait
    // 
    private bool touch(Token t) {
      // mark if not - returning if you should make change
      // the touched value is the phase this token was split in; it is split only once, so an
      // operator listed in two phases (& |) is not split again with nothing on its left
      // this method tells you if this token has been mentioned yet.. so you can do 1 time creation
      // here
      if (t.touched == 0) {
        t.touched = this.poi;
        return true;     // it  was touched
      }
      return false;

    }
    /// <summary>
    /// Rewrites keyword sequences into control tokens: if 'i', condition 'c', else 'e', while 'w',
    /// for 'f', do 'd', function 'u', return 'R', wait 'A', watch 'I', unwatch 'J', exit 'X',
    /// import and run 'M'.
    /// </summary>
    private void Flow() {
      StEl t2 = this.stk.First();
      Token t = t2.t;   // current
      int n = t.sub.Count;
      if (t2.i < 0) t2.i = 0;
      // Rewrites can change the list length, so the count is read fresh on each step.
      int i = t2.i;   // a count.. always reset index (tokens can make tokens here)
      if (i < n) {
        Token t0 = t.sub[i];   // next
        if (t2.ph == 0) {      // before next
          t2.ph = 1;
          this.stk.Push(new StEl(t.sub[i]));
          return;
        }
        if (t2.ph == 1) {   // backwards
          Token t1 = i + 1 < n ? t.sub[i + 1] : null;
          Token t2x = i + 2 < n ? t.sub[i + 2] : null;
          Token t3x = i + 3 < n ? t.sub[i + 3] : null;
          if (t0.ty == 'a') {    // identifier
            Token tki;
            switch (t0.con.ToLower()) {
              case "if":           // "if" "(" "|x < 33|"
                if (t1 == null || (t1.ty != '(')) this.ex("'if' expects '('", t0);
                // check for else..
                tki = this.mknt('i', t0);
                var cond = this.mknt('c', t1);
                tki.sub.Add(cond);
                this.rm(t, i);
                // After removing "if", the "(" condition slides to index i and moves into the
                // condition token.
                this.mv(t, i, cond);   // remove if and ( and )
                if (t2x != null && t2x.ty == '{') {
                  this.mv(t, i, cond);   // and block if there is it
                } else
                  cond.sub.Add(this.tkUntilSemi(t, i));   // else until (and including ;)
                t.sub.Insert(i, tki);
                // Stepping back one makes the loop visit the new 'i' token, where a following else
                // can attach.
                t2.i--;
                break;
              case "else":
                // else must come directly after an 'i' token built from an earlier if; else if and
                // else are added as further 'c' and 'e' children of that if.
                if (i - 1 < 0 || t.sub[i - 1].ty != 'i') this.ex("'else' missing 'if'", t0);
                var el = t.sub[i - 1];  // if..
                if (t1.ty == 'a' && t1.con == "if") {
                  if (t2x == null || t2x.ty != '(') this.ex("'else if' expects a (", t0);
                  if (t3x == null) this.ex("no block after 'else if'", t0);
                  var elseIfCond = this.mknt('c', t0);
                  this.rm(t, i);
                  this.rm(t, i);
                  this.mv(t, i, elseIfCond);
                  if (t3x.ty == '{')
                    this.mv(t, i, elseIfCond);
                  else
                    elseIfCond.sub.Add(this.tkUntilSemi(t, i));
                  el.sub.Add(elseIfCond);
                } else {
                  var elseTk = this.mknt('e', t0);
                  el.sub.Add(elseTk);
                  this.rm(t, i);
                  if (t1.ty == '{') {
                    this.mv(t, i, elseTk);   // block
                  } else
                    elseTk.sub.Add(this.tkUntilSemi(t, i));

                }
                t2.i--;   // go back a spot so it starts check at the "if"
                break;

              case "while":
                if (t1 == null || t1.ty != '(') this.ex("'while' expects a (", t0);
                if (t2x == null) this.ex("no statement after 'while'", t0);
                var tw = this.mknt('w', t0);
                this.rm(t, i);
                // "If they don´t use a {}, it automatically adds one for the"
                this.mv(t, i, tw);   // ( XX )
                if (t.sub[i].ty == '{') {
                  this.mv(t, i, tw);
                } else
                  tw.sub.Add(this.tkUntilSemi(t, i));
                t.sub.Insert(i, tw);
                t2.i--;
                break;
              case "for":
                if (t1 == null || t1.ty != '(') this.ex("'for' expects a (", t0);
                if (t2x == null) this.ex("no statement after 'for'", t0);
                var tf = this.mknt('f', t0);
                this.rm(t, i);
                var forHead = t.sub[i];
                if (forHead.sub.Count == 0) this.ex("Malformed 'for' statement", forHead);
                var last = forHead.sub[forHead.sub.Count - 1];
                // A closing ';' is added to the for header so its last clause ends up as a
                // statement like the others.
                forHead.sub.Add(this.mknt(';', last));
                this.mv(t, i, tf);
                if (t2x.ty == '{')
                  this.mv(t, i, tf);
                else
                  tf.sub.Add(this.tkUntilSemi(t, i));
                t.sub.Insert(i, tf);
                t2.i--;
                break;
              case "do":
                if (t1 == null) this.ex("Malformed 'do' statement", t0);
                var dtk = this.mknt('d', t0);
                this.rm(t, i);
                if (t1.ty == '{') {
                  this.mv(t, i, dtk);
                } else {
                  dtk.sub.Add(this.tkUntilSemi(t, i));
                }
                if (i + 1 >= t.sub.Count) this.ex("'do' block must be followed by a 'while' or 'until' condition", dtk);
                t0 = t.sub[i];
                t1 = t.sub[i + 1];
                if (t0.con == "while") {
                  this.rm(t, i);
                  t0 = t.sub[i];  // expect ("
                  if (t0.ty != '(') this.ex("'while' must be followed by a () condition", t0);
                  cond = this.mknt('c', t0);
                  this.mv(t, i, cond);
                  dtk.sub.Add(cond);
                } else if (t0.con == "until") {
                  this.rm(t, i);
                  t0 = t.sub[i];  // expect ("
                  if (t0.ty != '(') this.ex("'until' must be followed by a () condition", t0);
                  cond = this.mknt('c', t0);
                  var bang = this.mknt('-', t0);
                  bang.con = "!";
                  cond.sub.Add(bang);
                  this.mv(t, i, cond);   // ! (cond), side by side for the NOT phase
                  dtk.sub.Add(cond);
                } else {
                  this.ex("'do' block must be followed by a 'while' or 'until' condition", t0);
                }
                t.sub.Insert(i, dtk);
                t2.i--;
                break;
              case "function":
              case "func":
                {
                  int gd = 3;
                  // A named function eats its name, parameter list and body (3 tokens); an unnamed
                  // one only the last two and gets a generated name like fn1.
                  string fi;
                  if (t1 == null || t1.ty != 'a') {
                    gd = 2;
                    fi = "fn" + this.nextAnonId++;   // "run-time generated/anonymous" is the same but error reporting will be off
                    t3x = t2x;    // what used to be in front is now the body
                    t2x = t1;     // and.. parameter list
                  } else
                    fi = t1.con;

                  if (t2x == null || t2x.ty != '(') this.ex("'function' missing parameter list () ", t0);   // next token they had {xxxx}
                  if (t3x == null || t3x.ty != '{') this.ex("'function' mising body", t0);   // next token they had
                  t0.ty = 'u';    // I´ll use "u" for now
                  t0.con = fi;
                  t0.sub.Clear();
                  t0.sub.Add(t2x);
                  t0.sub.Add(t3x);
                  t.sub.RemoveRange(i + 1, gd);
                  // The function body is pushed so Flow processes it now, after the body has been
                  // pulled out of this list.
                  this.stk.Push(new StEl(t3x));  // contents of function body to be parsed from the function body token  
                  break;
                }
              case "return":
                var rt = this.tkUntilSemi(t, i + 1, 'R');
                // The return is wrapped in a ';' statement whose only child is the 'R' token, with
                // the trailing ';' removed.
                var rt2 = this.mknt(';', rt.sub[rt.sub.Count - 1]);
                rt2.sub.Add(rt);
                rt.sub.RemoveAt(rt.sub.Count - 1);
                t.sub[i] = rt2;   // include ";" to match statement parent 
                this.stk.Push(new StEl(rt));   // send the return to a statement parser to allow more stuff in there
                break;
              case "wait":
                rt = this.tkUntilSemi(t, i + 1, 'A');
                if (rt.sub.Count > 0 && rt.sub[rt.sub.Count - 1].ty == ';')
                  rt.sub.RemoveAt(rt.sub.Count - 1);   // remove last.. semi.. to make it nest well with stmts :D  
                else
                  this.ex("Missing ;", t0);
                // The "wait" word is retyped to ';' and stays after the 'A' token as its statement
                // end.
                t0.ty = ';';
                t.sub.Insert(i, rt);
                this.stk.Push(new StEl(rt));   // send the return to a statement parser to allow more stuff in there
                break;   //
              case "watch":
                // expect ()  { or ;
                if (t1 == null || t1.ty != '(') this.ex("Expected: '('", t0);
                if (t2x == null) this.ex("Missing statement ; or control block {}", t0);
                {
                  var wa = this.mknt('I', t0);
                  this.rm(t, i);
                  this.mv(t, i, wa);   // ( XX )

                  if (t.sub[i].ty == '{') {
                    this.mv(t, i, wa);
                  } else
                    wa.sub.Add(this.tkUntilSemi(t, i));
                  t.sub.Insert(i, wa);
                  t2.i--;
                }
                break;

              case "unwatch":
                // allow ;
                ty = 'J';
                rt = this.tkUntilSemi(t, i + 1, 'J');
                t0.ty = ';';    // the word "unwatch" as a cleanup
                rt.sub.RemoveAt(rt.sub.Count - 1);
                t.sub.Insert(i, rt);   // and cleaned up so it can count itself as statement
                this.stk.Push(new StEl(rt));   // send the "unwatch" to a statement parser to allow more stuff in there (optional)
                break;
              case "exit":
                ty = 'X';
                rt = this.tkUntilSemi(t, i + 1, 'X');
                rt.sub.RemoveAt(rt.sub.Count - 1);
                t0.ty = ';';    // the word "exit" stays after the 'X' token as its statement end
                t.sub.Insert(i, rt);   // and cleaned up so it can count itself as statement
                this.stk.Push(new StEl(rt));   // send the return to a statement parser to allow more stuff in there
                break;
              case "import":
              case "run":
                ty = 'M';
                rt = this.tkUntilSemi(t, i + 1, 'M');
                var ss = rt.sub[rt.sub.Count - 1];
                rt.sub.RemoveAt(rt.sub.Count - 1);
                rt.con = t0.con;
                t.sub.RemoveAt(i);
                t.sub.Insert(i, this.mknt(';', ss));
                t.sub.Insert(i, rt);   // and cleaned up so it can count itself as statement
                this.stk.Push(new StEl(rt));   // send the import to a statement parser to allow more stuff in there
                break;
            }
          }
          t2.ph = 0;
          t2.i++;

          return;
        }
        this.ex("Parsing error: flow phase", t0);
        return;
      }
      this.stk.Pop();
      if (this.stk.Count == 0) this.NextPh();
    }

    /// <summary>
    /// Splits a list at a binary operator from ops whose token type is in tys, putting everything
    /// left of it in 'l' and right of it in 'r', then recurses into both sides.
    /// </summary>
    private void bop(string ops, string tys = " - ") {
      StEl t2 = this.stk.First();
      Token t = t2.t;  // how to/what if cant get from a lot.. hmmm
      if (t2.i >= 0) {  // just incase
        int i = t2.i;
        if (t != null && i < t.sub.Count) {
          Token t1 = t.sub[i];
          if (t2.ph == 0) {      // before
            t2.ph = 1;
            var tv = new StEl(t1);
            // Children are walked from the last one, following the reverse start set by NextPh.
            tv.i = t1.sub.Count - 1;    // there might be special words??  if yes use ops.Length -1, also ...
            this.stk.Push(tv);
            return;
          }
          if (t2.ph == 1
            && tys.Contains(" " + t1.ty + " ")
            && ops.Contains(" " + t1.con + " ")
            && this.touch(t1)) {
            Token l = this.mknt('l', t1);
            Token r = this.mknt('r', t1);
            l.sub.AddRange(t.sub.GetRange(0, i));     // copy from [0]..[at - 1]
            r.sub.AddRange(t.sub.GetRange(i + 1, t.sub.Count - i - 1)); // copy from [at+1]..

            int sta = 0;
            // With nothing on the left, or an operator right before it, + and - become unary with
            // a "0" left operand, as in -x turning into 0 - x.
            if (l.sub.Count == 0
                || (t.sub.Count > i - 1 && t.sub[i - 1].ty == '-')) {
              if (t1.con == "+" || t1.con == "-") {
                // unary.. use r
                var zero = this.mknt('n', t1);
                zero.con = "0";
                l = this.mknt('l', t1);
                l.sub.Add(zero);
                sta = i;
              } else
                this.ex("Missing left operand", t1);
            }
            if (r.sub.Count == 0) this.ex("Missing right operand", t1);

            t1.ty = '-';   // math it is
            t1.sub.Add(l);   // put it all back
            t1.sub.Add(r);
            // The list is cut back to one node for the operator at sta; after a unary split the walk
            // goes on left of it, so an operator there is still split.
            t.sub.RemoveRange(sta, t.sub.Count - sta);
            t.sub.Add(t1);     // stuffit in
            t2.ph = 2;
            t2.i = sta;      // we are working on a tree from now on.
            var ts = new StEl(t1);
            ts.i = t1.sub.Count - 1;    // there might be special words??  if yes use ops.Length -1, also ...
            this.stk.Push(ts);       // added tokens should be...????
            return;
          }
          // left and right skipped
          if (t2.ph == 2) {
            t2.ph = 3;
            this.stk.Push(new StEl(t1.sub[0]));
            return;
          }
          if (t2.ph == 3) {
            t2.ph = 4;
            this.stk.Push(new StEl(t1.sub[1]));
            return;
          }
          // other stuff
          t2.ph = 0;
          t2.i--;        // need to do it again
          return;
        }
      }
      // done with this section
      this.stk.Pop();
      if (this.stk.Count == 0) this.NextPh();

    }

    /// <summary>
    /// Turns a prefix operator into a node with an empty 'l' and an 'r' holding its operand; greedy
    /// takes everything to the right, otherwise just the next token.
    /// </summary>
    private void uop(string ops, string tys = " - ", bool greedy = false) {
      // with or without rhs, create as needed
      StEl t2 = this.stk.First();
      Token t = t2.t;
      if (t2.i < 0) t2.i = 0; // track positions
      int i = t2.i;
      int n = t.sub.Count;
      if (i < n) {
        Token t1 = t.sub[i];     // quick ref to current
        if (t2.ph == 0) { // do after
          t2.ph++;
          this.stk.Push(new StEl(t1));
          return;
        } else
          if (t2.ph == 1) {  // backwards
          Token r, l = null;
          if (tys.Contains(" " + t1.ty + " ")
            && ops.Contains(" " + t1.con + " ")
          ) {
            // A prefix operator must have something after it.
            if (n <= i + 1) this.ex("Missing operand", t1);

            l = this.mknt('l', t1);
            r = this.mknt('r', t1);
            string con = t1.con;
            if (greedy) {
              t.sub.RemoveAt(i);
              r.sub.AddRange(t.sub);     // grab all to right
              t.sub.Clear();
              var nt1 = this.mknt('-', t1);
              nt1.con = con;
              t.sub.Add(nt1);
              t1 = nt1;    // guess it´s the same as copying "math" back in
            } else {
              if (i >= n - 1) this.ex("$ missing operand");
              r.sub.Add(t.sub[i + 1]);
              t.sub.RemoveAt(i + 1);    // remove right
            }
            // copy it back i guess.. since this sets things up for next

            t1.ty = '-';
            t1.con = con;   // the ""
            t1.sub.Clear();
            t1.sub.Add(l);
            t1.sub.Add(r);
          }
          t2.ph = 0;
          t2.i++;

        }
        return;
      } // ph2 done
      this.stk.Pop();
      if (this.stk.Count == 0) this.NextPh();
    }
    /// <summary>
    /// Phases run strictly in this order, one step per LoadContinue call; each operator phase runs
    /// after the ones above it, so later entries bind tighter (ASGN loosest, EXP tightest among
    /// binaries), and DONE must stay last because LoadContinue stops on it.
    /// </summary>
    private static readonly string[] Phases = new string[] {"READ", "FLOW", "COMMAS", "STATEMENTS", "LABELS", "SIGN", "ASGN", "BOOLOR", "BOOLXOR", "BOOLAND",
                                     "EQ", "CMP", "BITOR", "BITXOR", "BITAND", "SHIFT",
                                     "AS", "MD", "EXP", "NOT", "AT", "SYS", "INDEX", "DONE" };
    /// <summary>
    /// Phases listed here start their walk at the last child of top instead of the first, so bop
    /// scans each list right to left and splits at the rightmost matching operator.
    /// </summary>
    private static readonly string[] irev = new string[] { "ASGN", "BOOLOR", "BOOLXOR", "BOOLAND",   // reverse parse..
                                     "EQ", "CMP", "BITOR", "BITXOR", "BITAND", "SHIFT",
                                     "AS", "MD", "EXP" };

    /// <summary>
    /// Splits a list at ',' into one ',' token holding a '(' group per item, so a,b,c becomes three
    /// groups.
    /// </summary>
    private void Commas() {
      // do a dummy () to have continual comma statements be added to it
      StEl t2 = this.stk.First();
      Token t = t2.t;
      if (t2.i < 0) t2.i = 0;
      int i = t2.i;
      Token t1 = null;
      Token ts = null;
      // -1 for pre- -2 for post
      int pi = t2.pi;
      if (i < t.sub.Count) {
        t1 = t.sub[i];
        if (t2.ph == 0) { // do after
          t2.ph = 1;
          this.stk.Push(new StEl(t1));
          return;
        } else
          if (t2.ph == 1) {  // backwards
          if (t1.ty == ',') {
            if (t2.tkc == null) {
              t2.tkc = this.mknt(',', t);
            }
            ts = this.mknt('(', t1);
            ts.sub.AddRange(t.sub.GetRange(pi + 1, i - pi - 1));   // from next to comma
            t2.tkc.sub.Add(ts);
            t2.pi = pi = i;
          }
          t2.i++;
          t2.ph = 0;
        }
        return;
      }
      // done with this section
      if (t2.tkc != null) {
        ts = this.mknt('(', t2.tkc);
        ts.sub.AddRange(t.sub.GetRange(pi + 1, t.sub.Count - pi - 1));   // from next to comma
        t2.tkc.sub.Add(ts);
        t.sub.Clear();
        t.sub.Add(t2.tkc);
      }
      this.stk.Pop();
      if (this.stk.Count == 0) this.NextPh();
    }
    /// <summary>
    /// Turns "name :" into a ':' label token, but only at the start of a list or right after ';' or
    /// '{'.
    /// </summary>
    void labels() {
      StEl t2 = this.stk.First();
      Token t = t2.t;

      if (t2.i < 0) t2.i = 0;
      int i = t2.i;
      if (i < t.sub.Count) {
        Token t1 = t.sub[i];
        if (t2.ph == 0) { // do after
          t2.ph = 1;
          this.stk.Push(new StEl(t1));
          return;
        } else
          if (t2.ph == 1) {  // backwards
          if (t1.ty == '-' && t1.con == ":"
            && i > 0 && t.sub[i - 1].ty == 'a') {
            // we have a label: tok and prev token is an "identifier"; which we allow literally as the second token!
            if ((i > 1 && (t.sub[i - 2].ty == ';' || t.sub[i - 2].ty == '{'))
              || i == 1) {
              t1.ty = ':';     // set type
              t1.con = t.sub[i - 1].con;   // tag name
              t.sub.RemoveAt(i - 1);
            }
          }
          t2.ph = 0;
          t2.i++;
        } else
          this.ex("Internal error: Bad label phase", t1);
        return;
      }
      // done, pop
      this.stk.Pop();
      if (this.stk.Count == 0) this.NextPh();
    }
    /// <summary>
    /// Merges a + or - into the next token's text when it begins the list or follows another
    /// operator, as in "x = -5" giving "-5".
    /// </summary>
    private void sign() {
      StEl t2 = this.stk.First();
      Token t = t2.t;

      if (t2.i < 0) t2.i = 0;
      int i = t2.i;
      Token one = null;
      Token two = null;
      bool mk = false;
      if (i < t.sub.Count) {
        // get txt before from list
        if (i > 0) one = t.sub[i - 1];
        if (i + 1 < t.sub.Count) two = t.sub[i + 1];

        var t1 = t.sub[i];
        if (t1.ty == '-' && (t1.con == "+" || t1.con == "-")) {
          // I guess it does matter if a number is before youll still get it if its the . operator
          if (one == null && two != null) {
            mk = true;   // start w hyphen
          } else
            if (one.ty == '-' && two != null) {
            // in the + eq 1 spot..
            mk = true;
          }
          if (mk) {
            t.sub.RemoveAt(i);
            two.con = t1.con + two.con;   // - or +
            // One token fewer, so the index steps back to keep its place.
            t2.i--;   // reduce because one less
          }
        }
      } else {
        this.stk.Pop();
        if (this.stk.Count == 0) this.NextPh();
        return;
      }
      t2.ph = 0;
      t2.i++;
    }
  }
}
