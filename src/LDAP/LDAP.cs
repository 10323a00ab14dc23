using System;
using System.DirectoryServices;
using System.Security.Cryptography.X509Certificates;
using LibSCOR.Trace_Exception;

namespace LibSCOR.LDAP
{
    /// <summary>
    /// Directory lookups use anonymous fast binds; each method returns the first matching binary
    /// value and null when there is none.
    /// </summary>
    public class LDAP
    {
        /// <summary>
        /// Methode permettant de recupérer le certificat AMO ou AMC
        /// </summary>
        /// <param name="adresseLDAPCertif">Adresse LDAP du certificats d'autorité</param>
        /// <returns>Le certificat</returns>
        
        public static X509Certificate2 GetCertif(string adresseLDAPCertif)
        {
            TraceSCOR.TraceCom(@"Récupération du certificat AMO ou AMC en fonction de l'adresse LDAP");

            try
            {
                DirectoryEntry de = new DirectoryEntry();
                // The path must be a full LDAP path with the distinguished name of the entry.
                de.Path = adresseLDAPCertif;
                de.AuthenticationType = AuthenticationTypes.FastBind;
                DirectorySearcher search = new DirectorySearcher(de);

                // L'entrée, la recherche et ses résultats sont libérés à la sortie, même au premier trouvé
                using (de)
                using (search)
                using (SearchResultCollection resultats = search.FindAll())
                foreach (SearchResult sr in resultats)
                {
                    ResultPropertyCollection rp = sr.Properties;
                    foreach (String name in rp.PropertyNames)
                    {
                        // Contains is used because the binary attribute names come back with the
                        // ";binary" option, in lowercase.
                        if (name.Contains("usercertificate;binary"))
                        {
                            foreach (Byte[] obj in rp[name])
                            {
                                return new X509Certificate2(obj);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Every failure, including a bad certificate blob, is reported as
                // ERR_CONNEXION_SERVEUR and the cause is lost.
                throw new ExceptionsSCOR(CodeErreurSCOR.ERR_CONNEXION_SERVEUR);
            }
            return null;
        }

        /// <summary>
        /// Methode permettant de recupérer le certificat Intermmédiaire et le certificat Racine
        /// </summary>
        /// <param name="adresseLDAPInterEtRacine">Adresse LDAP du certificats d'autorité</param>
        /// <returns>Le certificat</returns>
        public static  X509Certificate2 GetInterEtRacine(string adresseLDAPInterEtRacine)
        {
            TraceSCOR.TraceCom(@"Récupération du certificat intermédiaire ou racine en fonction de l'adresse LDAP");

            try
            {
                DirectoryEntry de = new DirectoryEntry();
                de.Path = adresseLDAPInterEtRacine;
                de.AuthenticationType = AuthenticationTypes.FastBind;
                DirectorySearcher search = new DirectorySearcher(de);

                using (de)
                using (search)
                using (SearchResultCollection resultats = search.FindAll())
                foreach (SearchResult sr in resultats)
                {
                    ResultPropertyCollection rp = sr.Properties;
                    foreach (String name in rp.PropertyNames)
                    {
                        // Only the first CA certificate in the attribute is returned, even if the
                        // entry holds several.
                        if (name.Contains("cacertificate;binary"))
                        {
                            foreach (Byte[] obj in rp[name])
                            {
                                return new X509Certificate2(obj);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw new ExceptionsSCOR(CodeErreurSCOR.ERR_CONNEXION_SERVEUR);
            }
            return null;
        }

        /// <summary>
        /// Methode permettant de recupérer la CRL
        /// </summary>
        /// <param name="adresseLDAPCRL">Adresse LDAP de la CRL</param>
        /// <returns>La CRL sous forme d'octets</returns>
        public static  byte[] GetCRLByte(string adresseLDAPCRL)
        {
            TraceSCOR.TraceCom(@"Récupération de la liste de révocation en fonction de l'adresse LDAP");

            try
            {
                DirectoryEntry de = new DirectoryEntry();
                de.Path = adresseLDAPCRL;
                de.AuthenticationType = AuthenticationTypes.FastBind;
                DirectorySearcher search = new DirectorySearcher(de);

                using (de)
                using (search)
                using (SearchResultCollection resultats = search.FindAll())
                foreach (SearchResult sr in resultats)
                {
                    ResultPropertyCollection rp = sr.Properties;
                    foreach (String name in rp.PropertyNames)
                    {
                        if (name.Contains("certificaterevocationlist;binary"))
                        {
                            foreach (Byte[] obj in rp[name])
                            {
                                return obj;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw new ExceptionsSCOR(CodeErreurSCOR.ERR_CONNEXION_SERVEUR);
            }
            return null;
        }

        /// <summary>
        /// Methode permettant de recupérer la CRL en format X509Crl
        /// </summary>
        /// <param name="adresseLDAPCRL">Adresse LDAP de la CRL</param>
        /// <returns>La CRL</returns>
        public static Org.BouncyCastle.X509.X509Crl GetCRL(string adresseLDAPCRL)
        {
            TraceSCOR.TraceCom(@"Récupération de la liste de révocation en fonction de l'adresse LDAP");

            Org.BouncyCastle.X509.X509Crl CRL = null;

            try
            {
                // When no CRL is found, GetCRLByte returns null and the parser throws, which is
                // then reported as ERR_CONNEXION_SERVEUR.
                CRL = new Org.BouncyCastle.X509.X509CrlParser().ReadCrl(GetCRLByte(adresseLDAPCRL));
            }
            catch (Exception)
            {
                throw new ExceptionsSCOR(CodeErreurSCOR.ERR_CONNEXION_SERVEUR);
            }
            return CRL;
        }
    }
}
