using System;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Security;
using LibSCOR.Trace_Exception;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Utilities;

namespace LibSCOR.Certificats
{
    public static class Certificats
    {

        /// <summary>
        /// Returns the value of the first lowercase "cn=" component of an LDAP path, split on '/'
        /// and ','. The match is case-sensitive, so "CN=" is not found and null is returned.
        /// </summary>
        public static string GetNom(string adresseLDAP)
        {
            TraceSCOR.TraceCom(@"Récupère le nom d'un certificat ou de la CRL");

            try
            {
                string[] substrings = adresseLDAP.Split(new char[] { '/', ',' });
                foreach (string s in substrings)
                {
                    string[] ss = s.Trim().Split(new Char[] { '=' });
                    if (ss.Length == 2 && ss[0].Equals("cn"))
                    {
                        return ss[1];
                    }
                }
            }
            catch (ExceptionsSCOR scor)
            {
                throw scor;
            }
            catch (Exception e)
            {
                throw e;
            }

            return null;
        }

        /// <summary>
        /// Methode permettant de convertir une CRL au format DER en X509Crl
        /// </summary>
        /// <param name="bytesCRL">La CRL sous forme d'octets</param>
        /// <returns>La CRL, ou null si les octets ne sont pas une CRL</returns>
        public static X509Crl ConvertCRL(byte[] bytesCRL)
        {
            TraceSCOR.TraceCom(@"Convertit une liste de révocation au format X509Crl");

            try
            {
                return new X509CrlParser().ReadCrl(bytesCRL);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Both the test and production values are accepted, so the same build works in either
        /// environment.
        /// </summary>
        const string O_TEST = @"GIE-SESAM-VITALE-TEST";
        const string CN_TEST = @"AC-FACTURATION-TEST";

        const string O_REEL = @"GIE-SESAM-VITALE";
        const string CN_REEL = @"AC-FACTURATION";

        /// <summary>
        /// Methode permettant de valider le certificats à partir d'une CRL et d'une adresse
        /// </summary>
        /// <param name="certifAVerifier">Le certificat à verifier</param>
        /// <param name="crl">La CRL</param>
        /// <param name="adresse">L'adresse du destinataire</param>
        /// <returns>True si le certificat a été valider</returns>
        public static bool IsValid(X509Certificate2 certifAVerifier, X509Crl crl, string adresse)
        {
            TraceSCOR.TraceCom(@"Valide un certificat à partir d'une CRL et de l'adresse du destinataire");

            // Only the issuer CN is checked; the issuer signature is not verified here, which is
            // done by the OpenSSL chain check.
            string[] substrings = certifAVerifier.Issuer.Split(new Char[] { ',', '+' });

            string CN = "";
            foreach (string s in substrings)
            {
                string[] ss = s.Trim().Split(new Char[] { '=' });

                if (ss.Length == 2 && ss[0].Equals(@"CN"))
                {
                    CN = ss[1];
                    break;
                }
            }

            // A wrong issuer returns false, while an expired or revoked certificate throws
            // instead; callers must handle both outcomes.
            if (!IsCNValid(CN))
                return false;

            Org.BouncyCastle.X509.X509Certificate BCertifAVerifier = DotNetUtilities.FromX509Certificate(certifAVerifier);

            if (!BCertifAVerifier.IsValidNow)
                throw new ExceptionsSCOR(CodeErreurSCOR.ERR_CERTIF_PERIME);

            // Revocation is checked by serial number against the given CRL, with no check of the
            // CRL's own dates or signature.
            if (crl.IsRevoked(BCertifAVerifier))
                throw new ExceptionsSCOR(CodeErreurSCOR.ERR_CERTIF_REVOQUE);

            substrings = certifAVerifier.Subject.Split(new Char[] { ',', '+' });

            string O = "";
            foreach (string s in substrings)
            {
                string[] ss = s.Trim().Split(new Char[] { '=' });
                if (ss.Length == 2 && ss[0].Equals(@"O"))
                {
                    O = ss[1];
                    break;
                }
            }
            if (!IsOValid(O))
                return false;

            // A substring match on the full Subject, so an empty adresse always passes.
            if (certifAVerifier.Subject.Contains(adresse))
            {
                X509ExtensionEnumerator enumeratorExtensions = certifAVerifier.Extensions.GetEnumerator();
                while (enumeratorExtensions.MoveNext())
                {
                    X509Extension extension = enumeratorExtensions.Current;

                    // The key-usage extension is found by its OID, whatever the system language.
                    if (extension.Oid.Value == @"2.5.29.15")
                    {
                        X509KeyUsageFlags keyUsage = ((X509KeyUsageExtension)extension).KeyUsages;
                        string tabKeyUsage = keyUsage.ToString();
                        // All three usages are required; the check reads the enum's text form,
                        // for example "KeyEncipherment, NonRepudiation, DigitalSignature".
                        if ((!tabKeyUsage.Contains(@"DigitalSignature")) ||
                            (!tabKeyUsage.Contains(@"NonRepudiation")) ||
                            (!tabKeyUsage.Contains(@"KeyEncipherment")))
                            return false;
                    }
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Methode permettant de valider le CN et de vérifier si on est bien en bac à sable ou en production
        /// </summary>
        /// <param name="CN">Un CN</param>
        /// <returns>True si le CN a été valider</returns>
        private static bool IsCNValid(string CN)
        {
            TraceSCOR.TraceCom(@"Valide le CN (Common Name) d'un certificat");

            if (CN.Equals(CN_REEL) || CN.Equals(CN_TEST))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Methode permettant de valider le O et de vérifier si on est bien en bac à sable ou en production
        /// </summary>
        /// <param name="O">Un O</param>
        /// <returns>True si le O a été valider</returns>
        private static bool IsOValid(string O)
        {
            TraceSCOR.TraceCom(@"Valider le O (Organization) d'un certificat");

            if (O.Equals(O_REEL) || O.Equals(O_TEST))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Methode permettant de valider la date du certificats
        /// </summary>
        /// <param name="certifAVerifier">Le certificats à verifier </param>
        /// <returns>True si la date est valider</returns>
        private static bool IsDateValid(Org.BouncyCastle.X509.X509Certificate certifAVerifier)
        {
            TraceSCOR.TraceCom(@"Valide la date de validité d'un certificat");

            // Uses local time, while IsValidNow in IsValid compares against the current time
            // through BouncyCastle.
            DateTime currentDate = DateTime.Now;
            DateTime firstDate = certifAVerifier.NotBefore;
            DateTime secondDate = certifAVerifier.NotAfter;

            if (currentDate < firstDate || currentDate > secondDate)
            {
                return false;
            }
            return true;
        }
    }
}
