// Zaślepka Microsoft SQL Server (do testów): przepisuje jedną instrukcję T-SQL na SQL dla SQLite.
// Obsługiwane: nazwy dbo.X, baza.dbo.X, [X]; #tymczasowe (temp) i ##globalne; N'...'; insert T bez into;
// select alias = wyrażenie; select ... into #t; top n / top (n); cast/try_cast, convert/try_convert (ze stylem),
// cast(x as xml).value('/A[1]/B[1]', typ), @x.value(...); + dla liczb, tekstów i dat; isnull, nullif ('' jako
// 1900-01-01 dla dat), len, left, right, substring, charindex, replicate, space, datediff/dateadd/datepart/datename,
// year/month/day, getdate, getutcdate, sysdatetime, newid, scope_identity, @@rowcount, @@identity, @@trancount,
// error_message() itd., object_id('X'), object_id('tempdb..##X'), ident_current; podpowiedzi with (nolock);
// update T set a.x = ..., update a set ... from T a join B b on ..., delete T where, delete a from T a join ...;
// create table (identity, (max), clustered, default getdate(), collate), create index, alter table add, truncate table.
namespace ZaslepkaSqlServer;

class W
{
  public Tok T; public List<W> D; public bool Case;
  public W(Tok t) { T = t; }
  public W(List<W> d, bool cs = false) { D = d; Case = cs; }
  public bool Jest(string s) => T != null && T.Jest(s);
  public bool Op(string s) => T != null && T.Op(s);
  public bool Nazwa => T != null && (T.R == R.QId || T.R == R.Id && !Przepisz.Slowa.Contains(T.T));
  public override string ToString() => T != null ? T.ToString() : Case ? "case " + string.Join(" ", D) + " end" : "(" + string.Join(" ", D) + ")";
}

class Przepisz
{
  public static readonly HashSet<string> Slowa = new(StringComparer.OrdinalIgnoreCase)
  { "and", "or", "not", "is", "in", "like", "between", "when", "then", "else", "as", "from", "where", "select", "set", "values", "on", "join",
    "by", "order", "group", "having", "union", "all", "exists", "into", "top", "distinct", "inner", "left", "right", "outer", "cross", "full",
    "limit", "offset", "escape", "collate", "asc", "desc", "case", "end", "except", "intersect", "option", "for", "null", "default" };
  static readonly HashSet<string> Podpowiedzi = new(StringComparer.OrdinalIgnoreCase)
  { "nolock", "readuncommitted", "updlock", "rowlock", "holdlock", "readpast", "tablock", "tablockx", "xlock", "paglock", "nowait", "readcommitted", "serializable", "repeatableread", "forceseek", "index" };
  static readonly Dictionary<string, string> Funkcje = new(StringComparer.OrdinalIgnoreCase)
  {
    ["isnull"] = "ifnull", ["len"] = "tlen", ["substring"] = "substr", ["left"] = "tleft", ["right"] = "tright", ["nullif"] = "tnullif",
    ["sysdatetime"] = "getdate", ["count_big"] = "count", ["datalength"] = "tdatalength"
  };

  readonly Sesja ses;
  public List<TypSql> Typy;
  public string SelectInto, TworzonaTymczasowa;
  public bool Insert;
  public HashSet<string> Zmienne = new();

  public Przepisz(Sesja s) { ses = s; }

  public string Wykonaj(List<Tok> wej)
  {
    var t = Wstepnie(wej);
    if (t.Count == 0) return "";
    int i = 0;
    var L = Drzewo(t, ref i, null);
    var l0 = L[0].T.L;
    if (l0 == "truncate") return $"delete from {L[2]}; delete from sqlite_sequence where name = '{L[2].T.T}'";
    if (l0 == "alter")
    {
      if (L.Count > 4 && L[3].Jest("add") && !L[4].Jest("constraint") && !L[4].Jest("primary") && !L[4].Jest("foreign") && !L[4].Jest("check"))
      { UtworzTabele(L, 4, L.Count); L.Insert(4, Id("column")); }
      else return "";
    }
    if (l0 == "create") Create(L);
    Poziom(L, true);
    if (L.FindIndex(x => x.Jest("output")) is var o && o > 0 && l0 is "insert" or "update" or "delete")
    {
      // output inserted.x, deleted.y -> returning x, y
      int e = L.FindIndex(o, x => x.Jest("values") || x.Jest("select") || x.Jest("from") || x.Jest("where") || x.Jest("default"));
      if (e < 0) e = L.Count;
      var kol = L.GetRange(o + 1, e - o - 1).Where((x, k) => !(x.Jest("inserted") || x.Jest("deleted")) && !(x.Op(".") && k > 0)).ToList();
      L.RemoveRange(o, e - o); L.Add(Id("returning")); L.AddRange(kol);
    }
    if (l0 == "insert") { Insert = true; if (!L[1].Jest("into")) L.Insert(1, new W(new Tok(R.Id, "into"))); }
    if (l0 == "delete" && L.Count > 2 && L[1].Nazwa && L.FindIndex(2, x => x.Jest("from")) is var f && f > 0)
    {
      // delete a from T a join ... -> delete from T where rowid in (select a.rowid from T a join ...)
      int k = L.FindIndex(f, x => x.T?.T == L[1].T.T);
      var tab = k > f + 1 && L[k - 1].Nazwa ? L[k - 1] : L[1];
      var pod = new List<W> { Id("select"), L[1], new(new Tok(R.Op, ".")), Id("rowid") };
      pod.AddRange(L.Skip(f));
      L = new List<W> { Id("delete"), Id("from"), tab, Id("where"), Id("rowid"), Id("in"), new(pod) };
    }
    if (l0 == "delete" && !L[1].Jest("from")) L.Insert(1, new W(new Tok(R.Id, "from")));
    if (l0 == "update" && L.FindIndex(x => x.Jest("from")) is var z && z > 0)
    {
      // update a set ... from T a join B b on w1 where w2 -> update T as a set ... from B b where (w1) and (w2)
      int k = z + 1, kon = L.FindIndex(z, x => x.Jest("where"));
      if (kon < 0) kon = L.Count;
      var cel = new List<W> { L[k] };
      if (k + 1 < kon && L[k + 1].Jest("as")) k++;
      if (k + 1 < kon && L[k + 1].Nazwa) { cel.Add(Id("as")); cel.Add(L[++k]); }
      if (cel[^1].T.T.Equals(L[1].T?.T, StringComparison.OrdinalIgnoreCase))
      {
        var reszta = L.GetRange(k + 1, kon - k - 1);
        var war = new List<W>();
        if (reszta.Count > 0 && reszta[0].Op(",")) reszta.RemoveAt(0);
        else if (reszta.Count > 0)
        {
          reszta.RemoveRange(0, reszta.FindIndex(x => x.Jest("join")) + 1);
          int on = reszta.FindIndex(x => x.Jest("on")), nast = reszta.FindIndex(on, x => x.Jest("join") || x.Jest("inner") || x.Jest("left") || x.Op(","));
          if (nast < 0) nast = reszta.Count;
          war = reszta.GetRange(on + 1, nast - on - 1); reszta.RemoveRange(on, nast - on);
        }
        var gdzie = L.Skip(kon + 1).ToList();
        var nowa = new List<W> { L[0] }; nowa.AddRange(cel); nowa.AddRange(L.GetRange(2, z - 2));
        if (reszta.Count > 0) { nowa.Add(Id("from")); nowa.AddRange(reszta); }
        if (war.Count + gdzie.Count > 0) nowa.Add(Id("where"));
        if (war.Count > 0) nowa.Add(new W(war));
        if (war.Count > 0 && gdzie.Count > 0) nowa.Add(Id("and"));
        if (gdzie.Count > 0) nowa.Add(new W(gdzie));
        L = nowa;
      }
    }
    if (l0 == "update")
    {
      int s = L.FindIndex(x => x.Jest("set"));
      for (int k = s + 1; k + 2 < L.Count && !L[k].Jest("from") && !L[k].Jest("where"); k++)
        if ((L[k - 1].Op(",") || L[k - 1].Jest("set")) && L[k + 1].Op(".")) L.RemoveRange(k, 2);
    }
    return string.Join(" ", L);
  }

  /// <summary>Zamiany na płaskiej liście tokenów.</summary>
  List<Tok> Wstepnie(List<Tok> t)
  {
    var w = new List<Tok>();
    for (int i = 0; i < t.Count; i++)
    {
      var x = t[i];
      Tok Nast(int o = 1) => i + o < t.Count ? t[i + o] : null;
      if (x.Op(";")) continue;
      if ((x.R is R.Id or R.QId) && Nast()?.Op(".") == true && (x.T.Equals("dbo", StringComparison.OrdinalIgnoreCase) || Nast(2)?.Op(".") == true || Nast(2)?.T.Equals("dbo", StringComparison.OrdinalIgnoreCase) == true))
      { i++; continue; }
      if (x.R == R.Var)
      {
        var n = x.T.StartsWith("@@") ? "@__" + x.T[2..] : x.T;
        if (ses.ZmiennaTabelowa(n)) { w.Add(new Tok(R.QId, "#" + n)); continue; }
        Zmienne.Add(n); w.Add(new Tok(R.Var, n)); continue;
      }
      if (x.Jest("current_timestamp")) { w.AddRange(Leksyk.Tokenizuj("getdate()")); continue; }
      if (x.Jest("with") && Nast()?.Op("(") == true && Nast(2)?.R == R.Id && Podpowiedzi.Contains(Nast(2).T) || x.Op("(") && Nast()?.Jest("nolock") == true)
      { while (!t[i].Op(")")) i++; continue; }
      if (x.Jest("option") && Nast()?.Op("(") == true) { while (!t[i].Op(")")) i++; continue; }
      if (x.R == R.Id && Nast()?.Op("(") == true)
      {
        var l = x.L;
        if (Funkcje.TryGetValue(l, out var f)) { w.Add(new Tok(R.Id, f)); continue; }
        if (l is "datediff" or "dateadd" or "datepart" or "datename" && Nast(2)?.R == R.Id)
        { w.Add(new Tok(R.Id, "t" + l)); w.Add(Nast()); w.Add(new Tok(R.Str, Nast(2).L)); i += 2; continue; }
        string zm = l switch
        {
          "scope_identity" => "@__scope_identity", "error_message" => "@__error_message", "error_number" => "@__error_number",
          "error_severity" => "@__error_severity", "error_state" => "@__error_state", "error_line" => "@__error_line", "error_procedure" => "@__error_procedure",
          _ => null
        };
        if (zm != null) { Zmienne.Add(zm); w.Add(new Tok(R.Var, zm)); i += 2; continue; }
        if (l is "db_name" or "suser_sname" or "user_name" or "host_name" or "app_name" && Nast(2).Op(")"))
        { w.Add(new Tok(R.Str, l == "db_name" ? "Harmonogram" : l == "app_name" ? "" : "sa")); i += 2; continue; }
        if (l is "object_id" or "ident_current" && Nast(2)?.R == R.Str)
        {
          var nazwa = Nast(2).T.Replace("[", "").Replace("]", "");
          nazwa = nazwa[(nazwa.LastIndexOf('.') + 1)..].Replace("'", "''");
          string sql;
          if (l == "ident_current") sql = $"(select seq from sqlite_sequence where name = '{nazwa}' collate nocase)";
          else if (Sesja.Procedury.ContainsKey(nazwa)) sql = (Math.Abs(nazwa.ToLowerInvariant().GetHashCode()) % 1000000000 + 1).ToString();
          else sql = $"(select rowid from {(nazwa.StartsWith("#") && !nazwa.StartsWith("##") ? "temp." : "")}sqlite_master where type in ('table', 'view') and name = '{nazwa}' collate nocase)";
          w.AddRange(Leksyk.Tokenizuj(sql));
          while (!t[i].Op(")")) i++;
          continue;
        }
      }
      w.Add(x);
    }
    return w;
  }

  static List<W> Drzewo(List<Tok> t, ref int i, string stop)
  {
    var L = new List<W>();
    while (i < t.Count)
    {
      var x = t[i++];
      if (x.Op("(")) L.Add(new W(Drzewo(t, ref i, ")")));
      else if (x.Op(")") && stop == ")") return L;
      else if (x.Jest("case")) L.Add(new W(Drzewo(t, ref i, "end"), true));
      else if (x.Jest("end") && stop == "end") return L;
      else L.Add(new W(x));
    }
    return L;
  }

  static W Id(string s) => new(new Tok(R.Id, s));
  static W Przec => new(new Tok(R.Op, ","));
  static string Tekst(IEnumerable<W> l) => string.Concat(l.Select(x => x.T != null ? x.T.T : "(" + Tekst(x.D) + ")"));

  void Poziom(List<W> L, bool gora)
  {
    foreach (var x in L) if (x.D != null) Poziom(x.D, false);

    // cast, convert, xml.value
    for (int j = 0; j + 1 < L.Count; j++)
    {
      var g = L[j + 1].D;
      if (g == null || L[j + 1].Case) continue;
      if (L[j].Jest("cast") || L[j].Jest("try_cast"))
      {
        int a = g.FindLastIndex(x => x.Jest("as"));
        var typ = Tekst(g.Skip(a + 1));
        var nowa = g.Take(a).ToList();
        if (typ.StartsWith("xml", StringComparison.OrdinalIgnoreCase) && j + 4 < L.Count && L[j + 2].Op(".") && L[j + 3].Jest("value"))
        { nowa.Add(Przec); nowa.AddRange(L[j + 4].D); L.RemoveRange(j + 2, 3); L[j] = Id("xmlvalue"); L[j + 1] = new W(nowa); continue; }
        nowa.Add(Przec); nowa.Add(new W(new Tok(R.Str, typ)));
        if (L[j].Jest("try_cast")) { nowa.Add(Przec); nowa.Add(new W(new Tok(R.Num, "1"))); }
        L[j] = Id("tcast"); L[j + 1] = new W(nowa);
      }
      else if (L[j].Jest("convert") || L[j].Jest("try_convert"))
      {
        int p = g.FindIndex(x => x.Op(","));
        var nowa = new List<W> { new(new Tok(R.Str, Tekst(g.Take(p)))), Przec };
        nowa.AddRange(g.Skip(p + 1));
        if (g.Count(x => x.Op(",")) < 2) { nowa.Add(Przec); nowa.Add(new W(new Tok(R.Num, "-1"))); }
        if (L[j].Jest("try_convert")) { nowa.Add(Przec); nowa.Add(new W(new Tok(R.Num, "1"))); }
        L[j] = Id("tconvert"); L[j + 1] = new W(nowa);
      }
    }
    for (int j = 0; j + 3 < L.Count; j++)
      if (L[j].T?.R == R.Var && L[j + 1].Op(".") && L[j + 2].Jest("value") && L[j + 3].D != null)
      { var nowa = new List<W> { L[j], Przec }; nowa.AddRange(L[j + 3].D); L.RemoveRange(j + 1, 3); L.Insert(j, Id("xmlvalue")); L[j + 1] = new W(nowa); }

    // select: top, alias = wyrażenie, typy kolumn, into
    bool pierwszy = true;
    W limit = null;
    for (int j = 0; j < L.Count; j++)
    {
      if (!L[j].Jest("select")) continue;
      int k = j + 1;
      if (k < L.Count && (L[k].Jest("distinct") || L[k].Jest("all"))) k++;
      if (k + 1 < L.Count && L[k].Jest("top"))
      {
        limit = L[k + 1]; L.RemoveRange(k, 2);
        if (k < L.Count && L[k].Jest("percent")) L.RemoveAt(k);
      }
      int e = k;
      while (e < L.Count && !(L[e].T?.R == R.Id && L[e].T.L is "from" or "into" or "where" or "group" or "order" or "having" or "union" or "except" or "intersect" or "for")) e++;
      var pozycje = new List<List<W>>(); var biez = new List<W>();
      for (int m = k; m < e; m++) { if (L[m].Op(",")) { pozycje.Add(biez); biez = new(); } else biez.Add(L[m]); }
      pozycje.Add(biez);
      foreach (var p in pozycje)
        if (p.Count > 2 && p[0].Nazwa && p[1].Op("=")) { var n = p[0]; p.RemoveRange(0, 2); p.Add(Id("as")); p.Add(n); }
        else if (p.Count > 1 && p[^1].Nazwa && !p[^2].Op(".") && !p[^2].Jest("as")) p.Insert(p.Count - 1, Id("as"));
      var nowe = new List<W>();
      foreach (var p in pozycje) { if (nowe.Count > 0) nowe.Add(Przec); nowe.AddRange(p); }
      L.RemoveRange(k, e - k); L.InsertRange(k, nowe);
      e = k + nowe.Count;
      if (gora && pierwszy)
      {
        Typy = pozycje.Any(p => p.Count > 0 && p[^1].Op("*")) ? null : pozycje.Select(TypPozycji).ToList();
        if (e < L.Count && L[e].Jest("into")) { SelectInto = L[e + 1].T.T; L.RemoveRange(e, 2); }
      }
      pierwszy = false;
    }
    if (limit != null) { L.Add(Id("limit")); L.Add(limit); }

    // + dla liczb i tekstów
    int s = 0;
    for (int j = 0; j <= L.Count; j++)
    {
      if (j < L.Count && !Granica(L[j])) continue;
      int plusy = 0;
      for (int m = s; m < j; m++) if (L[m].Op("+")) plusy++;
      if (plusy > 0)
      {
        var czesci = new List<List<W>> { new() };
        for (int m = s; m < j; m++) if (L[m].Op("+")) czesci.Add(new()); else czesci[^1].Add(L[m]);
        if (czesci[0].Count == 0) czesci.RemoveAt(0);
        var acc = czesci[0];
        foreach (var c in czesci.Skip(1)) { var a = new List<W>(acc) { Przec }; a.AddRange(c); acc = new List<W> { Id("tadd"), new W(a) }; }
        L.RemoveRange(s, j - s); L.InsertRange(s, acc); j = s + acc.Count;
      }
      s = j + 1;
    }
  }

  static bool Granica(W w) => w.T != null && (w.T.R == R.Op && w.T.T is "," or "=" or "<" or ">" or "<=" or ">=" or "<>" or "!=" or "!<" or "!>" or "*=" or "+=" or "-="
    || w.T.R == R.Id && Slowa.Contains(w.T.T) && !w.Jest("null") && !w.Jest("default"));

  TypSql TypPozycji(List<W> p)
  {
    int n = p.Count;
    if (n >= 2 && p[n - 2].Jest("as")) n -= 2;
    else if (n >= 2 && p[n - 1].Nazwa && !p[n - 2].Op(".")) n -= 1;
    if (n == 1 && p[0].T?.R == R.Var) return ses.TypZmiennej(p[0].T.T);
    if (n != 2 || p[1].D == null) return null;
    var g = p[1].D;
    if (p[0].Jest("tcast")) return TypSql.Parsuj(g.Last(x => x.T?.R == R.Str).T.T, 30);
    if (p[0].Jest("tconvert")) return TypSql.Parsuj(g[0].T.T, 30);
    if (p[0].Jest("xmlvalue") && g.Count >= 5 && g[4].T?.R == R.Str) return TypSql.Parsuj(g[4].T.T, 30);
    if (p[0].Jest("getdate")) return TypSql.Parsuj("datetime");
    return null;
  }

  // --- create table / index ---
  void Create(List<W> L)
  {
    int i = 1;
    if (L[i].Jest("table"))
    {
      var nazwa = L[2].T.T;
      if (nazwa.StartsWith("#"))
      {
        if (!nazwa.StartsWith("##")) { L.Insert(1, Id("temp")); TworzonaTymczasowa = nazwa; }
        else ses.Globalne.Add(nazwa);
      }
      int g = L.FindIndex(x => x.D != null);
      UtworzTabele(L[g].D, 0, L[g].D.Count);
      L.RemoveRange(g + 1, L.Count - g - 1);
      return;
    }
    while (i < L.Count && (L[i].Jest("unique") || L[i].Jest("clustered") || L[i].Jest("nonclustered"))) { if (!L[i].Jest("unique")) L.RemoveAt(i); else i++; }
    if (L[i].Jest("index"))
    {
      int g = L.FindIndex(x => x.D != null);
      int w = L.FindIndex(g, x => x.Jest("where"));
      L.RemoveRange(g + 1, (w < 0 ? L.Count : w) - g - 1);
    }
  }

  static readonly HashSet<string> Tekstowe = new(StringComparer.OrdinalIgnoreCase) { "char", "varchar", "nchar", "nvarchar", "text", "ntext", "sysname", "xml" };

  void UtworzTabele(List<W> L, int od, int doo)
  {
    var defs = new List<List<W>> { new() };
    for (int m = od; m < doo; m++) if (L[m].Op(",")) defs.Add(new()); else defs[^1].Add(L[m]);
    bool identity = defs.Any(d => d.Any(x => x.Jest("identity")));
    var wyn = new List<List<W>>();
    foreach (var d0 in defs)
    {
      var d = new List<W>();
      for (int m = 0; m < d0.Count; m++)
      {
        var x = d0[m];
        if (x.Jest("clustered") || x.Jest("nonclustered") || x.Jest("rowguidcol") || x.Jest("sparse")) continue;
        if ((x.Jest("with") || x.Jest("identity")) && m + 1 < d0.Count && d0[m + 1].D != null) { if (x.Jest("identity")) d.Add(x); m++; continue; }
        if (x.Jest("on") || x.Jest("collate")) { m++; continue; }
        if (x.Jest("not") && m + 1 < d0.Count && d0[m + 1].Jest("for")) { m += 2; continue; }
        if (x.Jest("default") && m + 2 < d0.Count && d0[m + 1].T?.R == R.Id && d0[m + 2].D != null) { d.Add(x); d.Add(new W(new List<W> { d0[m + 1], d0[m + 2] })); m += 2; continue; }
        if (x.D != null && x.D.Count == 1 && x.D[0].Jest("max")) continue;
        d.Add(x);
      }
      if (d.Count == 0) continue;
      bool ograniczenie = d[0].Jest("constraint") || d[0].Jest("primary") || d[0].Jest("unique") || d[0].Jest("foreign") || d[0].Jest("check");
      if (ograniczenie)
      {
        int pk = d.FindIndex(x => x.Jest("primary"));
        if (identity && pk >= 0) continue;
        wyn.Add(d); continue;
      }
      if (d.Any(x => x.Jest("identity")))
      {
        int k = d.FindIndex(x => x.Jest("primary"));
        if (k >= 0) d.RemoveRange(k, 2);
        d.RemoveAll(x => x.Jest("identity"));
        d.RemoveRange(1, d.Count > 2 && d[2].D != null ? 2 : 1);
        d.InsertRange(1, new[] { Id("integer"), Id("primary"), Id("key"), Id("autoincrement") });
      }
      else if (d.Count > 1 && Tekstowe.Contains(d[1].T?.T ?? ""))
        d.InsertRange(d.Count > 2 && d[2].D != null ? 3 : 2, new[] { Id("collate"), Id("nocase") });
      wyn.Add(d);
    }
    var nowe = new List<W>();
    foreach (var d in wyn) { if (nowe.Count > 0) nowe.Add(Przec); nowe.AddRange(d); }
    L.RemoveRange(od, doo - od); L.InsertRange(od, nowe);
  }
}
