using Dravodor.eArchiwum.Zadania.Wspolne.Klasy;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Xml.Serialization;

namespace Dravodor.eArchiwum.Zadania.Wspolne
{
    public static class UzytkiWspolne
    {
        /// <summary>
        /// Folder, z którego załadowano plik assembly (CodeBase, bo Location przy kopii w tle
        /// wskazuje folder kopii).
        /// </summary>
        public static string SciezkaAssembly(Assembly assembly)
        {
            return Path.GetDirectoryName(new Uri(assembly.CodeBase).LocalPath);
        }

        public static string WersjaAssembly(Assembly assembly)
        {
            var nazwa = assembly.GetName();
            return nazwa.Name + " " + nazwa.Version;
        }

        /// <summary>
        /// Plik konfiguracji zadania: [nazwa assembly].xml obok pliku assembly.
        /// </summary>
        private static string SciezkaPlikuKonfig(Assembly assembly)
        {
            return Path.Combine(SciezkaAssembly(assembly), assembly.GetName().Name + ".xml");
        }

        /// <summary>
        /// Wczytuje plik konfiguracji zadania do obiektu T; null, gdy pliku nie ma.
        /// </summary>
        public static T WczytajKonfig<T>(Assembly assembly) where T : class
        {
            var sciezka = SciezkaPlikuKonfig(assembly);
            if (!File.Exists(sciezka))
                return null;

            using (var plik = File.OpenRead(sciezka))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(plik);
            }
        }

        /// <summary>
        /// Proxy z konfiguracji; null, gdy nie ustawiono adresu.
        /// </summary>
        public static WebProxy ZwrocProxy(Konfig konfig)
        {
            if (konfig.ProxyAdres.ExtIsNullOrWhitespace())
                return null;

            return new WebProxy(konfig.ProxyAdres);
        }
    }
}
