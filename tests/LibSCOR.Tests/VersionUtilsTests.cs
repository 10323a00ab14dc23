/*
 * Tests the exported version and error-label functions, plus the Utils date helpers. Parsing
 * accepts only the expected format and real calendar days. Conversions go through DateTime, and
 * every invalid input raises ExceptionsSCOR carrying ERR_DATE_INVALIDE.
 */
using System;
using LibSCOR.DLL;
using LibSCOR.Tools;
using LibSCOR.Trace_Exception;
using Xunit;

namespace LibSCOR.Tests
{
    public class VersionUtilsTests
    {
        [Fact]
        public void VersionEtLibelle()
        {
            using (Buffer buf = new Buffer(128))
            {
                Assert.Equal(CodeErreurSCOR.SUCCES, FctExportees.SCOR_GetVersionDLL(buf.Ptr, buf.Taille));
                // The version comes back as dotted text in the caller's buffer.
                Assert.Equal("1.0.0.0", buf.ToString());

                Assert.Equal(CodeErreurSCOR.SUCCES, FctExportees.SCOR_GetLibelleErreur((short)CodeErreurSCOR.ERR_BUFFER_TROP_PETIT, buf.Ptr, buf.Taille));
                Assert.Equal("Buffer trop petit.", buf.ToString());
                // Un code sans libellé prend celui de l'erreur inconnue
                Assert.Equal(CodeErreurSCOR.SUCCES, FctExportees.SCOR_GetLibelleErreur((short)CodeErreurSCOR.ERR_FICH_NON_TRAITE, buf.Ptr, buf.Taille));
                Assert.Equal("Erreur inconnue.", buf.ToString());
            }
        }

        [Fact]
        public void Dates()
        {
            // Eight digits in yyyyMMdd form pass only when the day exists. Separators are refused,
            // and so is a leap day in a year without one.
            Assert.True(Utils.EstDateValide("20240229"));
            Assert.False(Utils.EstDateValide("2024-02-29"));
            Assert.False(Utils.EstDateValide("20230229"));

            Assert.Equal(new DateTime(2024, 1, 31), Utils.StringToDate("20240131"));
            Assert.Equal("2024-01-31", Utils.DateToString(new DateTime(2024, 1, 31)));
            // ChangerFormatDate parses with the first format and writes with the second.
            Assert.Equal("20240131", Utils.ChangerFormatDate("31.01.2024", "dd.MM.yyyy", "yyyyMMdd"));
            // The default separator is "-"; a second argument replaces it.
            Assert.Equal("2024-01-31", Utils.NormaliserDate("20240131"));
            Assert.Equal("2024.01.31", Utils.NormaliserDate("20240131", "."));

            DateTime aujourdhui = DateTime.Today;
            // GetAge counts full years: a birth one day later than exactly thirty years ago gives
            // 29. A yyyyMMdd string is accepted as well as a DateTime.
            Assert.Equal(30, Utils.GetAge(aujourdhui.AddYears(-30)));
            Assert.Equal(29, Utils.GetAge(aujourdhui.AddYears(-30).AddDays(1)));
            Assert.Equal(30, Utils.GetAge(Utils.DateToString(aujourdhui.AddYears(-30), "yyyyMMdd")));
        }

        [Fact]
        public void DateInvalide()
        {
            // Wrong separators, month 13, seven digits and null all throw ExceptionsSCOR with
            // ERR_DATE_INVALIDE.
            Assert.Equal(CodeErreurSCOR.ERR_DATE_INVALIDE, Assert.Throws<ExceptionsSCOR>(() => Utils.StringToDate("31/01/2024")).CodeErreur);
            Assert.Equal(CodeErreurSCOR.ERR_DATE_INVALIDE, Assert.Throws<ExceptionsSCOR>(() => Utils.ChangerFormatDate("2024-13-01", "yyyy-MM-dd", "yyyyMMdd")).CodeErreur);
            Assert.Equal(CodeErreurSCOR.ERR_DATE_INVALIDE, Assert.Throws<ExceptionsSCOR>(() => Utils.NormaliserDate("2024131")).CodeErreur);
            Assert.Equal(CodeErreurSCOR.ERR_DATE_INVALIDE, Assert.Throws<ExceptionsSCOR>(() => Utils.NormaliserDate(null)).CodeErreur);
        }
    }
}
