// Zaślepka Microsoft SQL Server (do testów): podział tekstu T-SQL na tokeny i instrukcje: declare (też @t table),
// set @x = / += , select @x = ..., if/else, while/break/continue, begin/end, begin try/catch, exec proc @p = w, @o output,
// exec @r = proc, exec (@sql), sp_executesql, return, raiserror (z %s/%d), throw, print, begin tran/commit/rollback,
// set nocount on, create/alter procedure z parametrami (domyślne, output), drop procedure [if exists]; wsady dzieli GO.
using System.Text;

namespace ZaslepkaSqlServer;

/// <summary>
/// Splits T-SQL into batches on GO lines, then into tokens, then parses each batch into a tree of
/// statement objects. Control flow, variables, EXEC and procedure definitions get their own nodes.
/// Any other statement becomes a raw run of tokens, which ends at a semicolon or at the next
/// statement keyword that Koniec finds at nesting level zero.
/// </summary>
enum R { Id, QId, Str, Num, Var, Op, Bin }

record Tok(R R, string T)
{
  public string L => R == R.Id ? T.ToLowerInvariant() : null;
  public bool Jest(string s) => R == R.Id && T.Equals(s, StringComparison.OrdinalIgnoreCase);
  public bool Op(string s) => R == R.Op && T == s;
  public override string ToString() => R switch
  {
    R.Str => "'" + T.Replace("'", "''") + "'",
    R.QId => "\"" + T.Replace("\"", "\"\"") + "\"",
    _ => T
  };
}

static class Leksyk
{
  static readonly string[] Op2 = { "<=", ">=", "<>", "!=", "!<", "!>", "+=", "-=", "*=", "/=", "%=", "||", "::" };

  public static List<Tok> Tokenizuj(string s)
  {
    var w = new List<Tok>();
    int i = 0, n = s.Length;
    bool Sl(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '#' || c == '@';
    while (i < n)
    {
      char c = s[i];
      if (char.IsWhiteSpace(c)) { i++; continue; }
      if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
      if (c == '/' && i + 1 < n && s[i + 1] == '*') { int k = s.IndexOf("*/", i + 2); i = k < 0 ? n : k + 2; continue; }
      if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\''))
      {
        if (c != '\'') i++;
        var sb = new StringBuilder(); i++;
        // A string with no closing quote runs silently to the end of the text here, where SQL
        // Server reports an unclosed quotation mark.
        while (i < n) { if (s[i] == '\'') { if (i + 1 < n && s[i + 1] == '\'') { sb.Append('\''); i += 2; continue; } break; } sb.Append(s[i++]); }
        i++; w.Add(new Tok(R.Str, sb.ToString())); continue;
      }
      if (c == '[' || c == '"')
      {
        char z = c == '[' ? ']' : '"'; var sb = new StringBuilder(); i++;
        while (i < n) { if (s[i] == z) { if (i + 1 < n && s[i + 1] == z) { sb.Append(z); i += 2; continue; } break; } sb.Append(s[i++]); }
        i++; w.Add(new Tok(R.QId, sb.ToString())); continue;
      }
      int p = i;
      if (c == '@') { i++; while (i < n && Sl(s[i])) i++; w.Add(new Tok(R.Var, s[p..i].ToLowerInvariant())); continue; }
      if (c == '#') { while (i < n && Sl(s[i])) i++; w.Add(new Tok(R.QId, s[p..i])); continue; }
      if (c == '0' && i + 1 < n && (s[i + 1] == 'x' || s[i + 1] == 'X'))
      { i += 2; while (i < n && Uri.IsHexDigit(s[i])) i++; w.Add(new Tok(R.Bin, "X'" + s[(p + 2)..i] + "'")); continue; }
      if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
      {
        while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
        if (i < n && (s[i] == 'e' || s[i] == 'E')) { i++; if (i < n && (s[i] == '+' || s[i] == '-')) i++; while (i < n && char.IsDigit(s[i])) i++; }
        w.Add(new Tok(R.Num, s[p..i])); continue;
      }
      if (char.IsLetter(c) || c == '_') { while (i < n && Sl(s[i])) i++; w.Add(new Tok(R.Id, s[p..i])); continue; }
      if (i + 1 < n && Array.IndexOf(Op2, s.Substring(i, 2)) >= 0) { w.Add(new Tok(R.Op, s.Substring(i, 2))); i += 2; continue; }
      w.Add(new Tok(R.Op, c.ToString())); i++;
    }
    return w;
  }

  /// <summary>Dzieli skrypt na wsady po liniach GO.</summary>
  public static List<string> Wsady(string skrypt)
  {
    var w = new List<string>(); var sb = new StringBuilder();
    foreach (var linia in skrypt.Replace("\r", "").Split('\n'))
    {
      // Only a line holding GO alone ends a batch, so a line such as GO 2, which sqlcmd takes as a
      // repeat count, stays in the batch text here.
      if (linia.Trim().Equals("go", StringComparison.OrdinalIgnoreCase)) { w.Add(sb.ToString()); sb.Clear(); }
      else sb.AppendLine(linia);
    }
    w.Add(sb.ToString());
    return w.Where(x => x.Trim() != "").ToList();
  }
}

// --- instrukcje ---
abstract class Instr { }
class ISql : Instr { public List<Tok> T; }
class IBlok : Instr { public List<Instr> L = new(); }
class IIf : Instr { public List<Tok> War; public Instr Tak, Nie; }
class IWhile : Instr { public List<Tok> War; public Instr Cialo; }
class IDeclare : Instr { public List<(string Nazwa, string Typ, List<Tok> Wart, List<Tok> Tabela)> L = new(); }
class ISet : Instr { public string Zm, Op; public List<Tok> W; }
class ISelectZm : Instr { public List<(string Zm, List<Tok> W)> L = new(); public List<Tok> Top, Reszta; }
class IExec : Instr { public string Wynik, Proc; public List<Tok> Dynamiczny; public List<Arg> Arg = new(); }
class Arg { public string Nazwa; public List<Tok> W; public bool Wyj; }
class IReturn : Instr { public List<Tok> W; }
class IRaiserror : Instr { public List<List<Tok>> A; }
class IThrow : Instr { public List<List<Tok>> A; }
class IPrint : Instr { public List<Tok> W; }
class ITran : Instr { public string Co; }
class ITry : Instr { public IBlok Try, Catch; }
class ISkok : Instr { public bool Break; }
class ISetOpcja : Instr { public string Opcja; public bool Wl; }
class ICreateProc : Instr { public Procedura P; }
class IDropProc : Instr { public string Nazwa; public bool JesliIstnieje; }

class ParamProc { public string Nazwa; public string Typ; public List<Tok> Dom; public bool Wyj; }
class Procedura { public string Nazwa; public List<ParamProc> Par = new(); public IBlok Cialo; }

class Parser
{
  readonly List<Tok> t; int i;
  public Parser(List<Tok> tokeny) { t = tokeny; }

  static readonly HashSet<string> Poczatki = new(StringComparer.OrdinalIgnoreCase)
  { "select", "insert", "update", "delete", "set", "declare", "if", "while", "begin", "end", "else", "return", "exec", "execute",
    "print", "raiserror", "throw", "create", "drop", "alter", "truncate", "commit", "rollback", "break", "continue", "merge", "use", "save" };

  Tok Biez => i < t.Count ? t[i] : null;
  bool Jest(string s, int o = 0) => i + o < t.Count && t[i + o].Jest(s);
  bool JestOp(string s) => i < t.Count && t[i].Op(s);
  /// <summary>
  /// Every parse failure here is error 102 with this wording, while SQL Server also reports
  /// failures near keywords as error 156 with its own text.
  /// </summary>
  static BladSql Skladnia(Tok k) => new($"Incorrect syntax near '{k?.T ?? "end of batch"}'.", 102, 15);
  void Oczekuj(string s) { if (!Jest(s) && !JestOp(s)) throw Skladnia(Biez); i++; }

  public IBlok Wsad()
  {
    var b = new IBlok();
    while (true) { while (JestOp(";")) i++; if (i >= t.Count) return b; b.L.Add(Instrukcja()); }
  }

  /// <summary>Koniec instrukcji SQL zaczynającej się w start: średnik albo słowo zaczynające następną instrukcję na poziomie 0.</summary>
  int Koniec(int od, string rodz)
  {
    int g = 0, cs = 0; bool setUzyty = false, selUzyty = false;
    for (int k = od; k < t.Count; k++)
    {
      var x = t[k];
      if (x.Op("(")) g++;
      else if (x.Op(")")) { if (g == 0) return k; g--; }
      if (g > 0) continue;
      if (x.Op(";")) return k;
      if (x.R != R.Id) continue;
      var l = x.L;
      if (l == "case") { cs++; continue; }
      if (l == "end" && cs > 0) { cs--; continue; }
      if (cs > 0 || !Poczatki.Contains(l)) continue;
      var pop = k > 0 ? t[k - 1].L : null;
      if (l == "select" && (pop is "union" or "all" or "except" or "intersect")) continue;
      if (l == "select" && !selUzyty && rodz is "insert" or "with" or "create" or "alter") { selUzyty = true; continue; }
      if (l is "insert" or "update" or "delete" && rodz == "with" && !selUzyty) { selUzyty = true; continue; }
      if (l is "exec" or "execute" && rodz == "insert" && !selUzyty) { selUzyty = true; continue; }
      if (l == "set" && rodz == "update" && !setUzyty) { setUzyty = true; continue; }
      if (l == "set" && pop == "on" && rodz == "update") continue;
      return k;
    }
    return t.Count;
  }

  List<Tok> DoKonca(string rodz = null) { int k = Koniec(i, rodz); var w = t.GetRange(i, k - i); i = k; return w; }
  List<Tok> Wyrazenie() { if (i >= t.Count) throw Skladnia(null); var w = DoKonca(); if (w.Count == 0) throw Skladnia(Biez); return w; }

  /// <summary>Wyrażenie do przecinka na poziomie 0 albo końca instrukcji.</summary>
  List<Tok> DoPrzecinka()
  {
    int g = 0, cs = 0, k = i;
    int e = Koniec(i, null);
    for (; k < e; k++)
    {
      var x = t[k];
      if (x.Op("(")) g++; else if (x.Op(")")) g--;
      else if (x.Jest("case")) cs++; else if (x.Jest("end")) cs--;
      else if (g == 0 && cs == 0 && x.Op(",")) break;
    }
    var w = t.GetRange(i, k - i); i = k; return w;
  }

  string Nazwa()
  {
    var sb = new StringBuilder();
    while (Biez is { } x && (x.R is R.Id or R.QId))
    {
      sb.Append(x.T); i++;
      if (JestOp(".")) { sb.Append('.'); i++; } else break;
    }
    var s = sb.ToString();
    int p = s.LastIndexOf('.');
    // Only the last part of a multipart name is kept, so dbo.p and x.p name the same procedure
    // here, unlike SQL Server.
    return p >= 0 ? s[(p + 1)..] : s;
  }

  string Typ()
  {
    var sb = new StringBuilder(Biez.T); i++;
    if (JestOp("(")) { while (!JestOp(")")) sb.Append(t[i++].T); sb.Append(')'); i++; }
    return sb.ToString();
  }

  List<List<Tok>> ArgumentyWNawiasie()
  {
    var w = new List<List<Tok>>(); Oczekuj("(");
    int g = 0; var a = new List<Tok>();
    for (; i < t.Count; i++)
    {
      var x = t[i];
      if (x.Op("(")) g++;
      if (x.Op(")")) { if (g == 0) break; g--; }
      if (g == 0 && x.Op(",")) { w.Add(a); a = new(); continue; }
      a.Add(x);
    }
    w.Add(a); i++; return w;
  }

  Instr Instrukcja()
  {
    var k = Biez; var l = k.L;
    if (k.R != R.Id) throw Skladnia(k);
    switch (l)
    {
      case "begin":
        i++;
        if (Jest("tran") || Jest("transaction")) { i++; if (Biez is { R: R.Id or R.Var } && !Poczatki.Contains(Biez.T)) i++; return new ITran { Co = "begin" }; }
        if (Jest("try"))
        {
          i++; var tr = new ITry { Try = Blok("try") }; Oczekuj("begin"); Oczekuj("catch"); tr.Catch = Blok("catch"); return tr;
        }
        return Blok(null);
      case "if":
        {
          i++; var w = new IIf { War = Wyrazenie() };
          w.Tak = Instrukcja(); while (JestOp(";")) i++;
          if (Jest("else")) { i++; w.Nie = Instrukcja(); }
          return w;
        }
      case "while":
        { i++; var w = new IWhile { War = Wyrazenie() }; w.Cialo = Instrukcja(); return w; }
      case "declare":
        {
          i++; var d = new IDeclare();
          while (true)
          {
            var n = Biez.T; i++; if (Jest("as")) i++;
            if (Jest("table")) { i++; int s0 = i; SkipNawias(); d.L.Add((n, "table", null, t.GetRange(s0, i - s0))); }
            else
            {
              var ty = Typ(); List<Tok> wv = null;
              if (JestOp("=")) { i++; wv = DoPrzecinka(); }
              d.L.Add((n, ty, wv, null));
            }
            if (JestOp(",")) { i++; continue; }
            return d;
          }
        }
      case "set":
        {
          i++;
          if (Biez.R == R.Var)
          {
            var s = new ISet { Zm = Biez.T }; i++;
            s.Op = Biez.T; i++;
            s.W = Wyrazenie(); return s;
          }
          var o = new ISetOpcja { Opcja = Biez.L }; DoKonca(); o.Wl = t[i - 1].Jest("on"); return o;
        }
      case "select":
        int top = Jest("top", 1) ? (t[i + 2].Op("(") ? t.FindIndex(i, x => x.Op(")")) - i : 2) : 0;
        if (i + top + 2 < t.Count && t[i + top + 1].R == R.Var && (t[i + top + 2].Op("=") || t[i + top + 2].R == R.Op && t[i + top + 2].T.Length == 2 && t[i + top + 2].T[1] == '='))
        {
          var s = new ISelectZm { Top = t.GetRange(i + 1, top) }; i += top + 1;
          while (true)
          {
            var zm = Biez.T; i++; var op = Biez.T; i++;
            var w = DoPrzecinkaWSelect();
            if (op.Length == 2) w = new List<Tok> { new(R.Var, zm), new(R.Op, op[..1]), new(R.Op, "(") }.Concat(w).Append(new Tok(R.Op, ")")).ToList();
            s.L.Add((zm, w));
            if (JestOp(",")) { i++; continue; }
            break;
          }
          s.Reszta = DoKonca("select"); return s;
        }
        return Sql();
      case "exec":
      case "execute":
        {
          i++; var e = new IExec();
          if (JestOp("(")) { e.Dynamiczny = ArgumentyWNawiasie()[0]; return e; }
          if (Biez.R == R.Var && i + 1 < t.Count && t[i + 1].Op("=")) { e.Wynik = Biez.T; i += 2; }
          if (Biez.R == R.Var) { e.Dynamiczny = new List<Tok> { Biez }; i++; return e; }
          e.Proc = Nazwa();
          int koniec = Koniec(i, "exec");
          while (i < koniec)
          {
            var a = new Arg();
            if (Biez.R == R.Var && i + 1 < koniec && t[i + 1].Op("=")) { a.Nazwa = Biez.T; i += 2; }
            int s0 = i;
            while (i < koniec && !JestOp(",")) i++;
            a.W = t.GetRange(s0, i - s0);
            if (a.W.Count > 1 && (a.W[^1].Jest("output") || a.W[^1].Jest("out"))) { a.Wyj = true; a.W.RemoveAt(a.W.Count - 1); }
            e.Arg.Add(a);
            if (JestOp(",")) i++;
          }
          return e;
        }
      case "return":
        {
          i++; var r = new IReturn();
          if (i < t.Count && !JestOp(";") && !(Biez.R == R.Id && Poczatki.Contains(Biez.T))) r.W = Wyrazenie();
          return r;
        }
      case "raiserror":
        { i++; var r = new IRaiserror { A = ArgumentyWNawiasie() }; if (Jest("with")) { i++; i++; while (JestOp(",")) i += 2; } return r; }
      case "throw":
        {
          i++; var r = new IThrow { A = new() };
          if (i < t.Count && !JestOp(";") && !(Biez.R == R.Id && Poczatki.Contains(Biez.T)))
            for (int n = 0; n < 3; n++) { r.A.Add(DoPrzecinka()); if (JestOp(",")) i++; }
          return r;
        }
      case "print":
        i++; return new IPrint { W = Wyrazenie() };
      case "commit":
      case "rollback":
      case "save":
        i++; if (Jest("tran") || Jest("transaction") || Jest("work")) i++;
        if (Biez is { R: R.Id or R.Var } && !Poczatki.Contains(Biez.T)) i++;
        return new ITran { Co = l };
      case "break":
      case "continue":
        i++; return new ISkok { Break = l == "break" };
      case "use":
        // USE consumes its database name and yields an empty block, so the database context never
        // changes here, unlike SQL Server.
        i += 2; return new IBlok();
      case "create":
      case "alter":
        {
          int o = 1;
          if (Jest("or", 1)) o = 3;
          if (Jest("proc", o) || Jest("procedure", o)) { i += o + 1; return new ICreateProc { P = Proc() }; }
          return Sql();
        }
      case "drop":
        if (Jest("proc", 1) || Jest("procedure", 1))
        {
          i += 2; var d = new IDropProc();
          if (Jest("if") && Jest("exists", 1)) { i += 2; d.JesliIstnieje = true; }
          d.Nazwa = Nazwa(); return d;
        }
        return Sql();
      case "else":
      case "end":
        throw Skladnia(k);
    }
    return Sql();
  }

  List<Tok> DoPrzecinkaWSelect()
  {
    int g = 0, cs = 0, k = i;
    for (; k < t.Count; k++)
    {
      var x = t[k];
      if (x.Op("(")) g++; else if (x.Op(")")) { if (g == 0) break; g--; }
      else if (x.Jest("case")) cs++; else if (x.Jest("end") && cs > 0) cs--;
      else if (g == 0 && cs == 0 && (x.Op(",") || x.Op(";") || x.R == R.Id && (x.L is "from" or "where" or "order" or "group" or "having" or "union" || Poczatki.Contains(x.T)))) break;
    }
    var w = t.GetRange(i, k - i); i = k; return w;
  }

  void SkipNawias()
  {
    int g = 0;
    do { if (JestOp("(")) g++; else if (JestOp(")")) g--; i++; } while (g > 0 && i < t.Count);
  }

  ISql Sql() { int s0 = i; int e = Koniec(i + 1, t[i].L); i = e; return new ISql { T = t.GetRange(s0, e - s0) }; }

  IBlok Blok(string rodzaj)
  {
    var b = new IBlok();
    while (true)
    {
      while (JestOp(";")) i++;
      if (i >= t.Count) throw Skladnia(null);
      if (Jest("end")) { i++; if (rodzaj != null) Oczekuj(rodzaj); return b; }
      b.L.Add(Instrukcja());
    }
  }

  Procedura Proc()
  {
    var p = new Procedura { Nazwa = Nazwa() };
    bool nawias = JestOp("(");
    if (nawias) i++;
    while (Biez?.R == R.Var)
    {
      var pp = new ParamProc { Nazwa = Biez.T }; i++; if (Jest("as")) i++;
      pp.Typ = Typ();
      if (JestOp("=")) { i++; pp.Dom = new List<Tok> { Biez }; i++; if (pp.Dom[0].Op("-")) { pp.Dom.Add(Biez); i++; } }
      while (Jest("output") || Jest("out") || Jest("readonly")) { if (!Jest("readonly")) pp.Wyj = true; i++; }
      p.Par.Add(pp);
      if (JestOp(",")) i++;
    }
    if (nawias) Oczekuj(")");
    // Procedure options after WITH, such as RECOMPILE or EXECUTE AS, are skipped and stored
    // nowhere.
    if (Jest("with")) { i++; while (!Jest("as")) i++; }
    Oczekuj("as");
    p.Cialo = Wsad();
    return p;
  }
}
