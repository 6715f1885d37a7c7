/*
 * An XML-serializable list of name/value pairs: root element Parametry, one Parametr element per
 * entry with nazwa and wartosc attributes.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Dravodor.Harmonogram.Wspolne.Klasy
{
  [XmlRoot("Parametry")]
  public class Parametry
  {
    [XmlElement("Parametr")]
    public List<Parametr> ParametryList { get; set; }

    /// <summary>
    /// The list is created here so Dodaj works on a new instance.
    /// </summary>
    public Parametry()
    {
      this.ParametryList = new List<Parametr>();
    }

    public void Dodaj(string nazwa, string wartosc)
    {
      this.ParametryList.Add(new Parametr { nazwa = nazwa, wartosc = wartosc });
    }
  }

  public class Parametr
  {
    [XmlAttribute]
    public string nazwa { get; set; }

    [XmlAttribute]
    public string wartosc { get; set; }
  }
}
