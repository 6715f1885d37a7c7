/*
 * Holds a trigger schedule as XML-serializable flags and turns it into a six-field cron expression
 * (second, minute, hour, day of month, month, day of week) together with a Polish description. An
 * instance is read with WczytajZXml, checked with CzyDaneSaPoprawne, and then passed to
 * CronExpression or ZwrocOpis. Each flag group (G_, D_, M_, DT_) only counts when its switch
 * (WYBRANE_GODZINY, WYBRANE_DNI, WYBRANE_MIESIACE) selects it. The private CronExpression overload
 * compresses each selected list into '*', a step, ranges or a comma list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace Dravodor.Harmonogram.Wspolne.Klasy
{

  public class KonfiguracjaWyzwalacza
  {
    /// <summary>
    /// Empty or whitespace XML throws before deserialization; any other text is handed to
    /// ExtXmlToObj.
    /// </summary>
    public static KonfiguracjaWyzwalacza WczytajZXml(string konfigXml)
    {
      if (string.IsNullOrWhiteSpace(konfigXml))
        throw new Exception("Brak konfiguracji wyzwalacza!");

      return konfigXml.ExtXmlToObj<KonfiguracjaWyzwalacza>();
    }


    // Lista dni tygodnia: https://stackoverflow.com/questions/17328829/what-does-mean-in-cron-jobs
    // 0-6, 1-7

    // Lista dni miesiąca i miesięcy: https://stackoverflow.com/questions/27014592/cron-expression-first-day-of-the-month-and-last-day-of-the-month
    // 1-31 (L)

    [XmlElement(IsNullable = true)]
    public DateTime? DATA_ROZPOCZECIA { get; set; }
    [XmlElement(IsNullable = true)]
    public DateTime? DATA_ZAKONCZENIA { get; set; }
    /// <summary>
    /// The ShouldSerialize methods make XmlSerializer omit a date element when it has no value, so
    /// an unset start or end date is not written to the XML.
    /// </summary>
    public bool ShouldSerializeDATA_ROZPOCZECIA() => DATA_ROZPOCZECIA.HasValue;
    public bool ShouldSerializeDATA_ZAKONCZENIA() => DATA_ZAKONCZENIA.HasValue;

    /// <summary>
    /// SEKUNDA and MINUTA go into the first two fields exactly as stored; nothing in this class
    /// checks their range.
    /// </summary>
    public int SEKUNDA { get; set; }
    public int MINUTA { get; set; }

    /// <summary>
    /// With MINUTA_POWTARZAJ set and a count above zero the minute field becomes MINUTA/count, e.g.
    /// MINUTA 5 and count 15 give "5/15"; a count of zero or less leaves the plain minute.
    /// </summary>
    public bool MINUTA_POWTARZAJ { get; set; }
    public int MINUTA_POWTARZAJ_ILOSC { get; set; }

    /// <summary>
    /// When false the hour field is '*' and the G_ flags are ignored; when true they list the
    /// chosen hours 0-23.
    /// </summary>
    public bool WYBRANE_GODZINY { get; set; }
    public bool G_00 { get; set; }
    public bool G_01 { get; set; }
    public bool G_02 { get; set; }
    public bool G_03 { get; set; }
    public bool G_04 { get; set; }
    public bool G_05 { get; set; }
    public bool G_06 { get; set; }
    public bool G_07 { get; set; }
    public bool G_08 { get; set; }
    public bool G_09 { get; set; }
    public bool G_10 { get; set; }
    public bool G_11 { get; set; }
    public bool G_12 { get; set; }
    public bool G_13 { get; set; }
    public bool G_14 { get; set; }
    public bool G_15 { get; set; }
    public bool G_16 { get; set; }
    public bool G_17 { get; set; }
    public bool G_18 { get; set; }
    public bool G_19 { get; set; }
    public bool G_20 { get; set; }
    public bool G_21 { get; set; }
    public bool G_22 { get; set; }
    public bool G_23 { get; set; }

    /// <summary>
    /// Decides which day field is filled: day-of-month flags, the last day of the month, or the DT_
    /// weekday flags; the unused day field becomes '?'.
    /// </summary>
    public WybraneDniEnum WYBRANE_DNI { get; set; }

    public bool D_01 { get; set; }
    public bool D_02 { get; set; }
    public bool D_03 { get; set; }
    public bool D_04 { get; set; }
    public bool D_05 { get; set; }
    public bool D_06 { get; set; }
    public bool D_07 { get; set; }
    public bool D_08 { get; set; }
    public bool D_09 { get; set; }
    public bool D_10 { get; set; }
    public bool D_11 { get; set; }
    public bool D_12 { get; set; }
    public bool D_13 { get; set; }
    public bool D_14 { get; set; }
    public bool D_15 { get; set; }
    public bool D_16 { get; set; }
    public bool D_17 { get; set; }
    public bool D_18 { get; set; }
    public bool D_19 { get; set; }
    public bool D_20 { get; set; }
    public bool D_21 { get; set; }
    public bool D_22 { get; set; }
    public bool D_23 { get; set; }
    public bool D_24 { get; set; }
    public bool D_25 { get; set; }
    public bool D_26 { get; set; }
    public bool D_27 { get; set; }
    public bool D_28 { get; set; }
    public bool D_29 { get; set; }
    public bool D_30 { get; set; }
    public bool D_31 { get; set; }

    /// <summary>
    /// When false the month field is '*' and the M_ flags are ignored.
    /// </summary>
    public bool WYBRANE_MIESIACE { get; set; }

    public bool M_01 { get; set; }
    public bool M_02 { get; set; }
    public bool M_03 { get; set; }
    public bool M_04 { get; set; }
    public bool M_05 { get; set; }
    public bool M_06 { get; set; }
    public bool M_07 { get; set; }
    public bool M_08 { get; set; }
    public bool M_09 { get; set; }
    public bool M_10 { get; set; }
    public bool M_11 { get; set; }
    public bool M_12 { get; set; }

    /// <summary>
    /// Read only in WybraneDniTygodnia mode, where they are written as Sunday=1 through Saturday=7.
    /// </summary>
    public bool DT_PN { get; set; }
    public bool DT_WT { get; set; }
    public bool DT_SR { get; set; }
    public bool DT_CZ { get; set; }
    public bool DT_PT { get; set; }
    public bool DT_SO { get; set; }
    public bool DT_ND { get; set; }

    /// <summary>
    /// Consulted only in OstatniDzienMiesiaca mode: a value turns the day-of-month field into '*'
    /// instead of 'L' and names a working or non-working day in the description.
    /// </summary>
    public bool? DNI_ROBOCZE { get; set; }
    public bool ShouldSerializeDNI_ROBOCZE() => DNI_ROBOCZE.HasValue;
    public bool? TYGODNIE_PARZYSTE { get; set; }
    public bool ShouldSerializeTYGODNIE_PARZYSTE() => TYGODNIE_PARZYSTE.HasValue;
    /// <summary>
    /// Gives TYGODNIE_PARZYSTE only in weekday mode and null in every other mode; the cron text
    /// itself does not use it.
    /// </summary>
    public bool? CzyTygodnieParzyste() => (WYBRANE_DNI == WybraneDniEnum.WybraneDniTygodnia) ? TYGODNIE_PARZYSTE : null;
    public bool CzyOstatniDzienMiesiaca() => WYBRANE_DNI == WybraneDniEnum.OstatniDzienMiesiaca;


    /// <summary>
    /// Builds the fields in order, one space between each, and fills the optional sbOpis, which is
    /// cleared first. E.g. SEKUNDA 0, MINUTA 30, no hour, day or month selection gives "0 30 * * *
    /// ?" and "co godzinę, minuta: 30, codziennie, wszystkie miesiące".
    /// </summary>
    public string CronExpression(StringBuilder sbOpis)
    {
      sbOpis?.Clear();

      var result = new StringBuilder();
      result.Append(this.SEKUNDA);
      result.Append(' ');
      result.Append(this.MINUTA);

      // With MINUTA 0 and no repeat the description says nothing about minutes.
      if (this.MINUTA > 0 || ((this.MINUTA_POWTARZAJ) && (this.MINUTA_POWTARZAJ_ILOSC > 0)))
        sbOpis?.Append($", minuta: {MINUTA}");

      if ((this.MINUTA_POWTARZAJ) && (this.MINUTA_POWTARZAJ_ILOSC > 0))
      {
        result.Append('/');
        result.Append(this.MINUTA_POWTARZAJ_ILOSC);
        sbOpis?.Append($" (powtarzaj co {MINUTA_POWTARZAJ_ILOSC} minut)");
      }

      result.Append(' ');

      if (this.WYBRANE_GODZINY)
      {
        var listaWybranych = new List<int>(24);

        if (this.G_00)
          listaWybranych.Add(0);
        if (this.G_01)
          listaWybranych.Add(1);
        if (this.G_02)
          listaWybranych.Add(2);
        if (this.G_03)
          listaWybranych.Add(3);
        if (this.G_04)
          listaWybranych.Add(4);
        if (this.G_05)
          listaWybranych.Add(5);
        if (this.G_06)
          listaWybranych.Add(6);
        if (this.G_07)
          listaWybranych.Add(7);
        if (this.G_08)
          listaWybranych.Add(8);
        if (this.G_09)
          listaWybranych.Add(9);
        if (this.G_10)
          listaWybranych.Add(10);
        if (this.G_11)
          listaWybranych.Add(11);
        if (this.G_12)
          listaWybranych.Add(12);
        if (this.G_13)
          listaWybranych.Add(13);
        if (this.G_14)
          listaWybranych.Add(14);
        if (this.G_15)
          listaWybranych.Add(15);
        if (this.G_16)
          listaWybranych.Add(16);
        if (this.G_17)
          listaWybranych.Add(17);
        if (this.G_18)
          listaWybranych.Add(18);
        if (this.G_19)
          listaWybranych.Add(19);
        if (this.G_20)
          listaWybranych.Add(20);
        if (this.G_21)
          listaWybranych.Add(21);
        if (this.G_22)
          listaWybranych.Add(22);
        if (this.G_23)
          listaWybranych.Add(23);

        // The list is ascending because the flags are checked from G_00 up; 23 is the highest
        // hour, used by the step test, and all 24 selected gives '*'.
        result.Append(CronExpression(listaWybranych, 24, 23, out string opis));

        // Inserted at the start so the hour text leads and the minute text added earlier follows
        // it.
        sbOpis?.Insert(0, listaWybranych.Count == 24 ? "co godzinę" : $"wybrane godziny ({opis})");
      }
      else
      {
        result.Append('*');
        sbOpis?.Insert(0, "co godzinę");
      }

      result.Append(' ');

      switch (this.WYBRANE_DNI)
      {
        case WybraneDniEnum.WybraneDniMiesiaca:
          var listaWybranychDni = new List<int>(31);

          if (this.D_01)
            listaWybranychDni.Add(1);
          if (this.D_02)
            listaWybranychDni.Add(2);
          if (this.D_03)
            listaWybranychDni.Add(3);
          if (this.D_04)
            listaWybranychDni.Add(4);
          if (this.D_05)
            listaWybranychDni.Add(5);
          if (this.D_06)
            listaWybranychDni.Add(6);
          if (this.D_07)
            listaWybranychDni.Add(7);
          if (this.D_08)
            listaWybranychDni.Add(8);
          if (this.D_09)
            listaWybranychDni.Add(9);
          if (this.D_10)
            listaWybranychDni.Add(10);
          if (this.D_11)
            listaWybranychDni.Add(11);
          if (this.D_12)
            listaWybranychDni.Add(12);
          if (this.D_13)
            listaWybranychDni.Add(13);
          if (this.D_14)
            listaWybranychDni.Add(14);
          if (this.D_15)
            listaWybranychDni.Add(15);
          if (this.D_16)
            listaWybranychDni.Add(16);
          if (this.D_17)
            listaWybranychDni.Add(17);
          if (this.D_18)
            listaWybranychDni.Add(18);
          if (this.D_19)
            listaWybranychDni.Add(19);
          if (this.D_20)
            listaWybranychDni.Add(20);
          if (this.D_21)
            listaWybranychDni.Add(21);
          if (this.D_22)
            listaWybranychDni.Add(22);
          if (this.D_23)
            listaWybranychDni.Add(23);
          if (this.D_24)
            listaWybranychDni.Add(24);
          if (this.D_25)
            listaWybranychDni.Add(25);
          if (this.D_26)
            listaWybranychDni.Add(26);
          if (this.D_27)
            listaWybranychDni.Add(27);
          if (this.D_28)
            listaWybranychDni.Add(28);
          if (this.D_29)
            listaWybranychDni.Add(29);
          if (this.D_30)
            listaWybranychDni.Add(30);
          if (this.D_31)
            listaWybranychDni.Add(31);

          // Days run 1-31, so both the count for '*' and the highest value are 31.
          result.Append(CronExpression(listaWybranychDni, 31, 31, out string opis));

          sbOpis?.Append(listaWybranychDni.Count == 31 ? ", codziennie" : $", wybrane dni miesiąca ({opis})");
          break;
        case WybraneDniEnum.OstatniDzienMiesiaca:
          // With DNI_ROBOCZE set the field stays '*' and the last working or non-working day
          // appears only in the description; without it 'L' is written.
          if (this.DNI_ROBOCZE.HasValue)
          {
            result.Append('*');
            sbOpis?.Append($", ostatni {(this.DNI_ROBOCZE.Value ? "roboczy" : "wolny")} dzień miesiąca");
          }   
          else
          {
            result.Append('L');
            sbOpis?.Append(", ostatni dzień miesiąca");
          }

          break;
        case WybraneDniEnum.WybraneDniTygodnia:
          // '?' leaves the day-of-month open because the chosen weekdays go into the sixth field.
          result.Append('?');
          sbOpis?.Append(CzyWszystkieDniTygodnia() ? ", codziennie" : $", wybrane dni tygodnia ({OpisDniTygodnia()})");
          break;
        default:
          result.Append('*');
          sbOpis?.Append(", codziennie");
          break;
      }

      result.Append(' ');

      if (this.WYBRANE_MIESIACE)
      {
        var listaWybranychMiesiecy = new List<int>(12);

        if (this.M_01)
          listaWybranychMiesiecy.Add(1);
        if (this.M_02)
          listaWybranychMiesiecy.Add(2);
        if (this.M_03)
          listaWybranychMiesiecy.Add(3);
        if (this.M_04)
          listaWybranychMiesiecy.Add(4);
        if (this.M_05)
          listaWybranychMiesiecy.Add(5);
        if (this.M_06)
          listaWybranychMiesiecy.Add(6);
        if (this.M_07)
          listaWybranychMiesiecy.Add(7);
        if (this.M_08)
          listaWybranychMiesiecy.Add(8);
        if (this.M_09)
          listaWybranychMiesiecy.Add(9);
        if (this.M_10)
          listaWybranychMiesiecy.Add(10);
        if (this.M_11)
          listaWybranychMiesiecy.Add(11);
        if (this.M_12)
          listaWybranychMiesiecy.Add(12);

        // Months run 1-12, so both the count for '*' and the highest value are 12.
        result.Append(CronExpression(listaWybranychMiesiecy, 12, 12, out string opis));

        sbOpis?.Append(listaWybranychMiesiecy.Count == 12 ? ", wszystkie miesiące" : $", wybrane miesiące ({opis})");
      }
      else
      {
        result.Append('*');
        sbOpis?.Append(", wszystkie miesiące");
      }

      result.Append(' ');

      // The sixth field is filled only in weekday mode; every other mode writes '?'.
      if (this.WYBRANE_DNI == WybraneDniEnum.WybraneDniTygodnia)
      {
        var listaWybranychDniTygodnia = new List<int>(7);

        // Sunday is checked first so the list stays ascending in the 1-7 numbering, Sunday 1 to
        // Saturday 7.
        if (this.DT_ND)
          listaWybranychDniTygodnia.Add(1);
        if (this.DT_PN)
          listaWybranychDniTygodnia.Add(2);
        if (this.DT_WT)
          listaWybranychDniTygodnia.Add(3);
        if (this.DT_SR)
          listaWybranychDniTygodnia.Add(4);
        if (this.DT_CZ)
          listaWybranychDniTygodnia.Add(5);
        if (this.DT_PT)
          listaWybranychDniTygodnia.Add(6);
        if (this.DT_SO)
          listaWybranychDniTygodnia.Add(7);

        // All seven days give '*'; the description comes from OpisDniTygodnia, so the opis here is
        // not used.
        result.Append(CronExpression(listaWybranychDniTygodnia, 7, 7, out string opis));
      }
      else
      {
        result.Append('?');
      }

      return result.ToString();
    }
    /// <summary>
    /// Expects an ascending list without repeats, which is how the callers build it. All ilosc
    /// values give '*'; three or more with a first gap above one, a constant gap and a next step
    /// past ostatni give start/gap, e.g. hours 0,6,12,18 give "0/6" since 18+6 &gt; 23; runs of
    /// three or more consecutive values become ranges; anything else is joined with commas, e.g.
    /// 2,4,6 stays "2,4,6" because 6+2 is not above 23. An empty list gives an empty field, and
    /// CzyDaneSaPoprawne reports an empty selection for each enabled group.
    /// </summary>
    private string CronExpression(List<int> wybrane, int ilosc, int ostatni, out string opis)
    {
      // sprawdzam wstępne warunki
      if (wybrane.Count == ilosc)
      {
        opis = string.Empty;
        return "*";
      }
      else if ((wybrane.Count >= 3) && ((wybrane[1] - wybrane[0]) > 1))
      {
        var start = wybrane[0];
        var interval = wybrane[1] - start;
        bool poprawne = true;

        for (int i = 2; i < wybrane.Count; i++)
        {
          if (wybrane[i] - wybrane[i - 1] != interval)
          {
            poprawne = false;
            break;
          }
        }

        if (poprawne && ((wybrane[wybrane.Count - 1] + interval) > ostatni))
        {
          opis = $"{start} (powtarzaj co {interval})";
          return $"{start}/{interval}";
        }
      }

      if (wybrane.Count >= 3)
      {
        int[] interwaly = new int[wybrane.Count];

        for (int i = 0; i < wybrane.Count; i++)
          interwaly[i] = wybrane[i];

        bool poprawne = false;

        // A value with both neighbours one apart sits inside a run and is marked -1, so only the
        // run's ends are written. E.g. 1,2,3,5 becomes [1,-1,3,5] and prints "1-3,5"; a pair such
        // as 1,2,5 has no marks and falls through to "1,2,5".
        for (int i = 2; i < wybrane.Count; i++)
        {
          if (wybrane[i] - wybrane[i - 2] == 2)
          {
            interwaly[i - 1] = -1;
            poprawne = true;
          }
        }

        if (poprawne)
        {
          string res = Convert.ToString(interwaly[0]);

          for (int i = 1; i < interwaly.Length; i++)
          {
            if (interwaly[i] == -1)
            {
              // Consecutive marks add only one dash, and the value after a dash is appended
              // without a comma so it closes the range.
              if (!res.EndsWith("-"))
                res += "-";
            }
            else
            {
              if (!res.EndsWith("-"))
                res += ",";

              res += Convert.ToString(interwaly[i]);
            }  
          }

          opis = res;
          return res;
        }
      }

      var result = string.Join(",", wybrane);
      opis = result;

      return result;
    }
    private bool CzyWszystkieDniTygodnia() => this.DT_PN && this.DT_WT && this.DT_SR && this.DT_CZ && this.DT_PT && this.DT_SO && this.DT_ND;
    private string OpisDniTygodnia()
    {
      // Names follow Monday-first order with Polish abbreviations, unlike the Sunday-first numbers
      // in the cron field; unset days are dropped before joining.
      var lista = new string[] { (this.DT_PN ? "Pn" : null), (this.DT_WT ? "Wt" : null), (this.DT_SR ? "Śr" : null), (this.DT_CZ ? "Cz" : null), (this.DT_PT ? "Pt" : null), (this.DT_SO ? "So" : null), (this.DT_ND ? "Nd" : null)  };
      return string.Join(",", lista.Where(d => d != null));
    }


    /// <summary>
    /// The four any-flag checks feed CzyDaneSaPoprawne.
    /// </summary>
    private bool CzyWybranoGodzine() => this.G_00 || this.G_01 || this.G_02 || this.G_03 || this.G_04 || this.G_05 || this.G_06 || this.G_07 || this.G_08 || this.G_09 || this.G_10 || this.G_11 || this.G_12 || this.G_13 || this.G_14 || this.G_15 || this.G_16 || this.G_17 || this.G_18 || this.G_19 || this.G_20 || this.G_21 || this.G_22 || this.G_23;
    private bool CzyWybranoDzienMiesiaca() => this.D_01 || this.D_02 || this.D_03 || this.D_04 || this.D_05 || this.D_06 || this.D_07 || this.D_08 || this.D_09 || this.D_10 || this.D_11 || this.D_12 || this.D_13 || this.D_14 || this.D_15 || this.D_16 || this.D_17 || this.D_18 || this.D_19 || this.D_20 || this.D_21 || this.D_22 || this.D_23 || this.D_24 || this.D_25 || this.D_26 || this.D_27 || this.D_28 || this.D_29 || this.D_30 || this.D_31;
    private bool CzyWybranoMiesiac() => this.M_01 || this.M_02 || this.M_03 || this.M_04 || this.M_05 || this.M_06 || this.M_07 || this.M_08 || this.M_09 || this.M_10 || this.M_11 || this.M_12;
    private bool CzyWybranoDzienTygodnia() => this.DT_PN || this.DT_WT || this.DT_SR || this.DT_CZ || this.DT_PT || this.DT_SO || this.DT_ND;


  /// <summary>
  /// Checks hours, days of month, months and weekdays in that order and returns the first failing
  /// message; a group is tested only when its switch or mode is active, and minute or second values
  /// are not checked.
  /// </summary>
  public bool CzyDaneSaPoprawne(out string blad)
    {
      if (this.WYBRANE_GODZINY && !this.CzyWybranoGodzine())
      {
        blad = "Nie wybrano godziny.";
        return false;
      }

      if (this.WYBRANE_DNI == KonfiguracjaWyzwalacza.WybraneDniEnum.WybraneDniMiesiaca && !this.CzyWybranoDzienMiesiaca())
      {
        blad = "Nie wybrano dnia miesiąca.";
        return false;
      }

      if (this.WYBRANE_MIESIACE && !this.CzyWybranoMiesiac())
      {
        blad = "Nie wybrano miesiąca.";
        return false;
      }

      if (this.WYBRANE_DNI == KonfiguracjaWyzwalacza.WybraneDniEnum.WybraneDniTygodnia && !this.CzyWybranoDzienTygodnia())
      {
        blad = "Nie wybrano dnia tygodnia.";
        return false;
      }

      blad = string.Empty;
      return true;
    }

    /// <summary>
    /// Runs CronExpression only for its description and discards the returned expression.
    /// </summary>
    public string ZwrocOpis()
    {
      StringBuilder sb = new StringBuilder();
      CronExpression(sb);
      return sb.ToString();
    }

    /// <summary>
    /// Codziennie, the zero value, is also what the switch default handles: '*' in the day-of-month
    /// field.
    /// </summary>
    public enum WybraneDniEnum
    {
      Codziennie = 0,
      WybraneDniMiesiaca = 1,
      OstatniDzienMiesiaca = 2,
      WybraneDniTygodnia = 3
    }
  }
}
