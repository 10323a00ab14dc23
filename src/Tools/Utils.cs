/*
 * Static helpers shared by the library: copying a string into a caller-supplied native buffer, tab
 * indentation for Entite's text dump, strict date parsing and formatting that report bad input as
 * ERR_DATE_INVALIDE, age computation from a birth date, and decoding the base64 body of a
 * MIME-like file.
 */
using LibSCOR.Trace_Exception;
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Principal;
using System.Security.Cryptography;
using System.IO;
using System.Net.Mail;
using System.Globalization;


namespace LibSCOR.Tools
{
    public static class Utils
    {
        public static void CopyStringToPtr(string Chaine, IntPtr Ptr, int TaillePtr)
        {

            // On charge le buffer avec l'encoring par défaut puisqu'on attend une chaine ANSI (représenté par un tableau de byte)
            byte[] tampon = Encoding.Default.GetBytes(Chaine);

            // On essaye d'écrire la chaine dans le buffer si son contenu peut y rentrer.
            int TailleCopie = tampon.Length;
            // One byte is kept for the terminating zero. With TaillePtr = 5 and a 7-byte string, 4
            // bytes are copied and a zero written at offset 4; the truncated text stays in the
            // buffer and ERR_BUFFER_TROP_PETIT is then thrown. With TaillePtr = 0 nothing is
            // written and the exception is thrown.
            if (TailleCopie > TaillePtr - 1)
                TailleCopie = TaillePtr - 1; // On ne couple pas la chaine -1 pour y ajouter un byte null à la fin

            // Copie de la chaine dans le buffer
            if (TailleCopie >= 0)
            {
                Marshal.Copy(tampon, 0, Ptr, TailleCopie);
                Marshal.WriteByte(Ptr, TailleCopie, 0);
            }

            if (tampon.Length > TaillePtr - 1)
                throw new ExceptionsSCOR(CodeErreurSCOR.ERR_BUFFER_TROP_PETIT);
        }

        // ------------------------------------------------------------------
        public static string Indent(Int32 Niveau)
        {
            return "".PadLeft(Niveau, '\t');
        }
        
        // ------------------------------------------------------------------
        public static bool EstDateValide(string date)
        {
            DateTime tmp;
            // Only the exact yyyyMMdd form naming a real calendar day is accepted; null or empty
            // input gives false.
            return DateTime.TryParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out tmp);
        }

        // ------------------------------------------------------------------
        public static DateTime StringToDate(string date, string format)
        {
            DateTime result;
            if (!DateTime.TryParseExact(date, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out result)) {
                throw new ExceptionsSCOR(CodeErreurSCOR.ERR_DATE_INVALIDE);
            }
            return result;
        }

        // ------------------------------------------------------------------
        public static DateTime StringToDate(string date)
        {
            return StringToDate(date, "yyyyMMdd");
        }

        // ------------------------------------------------------------------
        public static string DateToString(DateTime date, string format)
        {
            // No format provider is passed, so the current culture applies.
            return date.ToString(format);
        }

        // ------------------------------------------------------------------
        public static string DateToString(DateTime date)
        {
            return DateToString(date, "yyyy-MM-dd");
        }

        // ------------------------------------------------------------------
        public static string ChangerFormatDate(string date, string formatIn, string formatOut)
        {
            // Text not matching formatIn throws ERR_DATE_INVALIDE before any formatting.
            return Utils.DateToString(Utils.StringToDate(date, formatIn), formatOut);
        }

        // ------------------------------------------------------------------
        public static string NormaliserDate(string date, string separateur)
        {
            // Only the length is checked, not that the characters are digits.
            if (date == null || date.Length != 8) {
                throw new ExceptionsSCOR(CodeErreurSCOR.ERR_DATE_INVALIDE);
            }

            // Index 6 is filled before index 4 so the first insert does not shift the second:
            // "yyyyMMdd" becomes "yyyyMM-dd", then "yyyy-MM-dd".
            date = date.Insert(6, separateur);
            date = date.Insert(4, separateur);
            return date;
        }

        // ------------------------------------------------------------------
        public static string NormaliserDate(string date)
        {
            return NormaliserDate(date, "-");
        }

        // ------------------------------------------------------------------
        public static int GetAge(DateTime dateNaissance)
        {
            DateTime maintenant = DateTime.Now;
            // One year is subtracted while this year's birthday is still ahead: for a birth on day
            // 15 of month 6, on day 14 of month 6 the result is the year difference minus one; a
            // leap-day birthday counts from the next day in other years.
            bool anniversairePasse = maintenant.Month > dateNaissance.Month
                || (maintenant.Month == dateNaissance.Month && maintenant.Day >= dateNaissance.Day);
            int ajustementAnniversaire = anniversairePasse ? 0 : 1;
            return maintenant.Year - dateNaissance.Year - ajustementAnniversaire;
        }

        // ------------------------------------------------------------------
        public static int GetAge(string dateNaissance)
        {
            return GetAge(StringToDate(dateNaissance));
        }

        // ------------------------------------------------------------------
        public static string ParseMime(string cheminFichier)
        {
            string line;
            StreamReader reader = new StreamReader(cheminFichier);
            // Lines up to the first empty one are skipped as headers; the rest is decoded as
            // base64, whose line breaks Convert.FromBase64String ignores, and read as UTF-8. No
            // empty line gives an empty string.
            while ((line = reader.ReadLine()) != null)
            {
                if (line == "")
                {
                    line = reader.ReadToEnd();
                    reader.Close();
                    Byte[] bArray = Convert.FromBase64String(line);
                    return Encoding.UTF8.GetString(bArray);
                }
            }
            reader.Close();
            return "";
        }
    }
}
