/*
 * Unit tests for the trigger configuration class: the cron expression and description it builds,
 * its validation, and its XML round trip. It also tests a truthy-string check, dictionary-to-XML
 * conversion, and date helpers for the last working day and week parity.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Dravodor.Harmonogram.Wspolne.Klasy;
using Xunit;

namespace Dravodor.Testy
{
  public class KonfiguracjaWyzwalaczaTests
  {
    /// <summary>
    /// Returns the cron string and captures, through the out parameter, the description the
    /// configuration writes into the StringBuilder.
    /// </summary>
    private static string Cron(KonfiguracjaWyzwalacza k, out string opis)
    {
      var sb = new StringBuilder();
      var cron = k.CronExpression(sb);
      opis = sb.ToString();
      return cron;
    }

    [Fact]
    public void Godziny_ZakresKrokIWszystkie()
    {
      // Consecutive hours 1-4 collapse into a range, so the hour field reads 1-4,8. The seconds
      // field is always 0 and the day-of-week field is ?.
      var zakres = new KonfiguracjaWyzwalacza { MINUTA = 30, WYBRANE_GODZINY = true, G_01 = true, G_02 = true, G_03 = true, G_04 = true, G_08 = true };
      Assert.Equal("0 30 1-4,8 * * ?", Cron(zakres, out var opis));
      Assert.Equal("wybrane godziny (1-4,8), minuta: 30, codziennie, wszystkie miesiące", opis);

      // Hours 5, 10, 15 and 20 form an even step from 5 and are emitted as 5/5. With
      // MINUTA_POWTARZAJ the minute field becomes start/step, here 5/15.
      var krok = new KonfiguracjaWyzwalacza { WYBRANE_GODZINY = true, G_05 = true, G_10 = true, G_15 = true, G_20 = true, MINUTA = 5, MINUTA_POWTARZAJ = true, MINUTA_POWTARZAJ_ILOSC = 15 };
      Assert.Equal("0 5/15 5/5 * * ?", Cron(krok, out opis));
      Assert.Equal("wybrane godziny (5 (powtarzaj co 5)), minuta: 5 (powtarzaj co 15 minut), codziennie, wszystkie miesiące", opis);

      var wszystkie = new KonfiguracjaWyzwalacza { WYBRANE_GODZINY = true };
      // Setting all 24 hour flags through reflection shows that a full selection collapses to *
      // and is described as hourly.
      for (int g = 0; g < 24; g++)
        typeof(KonfiguracjaWyzwalacza).GetProperty($"G_{g:00}").SetValue(wszystkie, true);
      Assert.Equal("0 0 * * * ?", Cron(wszystkie, out opis));
      Assert.StartsWith("co godzinę", opis);
    }

    [Fact]
    public void Dni_OstatniDzienMiesiacaIDniTygodnia()
    {
      var ostatni = new KonfiguracjaWyzwalacza { WYBRANE_DNI = KonfiguracjaWyzwalacza.WybraneDniEnum.OstatniDzienMiesiaca };
      Assert.Equal("0 0 * L * ?", Cron(ostatni, out var opis));
      Assert.Contains("ostatni dzień miesiąca", opis);

      // With DNI_ROBOCZE the cron day field falls back to *, and only the description says last
      // working day.
      ostatni.DNI_ROBOCZE = true;
      Assert.Equal("0 0 * * * ?", Cron(ostatni, out opis));
      Assert.Contains("ostatni roboczy dzień miesiąca", opis);

      var tydzien = new KonfiguracjaWyzwalacza { WYBRANE_DNI = KonfiguracjaWyzwalacza.WybraneDniEnum.WybraneDniTygodnia, DT_PN = true, DT_SR = true, DT_ND = true, WYBRANE_MIESIACE = true, M_03 = true, M_06 = true };
      // When weekdays are chosen the day-of-month field becomes ?, and the selected months 3 and 6
      // fill the month field.
      Assert.Equal("0 0 * ? 3,6 1,2,4", Cron(tydzien, out opis));
      Assert.Equal("co godzinę, wybrane dni tygodnia (Pn,Śr,Nd), wybrane miesiące (3,6)", opis);
    }

    [Fact]
    public void CzyDaneSaPoprawne_TrybBezWyboru()
    {
      var k = new KonfiguracjaWyzwalacza { WYBRANE_DNI = KonfiguracjaWyzwalacza.WybraneDniEnum.WybraneDniTygodnia };
      // Weekday mode with no weekday chosen is invalid and reports the reason; once one day is
      // set, the error is an empty string, not null.
      Assert.False(k.CzyDaneSaPoprawne(out var blad));
      Assert.Equal("Nie wybrano dnia tygodnia.", blad);

      k.DT_PT = true;
      Assert.True(k.CzyDaneSaPoprawne(out blad));
      Assert.Equal(string.Empty, blad);
    }

    [Fact]
    public void Xml_TamIZPowrotem()
    {
      var k = new KonfiguracjaWyzwalacza { DATA_ROZPOCZECIA = new DateTime(2026, 1, 2, 3, 4, 5), MINUTA = 7, WYBRANE_DNI = KonfiguracjaWyzwalacza.WybraneDniEnum.WybraneDniTygodnia, DT_SO = true, TYGODNIE_PARZYSTE = true };
      var xml = k.ExtObjToXml();
      // An unset end date is left out of the XML and reads back as null.
      Assert.DoesNotContain("DATA_ZAKONCZENIA", xml);

      var wczytana = KonfiguracjaWyzwalacza.WczytajZXml(xml);
      Assert.Equal(k.DATA_ROZPOCZECIA, wczytana.DATA_ROZPOCZECIA);
      Assert.Null(wczytana.DATA_ZAKONCZENIA);
      // A null StringBuilder is accepted, and the expression is built without a description.
      Assert.Equal(k.CronExpression(null), wczytana.CronExpression(null));
      Assert.True(wczytana.CzyTygodnieParzyste());

      // Assert.Throws matches the exact type, so whitespace input must raise a plain Exception.
      Assert.Throws<Exception>(() => KonfiguracjaWyzwalacza.WczytajZXml(" "));
    }
  }

  public class ExtensionsTests
  {
    [Fact]
    public void ExtIsBoolTrue()
    {
      foreach (var t in new[] { "1", "t", "Yes", "TRUE", "on" })
        Assert.True(t.ExtIsBoolTrue());
      // Truthy forms are matched case-insensitively. null, the empty string and the Polish word
      // for yes all give false.
      foreach (var f in new[] { null, "", "0", "false", "tak" })
        Assert.False(f.ExtIsBoolTrue());
    }

    [Fact]
    public void ExtDictionaryToParametry_KolejnoscIXml()
    {
      var slownik = new Dictionary<string, string> { { "Program", "/bin/echo" }, { "IdFirmy", "3" } };
      var xml = slownik.ExtDictionaryToParametry().ExtObjToXml();
      // Parameters keep the dictionary's insertion order. The expected text uses CRLF and is
      // converted to the platform newline before comparing.
      Assert.Equal("<Parametry>\r\n  <Parametr nazwa=\"Program\" wartosc=\"/bin/echo\" />\r\n  <Parametr nazwa=\"IdFirmy\" wartosc=\"3\" />\r\n</Parametry>".Replace("\r\n", Environment.NewLine), xml);
      Assert.Equal("3", xml.ExtXmlToObj<Parametry>().ParametryList[1].wartosc);
      Assert.Null(((IDictionary<string, string>)null).ExtDictionaryToParametry());
    }
  }

  public class UzytkiWspolneTests
  {
    [Fact]
    public void OstatniDzienMiesiaca_RoboczyIWolny()
    {
      var u = new UzytkiWspolne();
      // When a month ends on a weekend, the working-day variant steps back to the preceding
      // Friday; passing false returns the calendar month end.
      Assert.Equal(new DateTime(2024, 3, 29), u.OstatniDzienMiesiaca(new DateTime(2024, 3, 5), true));
      Assert.Equal(new DateTime(2024, 3, 31), u.OstatniDzienMiesiaca(new DateTime(2024, 3, 5), false));
      Assert.Equal(new DateTime(2024, 6, 28), u.OstatniDzienMiesiaca(new DateTime(2024, 6, 30), true));
    }

    [Fact]
    public void IsEvenWeek_NaPrzelomieRoku()
    {
      var u = new UzytkiWspolne();
      // An early-January day falls in the previous year's week 53 and a late-December day in the
      // next year's week 1, and both count as odd weeks.
      Assert.Equal(53, u.WeekOfYear(new DateTime(2021, 1, 3)));
      Assert.False(u.IsEvenWeek(new DateTime(2021, 1, 3)));
      Assert.Equal(1, u.WeekOfYear(new DateTime(2024, 12, 30)));
      Assert.False(u.IsEvenWeek(new DateTime(2024, 12, 30)));
      Assert.True(u.IsEvenWeek(new DateTime(2025, 1, 6)));
    }
  }
}
