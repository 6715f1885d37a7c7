/*
 * Extension helpers that return null or false on null input instead of throwing. ExtLeft cuts a
 * string to at most a given length, ExtIsBoolTrue reads a setting as a flag, the XML pair hands
 * strings and objects to UzytkiXml, and a string dictionary can be turned into Parametry.
 */
using System.Collections.Generic;

namespace Dravodor.Harmonogram.Wspolne.Klasy
{

  public static class Extensions
  {
    public static string ExtLeft(this string s, int length)
    {
      if (s == null)
        return s;

      // A negative length is treated as zero and one past the end is cut to the string's length,
      // so "abc".ExtLeft(5) gives "abc" and "abc".ExtLeft(-2) gives "".
      if (length < 0)
        length = 0;

      if (s.Length < length)
        length = s.Length;

      return s.Substring(0, length);
    }

    public static bool ExtIsBoolTrue(this string s)
    {
      if (s == null)
        return false;

      // Upper-casing makes the match case-insensitive, so "yes", "On" and "true" all give true;
      // any other text, including empty, gives false.
      var text = s.ToUpper();

      if (text == "1" || text == "T" || text == "Y" || text == "YES" || text == "TRUE" ||  text == "ON")
        return true;

      return false;
    }

    public static bool ExtIsNullOrWhitespace(this string s) => string.IsNullOrWhiteSpace(s);

    public static T ExtXmlToObj<T>(this string s) where T : class
    {
      if (s == null)
        return null;

      return (T)new UzytkiXml().XmlToObject(typeof(T), s);
    }

    public static string ExtObjToXml(this object obj)
    {
      if (obj == null)
        return null;

      return new UzytkiXml().ObjectToXml(obj);
    }

    public static Parametry ExtDictionaryToParametry(this IDictionary<string, string> obj)
    {
      if (obj == null)
        return null;

      var result = new Parametry();

      // Pairs are added in the dictionary's enumeration order, one Parametr per key.
      foreach (var item in obj)
      {
        result.Dodaj(item.Key, item.Value);
      }

      return result;
    }
  }
}
