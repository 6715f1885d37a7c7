// Zaślepka Microsoft SQL Server (do testów): typy T-SQL i zamiana wartości między T-SQL, SQLite i TDS.
// Wartości w SQLite: long, double, string, byte[]; datetime jako tekst 'yyyy-MM-dd HH:mm:ss.fff' (dokładność 1/300 s jak w SQL Server).
using System.Globalization;
using System.Text;

namespace ZaslepkaSqlServer;

/// <summary>Błąd zgłaszany klientowi tokenem ERROR (SqlException).</summary>
class BladSql : Exception
{
  public int Numer, Klasa, Stan;
  public BladSql(string komunikat, int numer = 50000, int klasa = 16, int stan = 1) : base(komunikat) { Numer = numer; Klasa = klasa; Stan = stan; }
}

class TypSql
{
  public string Nazwa = "nvarchar";
  public int Dl = -1, Prec = 18, Skala = 0;
  static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

  public static TypSql Parsuj(string s, int domyslnaDl = 1)
  {
    var t = new TypSql();
    s = s.Trim().ToLowerInvariant().Replace(" ", "").Replace("\"", "");
    int i = s.IndexOf('(');
    t.Nazwa = i < 0 ? s : s[..i];
    if (t.Nazwa == "numeric") t.Nazwa = "decimal";
    if (t.Nazwa == "sysname") { t.Nazwa = "nvarchar"; t.Dl = 128; }
    if (t.Nazwa == "money" || t.Nazwa == "smallmoney") { t.Prec = 19; t.Skala = 4; }
    if (i >= 0)
    {
      var a = s[(i + 1)..s.IndexOf(')')].Split(',');
      if (t.Rodzaj == 'd') { t.Prec = int.Parse(a[0]); t.Skala = a.Length > 1 ? int.Parse(a[1]) : 0; }
      else if (a[0] != "max" && t.Rodzaj is 's' or 'x') t.Dl = int.Parse(a[0]);
    }
    else if (t.Rodzaj is 's' or 'x' && t.Nazwa is "char" or "varchar" or "nchar" or "nvarchar" or "binary" or "varbinary") t.Dl = domyslnaDl;
    return t;
  }

  /// <summary>i całkowity, b bit, f zmiennoprzecinkowy, d dziesiętny, t data, x binarny, g guid, s tekst.</summary>
  public char Rodzaj => Nazwa switch
  {
    "int" or "bigint" or "smallint" or "tinyint" or "integer" => 'i',
    "bit" => 'b',
    "float" or "real" => 'f',
    "decimal" or "money" or "smallmoney" => 'd',
    "datetime" or "date" or "smalldatetime" or "datetime2" or "datetimeoffset" => 't',
    "varbinary" or "binary" or "image" or "timestamp" or "rowversion" => 'x',
    "uniqueidentifier" => 'g',
    _ => 's'
  };

  public override string ToString() => Nazwa;

  // --- daty ---
  static readonly DateTime Baza1900 = new(1900, 1, 1);

  /// <summary>Zaokrągla do 1/300 s (typ datetime) i zapisuje w formacie przechowywania.</summary>
  public static string DataNaTekst(DateTime d)
  {
    long t300 = (long)Math.Round(d.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0));
    return d.Date.AddMilliseconds(Math.Round(t300 * 10 / 3.0)).ToString("yyyy-MM-dd HH:mm:ss.fff", Inv);
  }

  static readonly string[] FormatyDat = { "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyyMMdd HH:mm:ss.FFF", "dd.MM.yyyy", "dd.MM.yyyy HH:mm:ss", "yyyy-MM-ddTHH:mm" };

  public static bool TekstNaDate(string s, out DateTime d)
  {
    s = s.Trim();
    if (s == "") { d = Baza1900; return true; }
    if (DateTime.TryParseExact(s, FormatyDat, Inv, DateTimeStyles.None, out d)) return true;
    if (DateTimeOffset.TryParse(s, Inv, DateTimeStyles.None, out var o)) { d = o.DateTime; return true; }
    return false;
  }

  public static bool WygladaNaDate(object v) => v is string s && s.Length == 23 && s[4] == '-' && s[10] == ' ' && s[19] == '.' && TekstNaDate(s, out _);

  public static DateTime NaDate(object v)
  {
    if (v is string s && TekstNaDate(s, out var d)) return d;
    if (v is long or double) return Baza1900.AddDays(Convert.ToDouble(v));
    throw new BladSql($"Conversion failed when converting date and/or time from character string.", 241);
  }

  static string FormatDaty(DateTime d, int styl) => styl switch
  {
    120 or 20 => d.ToString("yyyy-MM-dd HH:mm:ss", Inv),
    121 or 21 or 25 => d.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv),
    126 or 127 => d.ToString("yyyy-MM-ddTHH:mm:ss.fff", Inv),
    23 => d.ToString("yyyy-MM-dd", Inv),
    112 => d.ToString("yyyyMMdd", Inv),
    102 => d.ToString("yyyy.MM.dd", Inv),
    103 => d.ToString("dd/MM/yyyy", Inv),
    104 => d.ToString("dd.MM.yyyy", Inv),
    105 => d.ToString("dd-MM-yyyy", Inv),
    108 or 8 => d.ToString("HH:mm:ss", Inv),
    _ => d.ToString(d.Day < 10 ? "MMM  d yyyy h:mmtt" : "MMM d yyyy h:mmtt", Inv)
  };

  // --- konwersja ---
  static BladSql BladKonw(object v, TypSql t) => new($"Conversion failed when converting the value '{v}' to data type {t.Nazwa}.", 245);

  /// <summary>Zamienia wartość (long, double, string, byte[] albo null) na wartość typu t w SQLite.</summary>
  public object Konwertuj(object v, int styl = -1, bool proba = false)
  {
    if (v == null || v is DBNull) return null;
    try
    {
      switch (Rodzaj)
      {
        case 'i':
          if (v is long) return v;
          if (v is double f) return (long)Math.Truncate(f);
          if (v is string s1 && long.TryParse(s1.Trim(), NumberStyles.Integer, Inv, out var l)) return l;
          // Here a fractional string such as '7.9' becomes 7 for bigint, smallint and tinyint, and
          // only int raises error 245. SQL Server rejects a fractional string for every integer
          // type.
          if (v is string s2 && decimal.TryParse(s2.Trim(), NumberStyles.Float, Inv, out var dd) && Nazwa != "int") return (long)dd;
          throw BladKonw(v, this);
        case 'b':
          if (v is long or double) return Convert.ToDouble(v) != 0 ? 1L : 0L;
          if (v is string s3) { s3 = s3.Trim().ToLowerInvariant(); if (s3 is "1" or "true") return 1L; if (s3 is "0" or "false") return 0L; }
          throw BladKonw(v, this);
        case 'f':
        case 'd':
          double x;
          if (v is long or double) x = Convert.ToDouble(v);
          else if (v is string s4 && double.TryParse(s4.Trim(), NumberStyles.Float, Inv, out var p)) x = p;
          else throw BladKonw(v, this);
          return Rodzaj == 'd' ? Math.Round(x, Skala, MidpointRounding.AwayFromZero) : x;
        case 't':
          var d = NaDate(v);
          // Every date type here gets the same 1/300 s rounding and the same datetime text, so
          // datetime2, smalldatetime and datetimeoffset hold no more than datetime does. SQL
          // Server keeps up to seven fractional digits in datetime2, rounds smalldatetime to the
          // minute and keeps the offset of datetimeoffset.
          return DataNaTekst(Nazwa == "date" ? d.Date : d);
        case 'x':
          if (v is byte[]) return v;
          if (v is string s5) return Nazwa.StartsWith("n") ? Encoding.Unicode.GetBytes(s5) : Encoding.Latin1.GetBytes(s5);
          if (v is long l2) { var b = BitConverter.GetBytes(l2); Array.Reverse(b); return b; }
          throw BladKonw(v, this);
        case 'g':
          if (v is byte[] g && g.Length == 16) return new Guid(g).ToString().ToUpperInvariant();
          if (Guid.TryParse(v.ToString(), out var gg)) return gg.ToString().ToUpperInvariant();
          throw new BladSql("Conversion failed when converting from a character string to uniqueidentifier.", 8169);
        default:
          string t;
          if (v is double f2) t = f2.ToString("R", Inv);
          else if (v is long l3) t = l3.ToString(Inv);
          else if (v is byte[] b2) t = Encoding.Latin1.GetString(b2);
          else if (styl >= 0 && WygladaNaDate(v)) t = FormatDaty(NaDate(v), styl);
          else t = (string)v;
          return Dl > 0 && t.Length > Dl ? t[..Dl] : t;
      }
    }
    catch (BladSql) when (proba) { return null; }
  }
}
