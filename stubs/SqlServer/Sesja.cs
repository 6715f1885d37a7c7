// Zaślepka Microsoft SQL Server (do testów): sesja klienta wykonująca T-SQL na bazie SQLite
// (zmienne, procedury składowane, parametry wyjściowe, transakcje, tabele #tymczasowe i ##globalne, błędy).
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Xml;
using Microsoft.Data.Sqlite;

namespace ZaslepkaSqlServer;

class Zmienna { public TypSql Typ; public object W; }
class Ramka { public Dictionary<string, Zmienna> Zm = new(); public object ScopeId; public List<string> Temp = new(); public BladSql Blad; public string Proc; }
enum Wynik { Dalej, Break, Continue, Return }
record ArgW(string Nazwa, object W, bool Wyj, TypSql Typ);

class Sesja : IDisposable
{
  public static string Plik;
  public static ConcurrentDictionary<string, Procedura> Procedury = new(StringComparer.OrdinalIgnoreCase);
  static int licznik = 50;
  static long idTran;

  public SqliteConnection Baza;
  public int Spid = Interlocked.Increment(ref licznik), Tran;
  public bool NoCount;
  public Pisarz Wy;
  public object Identity;
  public long RowCount;
  public List<string> Globalne = new();
  Ramka r = new();
  int glebTry, glebProc;
  long biezTran;
  object zwrot;
  static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

  public Sesja(Pisarz wy) { Wy = wy; Otworz(); }

  void Otworz()
  {
    Baza = new SqliteConnection($"Data Source={Plik};Default Timeout=60");
    Baza.Open();
    Funkcje.Rejestruj(Baza);
    Polecenie("pragma foreign_keys = on").ExecuteNonQuery();
  }

  public void Reset()
  {
    if (Tran > 0) Polecenie("rollback").ExecuteNonQuery();
    Tran = 0; Baza.Dispose(); Otworz();
  }

  public void Dispose()
  {
    try
    {
      if (Tran > 0) Polecenie("rollback").ExecuteNonQuery();
      foreach (var t in Globalne) Polecenie($"drop table if exists \"{t}\"").ExecuteNonQuery();
    }
    catch (SqliteException) { }
    Baza.Dispose();
  }

  SqliteCommand Polecenie(string sql) { var c = Baza.CreateCommand(); c.CommandText = sql; return c; }

  public bool ZmiennaTabelowa(string n) => r.Zm.TryGetValue(n, out var z) && z.Typ == null;
  public TypSql TypZmiennej(string n) => r.Zm.TryGetValue(n, out var z) ? z.Typ : null;

  // --- wejścia z klienta ---

  /// <summary>SQL batch: wykonuje instrukcje i kończy tokenem DONE.</summary>
  public void Wsad(string sql)
  {
    r = new Ramka();
    // Any error ends the whole batch here, so the statements after it never run; SQL Server lets a
    // batch go on after many statement-level errors, such as a duplicate key.
    try { Wykonaj(new Parser(Leksyk.Tokenizuj(sql)).Wsad()); Wy.Done(0xFD, 0, 0); }
    catch (Exception e) { Wy.Blad(Blad(e), r.Proc); Wy.Done(0xFD, 2, 0); }
    finally { Sprzatnij(r); }
  }

  /// <summary>RPC: procedura wg nazwy (albo sp_executesql) z parametrami; odsyła status i parametry wyjściowe.</summary>
  public void Rpc(string nazwa, List<ArgW> arg)
  {
    r = new Ramka();
    try
    {
      var (status, wyj) = Wywolaj(nazwa, arg);
      Wy.B(0x79); Wy.U32(status);
      for (int i = 0; i < arg.Count; i++)
        if (arg[i].Wyj && arg[i].Nazwa != null && wyj.TryGetValue(arg[i].Nazwa, out var z)) Wy.ReturnValue(i, arg[i].Nazwa, z.Typ, z.W);
      Wy.Done(0xFE, 0, 0);
    }
    catch (Exception e) { Wy.Blad(Blad(e), nazwa); Wy.Done(0xFE, 2, 0); }
  }

  static BladSql Blad(Exception e)
  {
    if (e is BladSql b) return b;
    if (e is SqliteException s)
    {
      var m = s.Message; int a = m.IndexOf('\''), z = m.LastIndexOf('\'');
      if (a >= 0 && z > a) m = m[(a + 1)..z];
      string Po(string p) => m[(m.IndexOf(p) + p.Length)..].Trim();
      if (m.Contains("no such table")) return new BladSql($"Invalid object name '{Po(":")}'.", 208);
      if (m.Contains("no such column")) return new BladSql($"Invalid column name '{Po(":")}'.", 207);
      if (m.Contains("UNIQUE constraint") || m.Contains("PRIMARY KEY")) return new BladSql($"Violation of PRIMARY KEY or UNIQUE KEY constraint. Cannot insert duplicate key ({Po(":")}).", 2627, 14);
      if (m.Contains("NOT NULL constraint")) { var c = Po(":").Split('.'); return new BladSql($"Cannot insert the value NULL into column '{c[^1]}', table '{c[0]}'; column does not allow nulls.", 515); }
      if (m.Contains("FOREIGN KEY")) return new BladSql("The statement conflicted with the FOREIGN KEY constraint.", 547);
      if (m.Contains("already exists")) return new BladSql($"There is already an object named '{m}' in the database.", 2714);
      if (m.Contains("syntax error")) return new BladSql($"Incorrect syntax: {m}", 102, 15);
      return new BladSql(m);
    }
    return new BladSql(e.Message);
  }

  // --- wykonanie instrukcji ---

  Wynik Wykonaj(Instr x)
  {
    switch (x)
    {
      case IBlok b:
        foreach (var y in b.L) { var w = Wykonaj(y); if (w != Wynik.Dalej) return w; }
        break;
      case ISql s: Sql(s.T); break;
      case IIf f:
        if (Warunek(f.War)) return Wykonaj(f.Tak);
        if (f.Nie != null) return Wykonaj(f.Nie);
        break;
      case IWhile wh:
        while (Warunek(wh.War))
        {
          var w = Wykonaj(wh.Cialo);
          if (w == Wynik.Break) break;
          if (w == Wynik.Return) return w;
        }
        break;
      case IDeclare d:
        foreach (var (n, typ, wart, tab) in d.L)
        {
          if (tab != null)
          {
            r.Zm[n] = new Zmienna();
            // The table variable is a SQLite temp table, so ROLLBACK undoes its rows here, unlike
            // SQL Server, where table variables keep their rows after a rollback.
            var t = new List<Tok> { new(R.Id, "create"), new(R.Id, "table"), new(R.QId, "#" + n) }; t.AddRange(tab);
            Sql(t); r.Temp.Add("#" + n); continue;
          }
          var ty = TypSql.Parsuj(typ);
          r.Zm[n] = new Zmienna { Typ = ty, W = wart == null ? null : ty.Konwertuj(Wartosc(wart)) };
        }
        break;
      case ISet s:
        {
          var z = Zmienna(s.Zm); var wyr = s.W;
          if (s.Op != "=") wyr = new List<Tok> { new(R.Var, s.Zm), new(R.Op, s.Op[..1]), new(R.Op, "(") }.Concat(s.W).Append(new Tok(R.Op, ")")).ToList();
          z.W = z.Typ.Konwertuj(Wartosc(wyr)); RowCount = 1; break;
        }
      case ISelectZm s:
        {
          var t = new List<Tok> { new(R.Id, "select") }; t.AddRange(s.Top);
          foreach (var (_, w) in s.L) { if (t.Count > 1 + s.Top.Count) t.Add(new Tok(R.Op, ",")); t.AddRange(w); }
          t.AddRange(s.Reszta);
          var (_, _, wiersze) = Zapytanie(t);
          foreach (var w in wiersze) for (int i = 0; i < s.L.Count; i++) { var z = Zmienna(s.L[i].Zm); z.W = z.Typ.Konwertuj(w[i]); }
          RowCount = wiersze.Count; break;
        }
      case IExec e: Exec(e); break;
      case IReturn rt: zwrot = rt.W == null ? 0L : Wartosc(rt.W); return Wynik.Return;
      case IRaiserror re:
        {
          var a = re.A.Select(Wartosc).ToList();
          var e = new BladSql(Formatuj(a[0]?.ToString() ?? "", a.Skip(3).ToList()), a[0] is long l ? (int)l : 50000, (int)Convert.ToInt64(a[1]), (int)Convert.ToInt64(a[2]));
          if (e.Klasa > 10 && glebTry > 0) throw e;
          Wy.Blad(e, r.Proc); break;
        }
      case IThrow th:
        if (th.A.Count == 0) throw r.Blad ?? new BladSql("THROW without parameters should be used inside a CATCH block.", 10704);
        { var a = th.A.Select(Wartosc).ToList(); throw new BladSql(a[1]?.ToString(), (int)Convert.ToInt64(a[0]), 16, (int)Convert.ToInt64(a[2])); }
      case IPrint p: Wy.Komunikat(0xAB, 0, 1, 0, Wartosc(p.W)?.ToString() ?? "", r.Proc); break;
      case ITran t: Transakcja(t.Co); break;
      case ITry t:
        {
          glebTry++;
          Wynik w;
          try { w = Wykonaj(t.Try); glebTry--; }
          catch (Exception e) when (e is BladSql or SqliteException)
          {
            glebTry--;
            var poprz = r.Blad; r.Blad = Blad(e);
            try { w = Wykonaj(t.Catch); } finally { r.Blad = poprz; }
          }
          return w;
        }
      case ISkok k: return k.Break ? Wynik.Break : Wynik.Continue;
      // Only NOCOUNT is handled and every other SET option is silently ignored, unlike SQL Server,
      // which applies them (so SET DATEFIRST never changes DATEPART weekday here).
      case ISetOpcja o: if (o.Opcja == "nocount") NoCount = o.Wl; break;
      case ICreateProc c: Procedury[c.P.Nazwa] = c.P; break;
      case IDropProc dp:
        if (!Procedury.TryRemove(dp.Nazwa, out _) && !dp.JesliIstnieje)
          throw new BladSql($"Cannot drop the procedure '{dp.Nazwa}', because it does not exist or you do not have permission.", 3701, 11);
        break;
    }
    return Wynik.Dalej;
  }

  /// <summary>
  /// Flags, width and precision between % and the type letter are skipped and each argument is
  /// printed whole, unlike SQL Server RAISERROR, which pads or cuts by them (for example %5d).
  /// </summary>
  static string Formatuj(string f, List<object> a)
  {
    var sb = new StringBuilder(); int k = 0;
    for (int i = 0; i < f.Length; i++)
    {
      if (f[i] != '%' || i + 1 >= f.Length) { sb.Append(f[i]); continue; }
      int j = i + 1;
      while (j < f.Length && !char.IsLetter(f[j]) && f[j] != '%') j++;
      if (f[j] == '%') { sb.Append('%'); i = j; continue; }
      sb.Append(k < a.Count ? Convert.ToString(a[k++], Inv) : "(null)"); i = j;
    }
    return sb.ToString();
  }

  Zmienna Zmienna(string n) => r.Zm.TryGetValue(n, out var z) && z.Typ != null ? z : throw new BladSql($"Must declare the scalar variable \"{n}\".", 137, 15);

  object WartoscZmiennej(string n) => n switch
  {
    "@__rowcount" => RowCount,
    "@__identity" => Identity,
    "@__scope_identity" => r.ScopeId,
    "@__trancount" => (long)Tran,
    "@__error" => 0L,
    "@__spid" => (long)Spid,
    "@__version" => "Microsoft SQL Server (zaslepka TDS/SQLite)",
    "@__error_message" => r.Blad?.Message,
    "@__error_number" => (long?)r.Blad?.Numer,
    "@__error_severity" => (long?)r.Blad?.Klasa,
    "@__error_state" => (long?)r.Blad?.Stan,
    "@__error_line" => r.Blad == null ? null : 1L,
    "@__error_procedure" => r.Blad == null ? null : r.Proc,
    _ => Zmienna(n).W
  };

  SqliteCommand Przygotuj(Przepisz p, string sql)
  {
    var c = Polecenie(sql);
    foreach (var n in p.Zmienne) c.Parameters.AddWithValue(n, WartoscZmiennej(n) ?? DBNull.Value);
    return c;
  }

  object Wartosc(List<Tok> wyr)
  {
    var t = new List<Tok> { new(R.Id, "select") }; t.AddRange(wyr);
    var (_, _, w) = Zapytanie(t);
    return w.Count > 0 ? w[0][0] : null;
  }

  bool Warunek(List<Tok> wyr)
  {
    var t = Leksyk.Tokenizuj("case when"); t.AddRange(wyr); t.AddRange(Leksyk.Tokenizuj("then 1 else 0 end"));
    return Wartosc(t) is long l && l == 1;
  }

  /// <summary>Wykonuje SELECT i zwraca nazwy, typy kolumn i wiersze.</summary>
  (string[], TypSql[], List<object[]>) Zapytanie(List<Tok> t)
  {
    var p = new Przepisz(this); var sql = p.Wykonaj(t);
    try
    {
      using var c = Przygotuj(p, sql);
      using var rd = c.ExecuteReader();
      return Czytaj(rd, p.Typy);
    }
    catch (SqliteException e) { throw Blad(e); }
  }

  static readonly HashSet<string> BezTypu = new(StringComparer.OrdinalIgnoreCase) { "integer", "real", "text", "blob", "num", "" };

  static (string[], TypSql[], List<object[]>) Czytaj(SqliteDataReader rd, List<TypSql> podp)
  {
    int n = rd.FieldCount;
    var wiersze = new List<object[]>();
    while (rd.Read())
    {
      var w = new object[n];
      for (int i = 0; i < n; i++) w[i] = rd.IsDBNull(i) ? null : rd.GetValue(i);
      wiersze.Add(w);
    }
    var typy = new TypSql[n]; var nazwy = new string[n];
    for (int i = 0; i < n; i++)
    {
      nazwy[i] = rd.GetName(i);
      var dn = rd.GetDataTypeName(i);
      typy[i] = podp != null && i < podp.Count && podp[i] != null ? podp[i] : !BezTypu.Contains(dn) ? TypSql.Parsuj(dn, -1) : Zgadnij(wiersze.Select(w => w[i]).Where(v => v != null).ToList());
      // SQLite podaje typ kolumny bez (precyzja, skala): skala z zapisanych wartości
      if (typy[i].Nazwa == "decimal" && typy[i] != podp?.ElementAtOrDefault(i))
        typy[i].Skala = wiersze.Select(w => w[i] is double d ? Math.Max(0, Math.Min(10, d.ToString("R", Inv).SkipWhile(c => c != '.').Count() - 1)) : 0).DefaultIfEmpty(0).Max();
    }
    return (nazwy, typy, wiersze);
  }

  static TypSql Zgadnij(List<object> v)
  {
    string n = "nvarchar";
    if (v.Count > 0 && v.All(x => x is long)) n = v.All(x => (long)x is >= int.MinValue and <= int.MaxValue) ? "int" : "bigint";
    else if (v.Count > 0 && v.All(x => x is long or double)) n = "float";
    else if (v.Count > 0 && v.All(x => x is byte[])) n = "varbinary";
    else if (v.Count > 0 && v.All(TypSql.WygladaNaDate)) n = "datetime";
    return TypSql.Parsuj(n, -1);
  }

  int Done => glebProc > 0 ? 0xFF : 0xFD;

  void Sql(List<Tok> t)
  {
    var p = new Przepisz(this); var sql = p.Wykonaj(t);
    if (sql == "") return;
    try
    {
      if (p.SelectInto != null) { SelectInto(p, sql); return; }
      using var c = Przygotuj(p, sql);
      using var rd = c.ExecuteReader();
      if (rd.FieldCount > 0)
      {
        var (nazwy, typy, wiersze) = Czytaj(rd, p.Typy);
        Wy.Wyniki(typy, nazwy, wiersze); RowCount = wiersze.Count;
        Wy.Done(Done, 0x11, RowCount);
        return;
      }
      rd.Close();
      bool dml = t[0].L is "insert" or "update" or "delete";
      RowCount = dml ? rd.RecordsAffected : 0;
      // SCOPE_IDENTITY and @@IDENTITY take SQLite's last rowid after any insert, so they get a
      // value even for a table with no identity column, where SQL Server gives NULL.
      if (p.Insert && RowCount > 0) r.ScopeId = Identity = Polecenie("select last_insert_rowid()").ExecuteScalar();
      if (p.TworzonaTymczasowa != null && glebProc > 0) r.Temp.Add(p.TworzonaTymczasowa);
      Wy.Done(Done, dml && !NoCount ? 0x11 : 0x01, RowCount);
    }
    catch (SqliteException e) { throw Blad(e); }
  }

  void SelectInto(Przepisz p, string sql)
  {
    var (nazwy, typy, wiersze) = Zapytanie(Leksyk.Tokenizuj(sql));
    var cel = p.SelectInto; bool temp = cel.StartsWith("#") && !cel.StartsWith("##");
    if (cel.StartsWith("##")) Globalne.Add(cel);
    var kol = nazwy.Select((n, i) => $"\"{n}\" {typy[i].Nazwa}{(typy[i].Rodzaj == 'd' ? $"({typy[i].Prec},{typy[i].Skala})" : "")}{(typy[i].Rodzaj == 's' ? " collate nocase" : "")}");
    Polecenie($"create {(temp ? "temp " : "")}table \"{cel}\" ({string.Join(", ", kol)})").ExecuteNonQuery();
    if (temp && glebProc > 0) r.Temp.Add(cel);
    using var c = Polecenie($"insert into \"{cel}\" values ({string.Join(", ", nazwy.Select((_, i) => "@p" + i))})");
    foreach (var w in wiersze)
    {
      c.Parameters.Clear();
      for (int i = 0; i < w.Length; i++) c.Parameters.AddWithValue("@p" + i, typy[i].Konwertuj(w[i]) ?? DBNull.Value);
      c.ExecuteNonQuery();
    }
    RowCount = wiersze.Count;
    Wy.Done(Done, NoCount ? 0x01 : 0x11, RowCount);
  }

  public void Transakcja(string co)
  {
    // SAVE TRANSACTION does nothing here, while SQL Server sets a savepoint.
    if (co == "save") return;
    if (co == "begin")
    {
      if (Tran++ == 0)
      {
        // BEGIN IMMEDIATE takes SQLite's write lock on the whole file, so other sessions' writes
        // wait (up to the 60-second timeout) until this one ends, unlike SQL Server, which locks
        // only what is touched.
        Polecenie("begin immediate").ExecuteNonQuery();
        biezTran = Interlocked.Increment(ref idTran);
        Wy.EnvBajty(8, BitConverter.GetBytes(biezTran), Array.Empty<byte>());
      }
      return;
    }
    if (Tran == 0)
      throw new BladSql($"The {co.ToUpperInvariant()} TRANSACTION request has no corresponding BEGIN TRANSACTION.", co == "commit" ? 3902 : 3903);
    if (co == "commit" && --Tran > 0) return;
    Tran = 0;
    Polecenie(co).ExecuteNonQuery();
    Wy.EnvBajty(co == "commit" ? 9 : 10, Array.Empty<byte>(), BitConverter.GetBytes(biezTran));
  }

  // --- procedury ---

  void Exec(IExec e)
  {
    if (e.Dynamiczny != null)
    {
      var sql = Wartosc(e.Dynamiczny)?.ToString() ?? "";
      var stara = r; r = new Ramka(); glebProc++;
      try { Wykonaj(new Parser(Leksyk.Tokenizuj(sql)).Wsad()); } finally { Sprzatnij(r); r = stara; glebProc--; }
      return;
    }
    var arg = new List<ArgW>();
    foreach (var a in e.Arg)
    {
      if (a.W.Count == 1 && a.W[0].Jest("default")) continue;
      arg.Add(new ArgW(a.Nazwa, Wartosc(a.W), a.Wyj, null));
    }
    var (status, wyj) = Wywolaj(e.Proc, arg);
    for (int i = 0; i < e.Arg.Count; i++)
    {
      var a = e.Arg[i];
      if (!a.Wyj) continue;
      var klucz = a.Nazwa ?? (i < wyj.Count ? wyj.Keys.ElementAt(i) : null);
      if (klucz != null && wyj.TryGetValue(klucz, out var w)) { var z = Zmienna(a.W[0].T); z.W = z.Typ.Konwertuj(w.W); }
    }
    if (e.Wynik != null) Zmienna(e.Wynik).W = (long)status;
  }

  /// <summary>Wywołuje procedurę w nowym zakresie; zwraca status i wartości parametrów wyjściowych.</summary>
  public (int, Dictionary<string, Zmienna>) Wywolaj(string nazwa, List<ArgW> arg)
  {
    nazwa = nazwa.Replace("[", "").Replace("]", "");
    // Schema and database prefixes are dropped, so all procedures share one name space, unlike SQL
    // Server, where dbo.p and x.p are different procedures.
    nazwa = nazwa[(nazwa.LastIndexOf('.') + 1)..];
    var nowa = new Ramka { Proc = nazwa };
    var wyjscia = new List<string>();
    IBlok cialo;
    if (nazwa.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
    {
      cialo = new Parser(Leksyk.Tokenizuj(arg[0].W?.ToString() ?? "")).Wsad();
      var dekl = arg.Count > 1 && arg[1].Nazwa is null or "@params" ? arg[1].W?.ToString() ?? "" : "";
      foreach (var d in Podziel(Leksyk.Tokenizuj(dekl)))
      {
        bool wyj = d[^1].Jest("output") || d[^1].Jest("out");
        var ty = TypSql.Parsuj(string.Concat(d.Skip(1).Take(d.Count - (wyj ? 2 : 1)).Select(x => x.T)));
        // Only values passed by name after @params are bound; positional values, which SQL
        // Server's sp_executesql binds in declaration order, leave the parameter NULL here.
        var a = arg.Skip(2).FirstOrDefault(x => x.Nazwa != null && x.Nazwa.Equals(d[0].T, StringComparison.OrdinalIgnoreCase));
        nowa.Zm[d[0].T] = new Zmienna { Typ = ty, W = ty.Konwertuj(a?.W) };
        if (wyj) wyjscia.Add(d[0].T);
      }
      nowa.Proc = null;
    }
    else
    {
      if (!Procedury.TryGetValue(nazwa, out var p)) throw new BladSql($"Could not find stored procedure '{nazwa}'.", 2812);
      nazwa = nowa.Proc = p.Nazwa; cialo = p.Cialo;
      foreach (var a in arg.Where(a => a.Nazwa != null))
        if (!p.Par.Any(x => x.Nazwa.Equals(a.Nazwa, StringComparison.OrdinalIgnoreCase)))
          throw new BladSql($"{p.Nazwa} has no parameter named {a.Nazwa}.", 8145);
      for (int i = 0; i < p.Par.Count; i++)
      {
        var pp = p.Par[i];
        var a = arg.FirstOrDefault(x => x.Nazwa != null && x.Nazwa.Equals(pp.Nazwa, StringComparison.OrdinalIgnoreCase)) ?? (i < arg.Count && arg[i].Nazwa == null ? arg[i] : null);
        var ty = TypSql.Parsuj(pp.Typ);
        object w;
        if (a != null) w = a.W;
        else if (pp.Dom != null) w = Wartosc(pp.Dom);
        else throw new BladSql($"Procedure or function '{p.Nazwa}' expects parameter '{pp.Nazwa}', which was not supplied.", 201);
        nowa.Zm[pp.Nazwa] = new Zmienna { Typ = ty, W = ty.Konwertuj(w) };
        if (pp.Wyj) wyjscia.Add(pp.Nazwa);
      }
    }
    var stara = r; r = nowa; glebProc++;
    int status = 0;
    try
    {
      zwrot = null;
      if (Wykonaj(cialo) == Wynik.Return && zwrot != null) status = (int)Convert.ToInt64(zwrot);
    }
    finally { Sprzatnij(nowa); r = stara; glebProc--; }
    var wyn = new Dictionary<string, Zmienna>(StringComparer.OrdinalIgnoreCase);
    foreach (var n in wyjscia) wyn[n] = nowa.Zm[n];
    return (status, wyn);
  }

  void Sprzatnij(Ramka f)
  {
    foreach (var t in f.Temp) Polecenie($"drop table if exists temp.\"{t}\"").ExecuteNonQuery();
  }

  static List<List<Tok>> Podziel(List<Tok> t)
  {
    var w = new List<List<Tok>>(); int g = 0; var a = new List<Tok>();
    foreach (var x in t)
    {
      if (x.Op("(")) g++; else if (x.Op(")")) g--;
      if (g == 0 && x.Op(",")) { w.Add(a); a = new(); } else a.Add(x);
    }
    if (a.Count > 0) w.Add(a);
    return w;
  }
}

/// <summary>Funkcje T-SQL, których SQLite nie ma, rejestrowane w każdym połączeniu.</summary>
static class Funkcje
{
  static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

  static object N(object v) => v is DBNull ? null : v;

  static bool Rowne(object a, object b)
  {
    if (a is long or double && b is long or double) return Convert.ToDouble(a) == Convert.ToDouble(b);
    if (TypSql.WygladaNaDate(a) && b is string sb && TypSql.TekstNaDate(sb, out var db)) return TypSql.NaDate(a) == db;
    if (TypSql.WygladaNaDate(b) && a is string sa && TypSql.TekstNaDate(sa, out var da)) return TypSql.NaDate(b) == da;
    return string.Equals(Convert.ToString(a, Inv), Convert.ToString(b, Inv), StringComparison.OrdinalIgnoreCase);
  }

  static object Dodaj(object a, object b)
  {
    if (a == null || b == null) return null;
    if (a is long la && b is long lb) return la + lb;
    if (a is long or double && b is long or double) return Convert.ToDouble(a) + Convert.ToDouble(b);
    if (a is string && b is string) return (string)a + (string)b;
    var s = a as string ?? (string)b; var n = a is string ? b : a;
    if (n is long or double)
    {
      if (TypSql.WygladaNaDate(s)) return TypSql.DataNaTekst(TypSql.NaDate(s).AddDays(Convert.ToDouble(n)));
      if (double.TryParse(s, NumberStyles.Float, Inv, out var d)) return n is long && long.TryParse(s, out var l) ? l + (long)n : d + Convert.ToDouble(n);
      throw new BladSql($"Conversion failed when converting the varchar value '{s}' to data type int.", 245);
    }
    return Convert.ToString(a, Inv) + Convert.ToString(b, Inv);
  }

  static DateTime D(object v) => TypSql.NaDate(v);

  static object DataDodaj(string cz, long n, object v)
  {
    if (v == null) return null;
    var d = D(v);
    d = cz switch
    {
      "year" or "yy" or "yyyy" => d.AddYears((int)n), "quarter" or "qq" or "q" => d.AddMonths(3 * (int)n), "month" or "mm" or "m" => d.AddMonths((int)n),
      "week" or "wk" or "ww" => d.AddDays(7 * n), "hour" or "hh" => d.AddHours(n), "minute" or "mi" or "n" => d.AddMinutes(n),
      "second" or "ss" or "s" => d.AddSeconds(n), "millisecond" or "ms" => d.AddMilliseconds(n), _ => d.AddDays(n)
    };
    return TypSql.DataNaTekst(d);
  }

  static object DataRoznica(string cz, object a, object b)
  {
    if (a == null || b == null) return null;
    DateTime x = D(a), y = D(b);
    return cz switch
    {
      "year" or "yy" or "yyyy" => (long)(y.Year - x.Year),
      "quarter" or "qq" or "q" => (long)((y.Year - x.Year) * 4 + (y.Month - 1) / 3 - (x.Month - 1) / 3),
      "month" or "mm" or "m" => (long)((y.Year - x.Year) * 12 + y.Month - x.Month),
      "week" or "wk" or "ww" => (long)((y.Date.AddDays(-(int)y.DayOfWeek) - x.Date.AddDays(-(int)x.DayOfWeek)).TotalDays / 7),
      "hour" or "hh" => (long)(Ut(y, TimeSpan.TicksPerHour) - Ut(x, TimeSpan.TicksPerHour)),
      "minute" or "mi" or "n" => Ut(y, TimeSpan.TicksPerMinute) - Ut(x, TimeSpan.TicksPerMinute),
      "second" or "ss" or "s" => Ut(y, TimeSpan.TicksPerSecond) - Ut(x, TimeSpan.TicksPerSecond),
      "millisecond" or "ms" => Ut(y, TimeSpan.TicksPerMillisecond) - Ut(x, TimeSpan.TicksPerMillisecond),
      _ => (long)(y.Date - x.Date).TotalDays
    };
  }
  static long Ut(DateTime d, long jednostka) => d.Ticks / jednostka;

  static object DataCzesc(string cz, object v)
  {
    if (v == null) return null;
    var d = D(v);
    return cz switch
    {
      "year" or "yy" or "yyyy" => d.Year, "quarter" or "qq" or "q" => (d.Month - 1) / 3 + 1, "month" or "mm" or "m" => d.Month,
      "dayofyear" or "dy" or "y" => d.DayOfYear, "weekday" or "dw" => (int)d.DayOfWeek + 1, "hour" or "hh" => d.Hour,
      "minute" or "mi" or "n" => d.Minute, "second" or "ss" or "s" => d.Second, "millisecond" or "ms" => d.Millisecond,
      "week" or "wk" or "ww" => CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(d, CalendarWeekRule.FirstDay, DayOfWeek.Sunday),
      _ => (long)d.Day
    };
  }

  static object XmlWartosc(object xml, object sciezka, object typ)
  {
    if (xml == null) return null;
    var doc = new XmlDocument(); doc.LoadXml(xml.ToString());
    var wezel = doc.SelectSingleNode(sciezka.ToString());
    if (wezel == null) return null;
    var t = TypSql.Parsuj(typ.ToString(), -1);
    var s = wezel.InnerText;
    if (t.Rodzaj == 't') return TypSql.TekstNaDate(s, out var d) ? TypSql.DataNaTekst(d) : null;
    return t.Konwertuj(s);
  }

  static void F(SqliteConnection c, string n, Func<object[], object> f) => c.CreateFunction<object>(n, a => f(a.Select(N).ToArray()), false);

  public static void Rejestruj(SqliteConnection c)
  {
    F(c, "getdate", a => TypSql.DataNaTekst(DateTime.Now));
    F(c, "getutcdate", a => TypSql.DataNaTekst(DateTime.UtcNow));
    F(c, "newid", a => Guid.NewGuid().ToString().ToUpperInvariant());
    F(c, "tadd", a => Dodaj(a[0], a[1]));
    F(c, "tcast", a => TypSql.Parsuj((string)a[1], 30).Konwertuj(a[0], -1, a.Length > 2));
    F(c, "tconvert", a => TypSql.Parsuj((string)a[0], 30).Konwertuj(a[1], a[2] == null ? -1 : (int)Convert.ToInt64(a[2]), a.Length > 3));
    F(c, "tnullif", a => a[0] == null || a[1] != null && Rowne(a[0], a[1]) ? null : a[0]);
    F(c, "tlen", a => a[0] == null ? null : (long)Convert.ToString(a[0], Inv).TrimEnd(' ').Length);
    // DATALENGTH counts two bytes per character for any non-binary value, unlike SQL Server, which
    // gives one per character for varchar and the storage size (4 for int) for numbers.
    F(c, "tdatalength", a => a[0] == null ? null : a[0] is byte[] b ? b.Length : (long)Convert.ToString(a[0], Inv).Length * 2);
    F(c, "tleft", a => a[0] == null ? null : new string(Convert.ToString(a[0], Inv).Take((int)Convert.ToInt64(a[1])).ToArray()));
    F(c, "tright", a => a[0] == null ? null : new string(Convert.ToString(a[0], Inv).TakeLast((int)Convert.ToInt64(a[1])).ToArray()));
    F(c, "charindex", a => a[0] == null || a[1] == null ? null : (long)(Convert.ToString(a[1], Inv).IndexOf(Convert.ToString(a[0], Inv), a.Length > 2 ? Math.Max(0, (int)Convert.ToInt64(a[2]) - 1) : 0, StringComparison.OrdinalIgnoreCase) + 1));
    F(c, "replicate", a => a[0] == null ? null : string.Concat(Enumerable.Repeat(a[0].ToString(), (int)Convert.ToInt64(a[1]))));
    F(c, "space", a => new string(' ', (int)Convert.ToInt64(a[0])));
    // CEILING and FLOOR always return float here, whereas SQL Server keeps the argument's type
    // (int in, int out).
    F(c, "ceiling", a => a[0] == null ? null : Math.Ceiling(Convert.ToDouble(a[0])));
    F(c, "floor", a => a[0] == null ? null : Math.Floor(Convert.ToDouble(a[0])));
    F(c, "isnumeric", a => a[0] is long or double || a[0] is string s && double.TryParse(s, NumberStyles.Float, Inv, out _) ? 1L : 0L);
    F(c, "tdateadd", a => DataDodaj((string)a[0], Convert.ToInt64(a[1]), a[2]));
    F(c, "tdatediff", a => DataRoznica((string)a[0], a[1], a[2]));
    F(c, "tdatepart", a => DataCzesc((string)a[0], a[1]));
    F(c, "tdatename", a => a[1] == null ? null : (string)a[0] is "month" or "mm" or "m" ? D(a[1]).ToString("MMMM", Inv) : (string)a[0] is "weekday" or "dw" ? D(a[1]).DayOfWeek.ToString() : Convert.ToString(DataCzesc((string)a[0], a[1]), Inv));
    F(c, "year", a => DataCzesc("year", a[0]));
    F(c, "month", a => DataCzesc("month", a[0]));
    F(c, "day", a => DataCzesc("day", a[0]));
    F(c, "xmlvalue", a => XmlWartosc(a[0], a[1], a[2]));
  }
}
