/*
 * MIME and string helpers for the download path: serializing messages and parts to bytes, finding
 * a part's file name with fallbacks, and sanitizing that name.
 */
using System;
using System.IO;
using System.Linq;
using MimeKit;

namespace Dravodor.ObslugaEmail
{
    internal static class MailKitExtensions
    {
        public static byte[] ExtMimeMessageDoByteArray(this MimeMessage msg)
        {
            using (var ms = new MemoryStream())
            {
                msg.WriteTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Decodes the content transfer encoding, so a base64 attachment yields its original bytes.
        /// </summary>
        public static byte[] ExtMimeMessageDoByteArray(this MimePart mimePart)
        {
            using (var ms = new MemoryStream())
            {
                mimePart.Content.DecodeTo(ms);
                return ms.ToArray();
            }
        }
        public static string ExtMimePartGetFileName(this MimePart p)
        {
            // Tries FileName, then the Content-Type name, then the Content-Disposition file name,
            // then an empty string, and sanitizes the result, so an empty name comes back as
            // "plik".
            return p.FileName.ExtIsNull((p.ContentType?.Name).ExtIsNull((p.ContentDisposition?.FileName).ExtIsNull(""))).ExtUsunNiedozwoloneZnakiZNazwyPliku();
        }

        public static bool ExtMimePartHasFileName(this MimePart p)
        {
            return !string.IsNullOrEmpty(p.FileName.ExtIsNull((p.ContentType?.Name).ExtIsNull(p.ContentDisposition?.FileName)));
        }


        public static string? ExtIsNull(this string? s, string? ifNull)
        {
            return s ?? ifNull;
        }

        public static bool ExtIsNullOrWhitespace(this string? s)
        {
            return string.IsNullOrWhiteSpace(s);
        }

        public static string ExtUsunNiedozwoloneZnakiZNazwyPliku(this string nazwaPliku)
        {
            char[] invalidChars = Path.GetInvalidFileNameChars();

            var czyszczona = new string(
                nazwaPliku.Where(x => !invalidChars.Contains(x)).ToArray())
                .Trim();

            // Example: " .. " has no forbidden characters, trims to "..", and becomes "plik";
            // which characters are forbidden depends on the platform.
            if (czyszczona.ExtIsNullOrWhitespace() || czyszczona == "." || czyszczona == ".." ) return "plik";//Używamy tylko w pobieraniu plików z emaila, więc zawsze nazwa powinna być podana
            return czyszczona;
        }
    }
}
