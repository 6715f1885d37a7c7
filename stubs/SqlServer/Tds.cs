// Zaślepka Microsoft SQL Server (do testów): protokół TDS 7.4 w zakresie używanym przez System.Data.SqlClient
// (PRELOGIN, LOGIN7, SQL batch, RPC, transakcje, tokeny wyników, błędów i parametrów wyjściowych).
using System.Numerics;
using System.Text;

namespace ZaslepkaSqlServer;

/// <summary>Zapisuje strumień tokenów odpowiedzi.</summary>
class Pisarz
{
  /// <summary>
  /// Writes TDS response tokens into a memory buffer and splits that buffer into packets, and reads
  /// RPC parameter values out of request bytes. Pisarz methods append to M in the order they are
  /// called until Wyslij sends the buffer and resets it, while Czytnik walks D from position P.
  /// </summary>
  public MemoryStream M = new();
  public bool Log;
  /// <summary>
  /// Every character column and parameter carries these same collation bytes, whereas SQL Server
  /// sends each column's own collation.
  /// </summary>
  static readonly byte[] Kolacja = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

  public void B(int b) => M.WriteByte((byte)b);
  public void U16(int v) { B(v); B(v >> 8); }
  public void U32(long v) { U16((int)(v & 0xFFFF)); U16((int)(v >> 16)); }
  public void U64(long v) { U32(v & 0xFFFFFFFF); U32(v >> 32); }
  public void Bajty(byte[] b) => M.Write(b);
  public void BVar(string s) { B(s.Length); Bajty(Encoding.Unicode.GetBytes(s)); }
  public void UsVar(string s) { U16(s.Length); Bajty(Encoding.Unicode.GetBytes(s)); }

  /// <summary>Token z polem długości USHORT liczonym po zapisaniu treści.</summary>
  void ZDlugoscia(int token, Action tresc)
  {
    B(token); long p = M.Position; U16(0); tresc();
    long k = M.Position; M.Position = p; U16((int)(k - p - 2)); M.Position = k;
  }

  public void Done(int token, int status, long liczba) { B(token); U16(status); U16(0); U64(liczba); }
  public void EnvZmiana(int typ, string nowa, string stara) => ZDlugoscia(0xE3, () => { B(typ); BVar(nowa); BVar(stara); });
  public void EnvBajty(int typ, byte[] nowa, byte[] stara) => ZDlugoscia(0xE3, () => { B(typ); B(nowa.Length); Bajty(nowa); B(stara.Length); Bajty(stara); });

  public void Blad(BladSql e, string proc)
  {
    if (Log) Console.Error.WriteLine($"Błąd {e.Numer}: {e.Message}");
    Komunikat(e.Klasa > 10 ? 0xAA : 0xAB, e.Numer, e.Stan, e.Klasa, e.Message, proc);
  }
  /// <summary>
  /// The line number is always sent as 1 here, rather than the line where the error arose as in SQL
  /// Server.
  /// </summary>
  public void Komunikat(int token, int numer, int stan, int klasa, string tekst, string proc) =>
    ZDlugoscia(token, () => { U32(numer); B(stan); B(klasa); UsVar(tekst); BVar("ZASLEPKA"); BVar(proc ?? ""); U32(1); });

  public void LoginAck() => ZDlugoscia(0xAD, () => { B(1); Bajty(new byte[] { 0x74, 0, 0, 4 }); BVar("Microsoft SQL Server"); Bajty(new byte[] { 15, 0, 7, 0xD0 }); });

  static bool Plp(TypSql t, IEnumerable<object> wartosci) =>
    t.Rodzaj == 's' ? wartosci.Any(v => v is string s && s.Length > 4000) : t.Rodzaj == 'x' && wartosci.Any(v => v is byte[] b && b.Length > 8000);

  public void Wyniki(TypSql[] typy, string[] nazwy, List<object[]> wiersze)
  {
    var plp = new bool[typy.Length];
    B(0x81); U16(typy.Length);
    for (int i = 0; i < typy.Length; i++)
    {
      plp[i] = Plp(typy[i], wiersze.Select(w => w[i]));
      // Each column is flagged nullable whatever its declaration, unlike SQL Server, which sends
      // the declared nullability.
      U32(0); U16(1); TypInfo(typy[i], plp[i]); BVar(nazwy[i]);
    }
    foreach (var w in wiersze)
    {
      B(0xD1);
      for (int i = 0; i < typy.Length; i++) Wartosc(typy[i], plp[i], w[i]);
    }
  }

  public void ReturnValue(int nr, string nazwa, TypSql t, object v)
  {
    bool plp = Plp(t, new[] { v });
    B(0xAC); U16(nr); BVar(nazwa); B(1); U32(0); U16(1); TypInfo(t, plp); Wartosc(t, plp, v);
  }

  void TypInfo(TypSql t, bool plp)
  {
    switch (t.Rodzaj)
    {
      case 'i': B(0x26); B(t.Nazwa switch { "tinyint" => 1, "smallint" => 2, "bigint" => 8, _ => 4 }); break;
      case 'b': B(0x68); B(1); break;
      case 'f': B(0x6D); B(8); break;
      // Decimal columns always claim precision 38 here, and only the scale follows the declared
      // type.
      case 'd': B(0x6A); B(17); B(38); B(t.Skala); break;
      case 't': B(0x6F); B(8); break;
      case 'g': B(0x24); B(16); break;
      case 'x': B(0xA5); U16(plp ? 0xFFFF : 8000); break;
      default: B(0xE7); U16(plp ? 0xFFFF : 8000); Bajty(Kolacja); break;
    }
  }

  void Wartosc(TypSql t, bool plp, object v)
  {
    v = t.Konwertuj(v);
    char r = t.Rodzaj;
    if (v == null)
    {
      if (plp) U64(-1); else if (r is 's' or 'x') U16(0xFFFF); else B(0);
      return;
    }
    switch (r)
    {
      case 'i':
        int n = t.Nazwa switch { "tinyint" => 1, "smallint" => 2, "bigint" => 8, _ => 4 };
        B(n); var b = BitConverter.GetBytes((long)v); M.Write(b, 0, n); break;
      case 'b': B(1); B((int)(long)v); break;
      case 'f': B(8); Bajty(BitConverter.GetBytes((double)v)); break;
      case 'd':
        {
          B(17); var d = Math.Round((decimal)(double)v, t.Skala);
          B(d >= 0 ? 1 : 0);
          var m = new BigInteger(Math.Abs(d) * (decimal)Math.Pow(10, t.Skala)).ToByteArray();
          var buf = new byte[16]; Array.Copy(m, buf, Math.Min(16, m.Length)); Bajty(buf); break;
        }
      case 't':
        {
          var d = TypSql.NaDate(v);
          var dni = (int)(d.Date - new DateTime(1900, 1, 1)).TotalDays;
          long t300 = (long)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3);
          if (t300 >= 25920000) { dni++; t300 = 0; }
          B(8); U32(dni); U32(t300); break;
        }
      case 'g': B(16); Bajty(Guid.Parse((string)v).ToByteArray()); break;
      default:
        {
          var dane = r == 'x' ? (byte[])v : Encoding.Unicode.GetBytes((string)v);
          if (!plp) { U16(dane.Length); Bajty(dane); break; }
          U64(dane.Length); if (dane.Length > 0) { U32(dane.Length); Bajty(dane); }
          U32(0); break;
        }
    }
  }

  /// <summary>Dzieli strumień tokenów na pakiety TDS typu 4.</summary>
  public void Wyslij(Stream s, int rozmiar, int typ = 4)
  {
    var dane = M.ToArray(); M = new MemoryStream();
    int poz = 0, nr = 1;
    do
    {
      int n = Math.Min(rozmiar - 8, dane.Length - poz);
      var h = new byte[] { (byte)typ, (byte)(poz + n >= dane.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)nr++, 0 };
      s.Write(h); s.Write(dane, poz, n); poz += n;
    } while (poz < dane.Length);
    s.Flush();
  }
}

/// <summary>Odczyt wartości z żądań klienta.</summary>
class Czytnik
{
  public byte[] D; public int P;
  public Czytnik(byte[] d, int p = 0) { D = d; P = p; }
  public int B() => D[P++];
  public int U16() { int v = D[P] | D[P + 1] << 8; P += 2; return v; }
  public long U32() { long v = BitConverter.ToUInt32(D, P); P += 4; return v; }
  public long I64() { long v = BitConverter.ToInt64(D, P); P += 8; return v; }
  public byte[] Bajty(int n) { var b = D[P..(P + n)]; P += n; return b; }
  public string Ucs2(int znaki) => Encoding.Unicode.GetString(Bajty(znaki * 2));
  public bool Koniec => P >= D.Length;

  byte[] Plp()
  {
    long dl = I64();
    if (dl == -1) return null;
    var ms = new MemoryStream();
    while (true) { int n = (int)U32(); if (n == 0) break; ms.Write(Bajty(n)); }
    return ms.ToArray();
  }

  /// <summary>TYPE_INFO i wartość parametru RPC: zwraca wartość w postaci SQLite i typ.</summary>
  public (object, TypSql) Parametr()
  {
    int typ = B();
    TypSql T(string n) => TypSql.Parsuj(n, -1);
    switch (typ)
    {
      case 0x1F: return (null, T("int"));
      case 0x30: return ((long)B(), T("tinyint"));
      case 0x34: return ((long)(short)U16(), T("smallint"));
      case 0x38: return ((long)(int)U32(), T("int"));
      case 0x7F: return (I64(), T("bigint"));
      case 0x32: return ((long)B(), T("bit"));
      case 0x3E: return (BitConverter.Int64BitsToDouble(I64()), T("float"));
      case 0x3D: return (Data8(), T("datetime"));
      case 0x26: { B(); int n = B(); if (n == 0) return (null, T("int")); long v = n switch { 1 => B(), 2 => (short)U16(), 4 => (int)U32(), _ => I64() }; return (v, T(n == 8 ? "bigint" : "int")); }
      case 0x68: { B(); int n = B(); return (n == 0 ? null : (long)B(), T("bit")); }
      case 0x6D: { B(); int n = B(); if (n == 0) return (null, T("float")); double v = n == 4 ? BitConverter.ToSingle(Bajty(4)) : BitConverter.Int64BitsToDouble(I64()); return (v, T("float")); }
      case 0x6E: { B(); int n = B(); if (n == 0) return (null, T("money")); long v = n == 4 ? (int)U32() : ((long)(int)U32() << 32) | U32(); return (v / 10000.0, T("money")); }
      case 0x6F: { B(); int n = B(); if (n == 0) return (null, T("datetime")); if (n == 8) return (Data8(), T("datetime")); var dz = U16(); var mi = U16(); return (TypSql.DataNaTekst(new DateTime(1900, 1, 1).AddDays(dz).AddMinutes(mi)), T("datetime")); }
      case 0x6A:
      case 0x6C:
        {
          B(); int prec = B(), skala = B(); int n = B(); var t = T($"decimal({prec},{skala})");
          if (n == 0) return (null, t);
          int znak = B(); var m = new BigInteger(Bajty(n - 1).Append((byte)0).ToArray());
          return ((double)(decimal)m / Math.Pow(10, skala) * (znak == 1 ? 1 : -1), t);
        }
      case 0x24: { B(); int n = B(); return (n == 0 ? null : new Guid(Bajty(16)).ToString().ToUpperInvariant(), T("uniqueidentifier")); }
      case 0x28: { int n = B(); return (n == 0 ? null : TypSql.DataNaTekst(new DateTime(1, 1, 1).AddDays(Dni3())), T("date")); }
      case 0x29:
      case 0x2A:
      case 0x2B:
        {
          int skala = B(); int n = B(); if (n == 0) return (null, T("datetime"));
          int dt = skala <= 2 ? 3 : skala <= 4 ? 4 : 5;
          var cz = Bajty(dt).Concat(new byte[8 - dt]).ToArray();
          long ticks = BitConverter.ToInt64(cz) * (long)Math.Pow(10, 7 - skala);
          // A time parameter becomes hh:mm:ss text here, so fractional seconds are dropped, unlike
          // the time value SQL Server keeps.
          if (typ == 0x29) return (new TimeSpan(ticks).ToString(@"hh\:mm\:ss"), T("varchar(16)"));
          var d = new DateTime(1, 1, 1).AddDays(Dni3()).AddTicks(ticks);
          if (typ == 0x2B) d = d.AddMinutes((short)U16());
          return (TypSql.DataNaTekst(d), T("datetime"));
        }
      case 0xA5:
      case 0xAD:
      case 0xA7:
      case 0xAF:
      case 0xE7:
      case 0xEF:
        {
          int max = U16(); bool tekst = typ is 0xA7 or 0xAF or 0xE7 or 0xEF;
          if (tekst) Bajty(5);
          byte[] b;
          if (max == 0xFFFF) b = Plp();
          else { int n = U16(); b = n == 0xFFFF ? null : Bajty(n); }
          var t = T(typ switch { 0xA5 or 0xAD => "varbinary", 0xA7 or 0xAF => "varchar", _ => "nvarchar" });
          if (b == null || !tekst) return (b, t);
          // varchar bytes are decoded as Latin1 whatever the collation bytes skipped above say,
          // while SQL Server uses the collation's code page.
          return (typ is 0xE7 or 0xEF ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b), t);
        }
      case 0x23:
      case 0x63:
      case 0x22:
        {
          U32(); if (typ != 0x22) Bajty(5);
          long n = U32(); if (n == 0xFFFFFFFF) return (null, T("nvarchar"));
          var b = Bajty((int)n);
          return typ switch { 0x22 => (b, T("varbinary")), 0x63 => (Encoding.Unicode.GetString(b), T("nvarchar")), _ => (Encoding.Latin1.GetString(b), T("varchar")) };
        }
      case 0xF1:
        {
          if (B() == 1) { Bajty(B() * 2); Bajty(B() * 2); Bajty(U16() * 2); }
          var b = Plp(); if (b == null) return (null, T("xml"));
          var s = Encoding.Unicode.GetString(b); return (s.TrimStart('\uFEFF'), T("xml"));
        }
    }
    throw new BladSql($"Nieobsługiwany typ parametru TDS 0x{typ:X2}.");
  }

  int Dni3() { int v = D[P] | D[P + 1] << 8 | D[P + 2] << 16; P += 3; return v; }
  string Data8() { int dni = (int)U32(); long t300 = U32(); return TypSql.DataNaTekst(new DateTime(1900, 1, 1).AddDays(dni).AddMilliseconds(Math.Round(t300 * 10 / 3.0))); }
}
