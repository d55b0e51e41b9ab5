/*
 * Checks the script language end to end by loading source into a TestHost, running it and
 * comparing the printed lines, error message or end state. Prints goes through TestHost.Out, which
 * also requires the main thread to end in TERM with no error. The cases cover syntax errors,
 * functions, operator precedence, arrays and references, control flow, host values, watches and
 * modules.
 */
using System.Collections.Generic;
using BreakStep;
using Xunit;

public class ScriptTests {
  [Fact]
  public void StatementsRunToTerm() {
    Assert.Equal(new List<string> { "x is 3", "0", "1", "2" },
      TestHost.Out("var x = 1 + 2; print(\"x is\", x); var i = 0; while (i < 3) { print(i); i += 1; }"));
  }

  [Theory]
  [InlineData("var a = 1;\nvar q = 1 / ;\nvar b = 2;", "Missing right operand at line 2 ch 12")]
  [InlineData("var a = 1;\nwhile (a < 3) a += 1\n\n", "Missing a ; at line 2 ch 16")]
  [InlineData("var a = 1;\ndo\n\n", "Malformed 'do' statement at line 2 ch 3")]
  [InlineData("var a = 1;\nwatch(a)\n\n", "Missing statement ; or control block {} at line 2 ch 6")]
  public void SyntaxErrorEndsInErrWithPosition(string src, string want) {
    TestHost h= new TestHost();
    Thread th= h.Load(src);
    h.Run();
    Assert.Equal(Thread.State.ERR, th.tst);
    Assert.Equal(want, th.err.Message);
  }

  [Fact]
  public void TokenizerLoadsASecondSource() {
    Tokenizer tz= new Tokenizer();
    tz.Load("var a = 1;");
    tz.Load("var b = 2;");
    Assert.Equal(Tokenizer.State.READY, tz.Status);
  }

  static void Prints(string src, params string[] want) {
    Assert.Equal(want, TestHost.Out(src));
  }

  [Fact]
  public void FunctionValuesAndArguments() {
    // Missing arguments read as null and extra ones are dropped: h(1) gives null for b, and k(1,
    // 2) gives 1. The var inside sh shadows the global x, which stays 1.
    Prints("function g() { return 2; } var n = 3; print(n * g());" +
      "function fact(n) { if (n <= 1) { return 1; } return n * fact(n - 1); } print(fact(5));" +
      "function id(x) { return x; } print(id(3), \"y\");" +
      "function h(a, b) { return b; } print(h(1), \"y\");" +
      "function k(a) { return a; } print(k(1, 2), \"y\"); print(k(), \"y\");" +
      "var x = 1; function sh() { var x = 2; return x; } print(sh(), x);",
      "6", "120", "3 y", "null y", "1 y", "null y", "2 1");
  }

  [Fact]
  public void AnonymousFunctionAsArgument() {
    Prints("function ap(f, v) { return f(v); } print(ap(function(q) { return q * 10; }, 4));", "40");
  }

  [Fact]
  public void GroupsInsideCallArguments() {
    Prints("print((1 + 2) * 3, (2 + 3) * 2); print(1 > 2 || 3 > 2, !(1 == 1));" +
      "function t() { if ((1 + 1) == 2) { return 1; } return 0; } function g(x) { return x * 2; } print(t(), g((1 + 2)), g(g(2)));",
      "9 10", "1 0", "1 6 8");
  }

  [Fact]
  public void AnonymousFunctionInAssignment() {
    Prints("var f = function (x) { return x * 2; }; print(f(3)); var m = []; m.fn = function (x) { return x + 1; }; print(m.fn(3));" +
      "function g() { return 1; } print(g()); function h() { return 2; } print(h());",
      "6", "4", "1", "2");
  }

  [Fact]
  public void TripleQuotedEscapes() {
    // Inside triple quotes the backslash in C:\data stays literal while \t still becomes a tab;
    // the ordinary string "a\\" prints both backslashes.
    Prints("print(\"\"\"C:\\data\"\"\"); print(\"\"\"a\\tb\"\"\"); print(\"a\\\\\");", "C:\\data", "a\tb", "a\\\\");
  }

  [Fact]
  public void BitAndOrWithPrecedence() {
    // Here ^ is a power that binds tighter than * and +: 2 ^ 3 is 8, 2 * 3 ^ 2 is 2 * 9 = 18, and
    // 1 + 2 ^ 2 is 5. Subtraction groups left, so 7 - 2 - 1 is 4.
    Prints("print(6 & 3, 6 | 1, 1 + 2 * 3, 7 - 2 - 1, 2 ^ 3, 2 * 3 ^ 2, 1 + 2 ^ 2); var a = 6; a &= 3; print(a); a |= 4; print(a);",
      "2 7 7 4 8 18 5", "2", "6");
  }

  [Fact]
  public void UnaryAfterOperator() {
    Prints("var y = 2; print(3 - -2, 3 + -y, 2 * -3); var b = -y; print(b);", "5 1 -6", "-2");
  }

  [Fact]
  public void DoUntilAndDoWhile() {
    // After the first loop i is 3. The do ... until body runs once even though the condition
    // already holds, printing 3, and do ... while then lowers i to 2, then 1.
    Prints("var i = 0; do { print(i); i += 1; } until (i >= 3); do print(i); until (i >= 0);" +
      "do { i -= 1; } while (i > 1); print(i);",
      "0", "1", "2", "3", "1");
  }

  [Fact]
  public void ExitAndTopLevelReturnGiveReturnValue() {
    foreach(var (src, want) in new[] { ("print(\"a\"); exit 5; print(\"b\");", 5), ("print(\"a\"); return 7; print(\"b\");", 7) }) {
      TestHost h= new TestHost();
      Thread th= h.Load(src);
      h.Run();
      Assert.Equal(new[] { "a" }, h.lines);
      Assert.Equal(Thread.State.TERM, th.tst);
      Assert.Equal(want, th.ReturnValue.num);
    }
  }

  [Fact]
  public void LabelIsPassedOver() {
    Prints("lbl: print(\"lab\");", "lab");
  }

  [Fact]
  public void HexAndColourNumbers() {
    Prints("print(0x10 + 1, #112233 + 0);", "17 3351057");
  }

  [Fact]
  public void Expressions() {
    // Trace of c: 5 + 2 = 7, minus 1 = 6, times 3 = 18, halved = 9, and 9 % 4 = 1. Also 10 / 4
    // gives 2.5, 0 || 5 yields the operand 5, and ~0 prints 4294967295.
    Prints("print(10 / 4, 7 % 3, \"a\" + 1, 2 < 3, \"b\" > \"a\", 1 == 1, 1 != 1, 0 || 5, 1 && 0, !0, 1 xor 1);" +
      "print(1 << 3, 16 >> 2, 6 +^ 3, ~0); var c = 5; c += 2; c -= 1; c *= 3; c /= 2; c %= 4; print(c);" +
      "var s = \"ab\"; s += \"cd\"; print(s);",
      "2.5 1 a1 1 1 1 0 5 0 1 0", "8 4 5 4294967295", "1", "abcd");
  }

  [Fact]
  public void ArraysMapsDotAndReferences() {
    // After var b = a, writing b[0] leaves a[0] at 5, while rx = @x makes assignment to rx set x
    // to 7. Using @= rebinds r from y to z, giving 8 and 9. Indexing an unset q makes it an array,
    // and its unset slots read null.
    Prints("var a = []; a[0] = 5; a[2] = \"x\"; var m = []; m[\"k\"] = 3; m.j = 4; print(a[0], a[2], a[1], m.k + m[\"j\"]);" +
      "var b = a; b[0] = 9; print(a[0]); var x = 1; var rx = @x; rx = 7; print(x);" +
      "var y = 2; var z = 3; var r @= y; r = 8; r @= z; r = 9; print(y, z);" +
      "var c = []; c[0] = 1; var e = c; print(e[0], e); c = c; print(c[0]); var q; q[2] = 7; print(q[2], q[1]);",
      "5 x null 7", "5", "7", "8 9", "1 Array[1]", "1", "7 null");
  }

  [Fact]
  public void IfElseWhileFor() {
    Prints("var n = 2; if (n == 1) { print(\"one\"); } else if (n == 2) { print(\"two\"); } else { print(\"other\"); }" +
      "if (n == 5) print(\"five\"); else print(\"not five\");" +
      "for (var i = 0; i < 3; i += 1) { var q = i; print(\"for\", q); } for (var i = 0; i < 2; i += 1) { }" +
      "var w = 0; while (w < 2) { var k = w; w += 1; } var d = 0; do { var e = d; d += 1; } while (d < 2); print(w, k, d);",
      "two", "not five", "for 0", "for 1", "for 2", "2 1 2");
  }

  [Fact]
  public void HostFunctionsPropertiesMethodsAndResolve() {
    TestHost h= new TestHost();
    double level= 1;
    List<double> sets= new List<double>();
    h.init= (th, sc) => {
      sc["twice"]= SysVar.mkfn(th, "twice", null, (cx, a) => a[0].num * 2);
      Var o= SysVar.New(null, th);
      o.sy.AddProp("level", cx => level, (cx, v) => { level= v.num; sets.Add(level); });
      o.sy.AddMethod("add", (cx, a) => a[0].num - a[1].num);
      sc["obj"]= o;
      // references made by the host: to a host value, to a host property and to a plain value
      Var g= SysVar.New(null, th);
      g.sy.assign= (v, val) => sets.Add(val.num);
      sc["rg"]= Var.byRef(g);
      sc["rl"]= Var.byRef(o[(Var)"level"]);
      Var x= th.mkv('n', "x");
      sc["x"]= x;
      sc["rx"]= Var.byRef(x);
      Var arr= th.mkv('a', "arr");
      arr[2]= 7.0;
      sc["arr"]= arr;
    };
    // Each host reference routes assignment differently. rl goes through the level setter (8, 3),
    // rg calls g's assign hook (5, 6), and rx writes into x, which prints 4. $"HOME" reaches
    // Resolve and returns "env:HOME".
    h.Load("print(twice(4), obj.level, obj.add(5, 2), $\"HOME\"); obj.level = 9;" +
      "rl = 8; rl = 3; rg = 5; rg = 6; var n; rx = n; rx = 4; print(x); var b = arr; print(b[2], b[1]);");
    h.Run();
    Assert.Equal(new[] { "8 1 3 env:HOME", "4", "7 null" }, h.lines);
    Assert.Equal(new double[] { 9, 8, 3, 5, 6 }, sets);
  }

  [Fact]
  public void WatchFiresUntilUnwatch() {
    // An unwatch inside the body ends the watch after its first run; in the second case the id
    // returned by watch lets unwatch end it from outside.
    Prints("var x = 1; watch (x) { print(\"changed\", x); unwatch; } x = 2; x = 3; print(\"end\");", "changed 2", "end");
    Prints("var x = 1; var id = watch (x) { print(\"w\", x); }; x = 2; unwatch id; x = 3; print(\"end\");", "w 2", "end");
  }

  [Fact]
  public void ImportRunsModulesInTheSameThread() {
    TestHost h= new TestHost();
    h.mods["mod1.bs"]= "print(\"in mod1\"); var fromMod = 42;";
    h.mods["mod3.bs"]= "print(\"in mod3\");";
    // Imported code runs in the main thread, so fromMod is visible afterwards, and a missing
    // module's empty source lets the script go on.
    Thread th= h.Load("print(\"before\"); import \"mod1.bs\"; print(\"after\", fromMod); import \"missing.bs\"; import \"mod3.bs\"; print(\"end\");");
    h.Run();
    Assert.Equal(new[] { "before", "in mod1", "after 42", "in mod3", "end" }, h.lines);
    Assert.Equal(Thread.State.TERM, th.tst);
    Assert.Equal("main", th.sourceName);
  }

  [Fact]
  public void RunStartsAModuleAsAThreadOfItsOwn() {
    TestHost h= new TestHost();
    h.mods["mod2.bs"]= "print(\"mod2 runs\");";
    h.Load("run \"mod2.bs\"; print(\"main\");");
    h.Run();
    // run adds a second thread named after the module, and its line is printed after main's.
    Assert.Equal(new[] { "main", "mod2.bs" }, h.sch.ths.ConvertAll(t => t.sourceName));
    Assert.Equal(new[] { "main", "mod2 runs" }, h.lines);
  }
}
