/*
 * Holds version and protocol values as mutable static fields for code in this assembly.
 */
namespace Dravodor.eArchiwum
{
    internal static class WersjaProtokolu
    {
        public static int Protokol = 64;
        public static string DataKompilacji = "2026.02.06 12:22";
        public static int ProtokolCOM = 64;
        public static string WersjaAplikacji = "2025.8.01";
    }
}
