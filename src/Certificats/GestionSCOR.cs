/*
 * Makes sure the certificate stored under a given name is present, current and not revoked, doing
 * all of its work in the constructor. The constructor loads a CRL from one LDAP address and then
 * looks the certificate up in the local store. If the certificate is absent, it is fetched from a
 * second LDAP address and added. If it is present but expires within 15 days or is listed in the
 * CRL, it is fetched again and replaces the stored one. The held certificate is finally checked
 * with Certificats.IsValid against the same CRL, and every failure surfaces as an exception.
 */
using LibSCOR.LDAP;
using LibSCOR.Trace_Exception;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using System;
using System.Security.Cryptography.X509Certificates;


namespace LibSCOR.Certificats
{
    public class GestionSCOR
    {
        /// <summary>
        /// Holds either the store copy or the LDAP replacement chosen by RecuperationCertif, and is
        /// then checked by VerificationCertif.
        /// </summary>
        private X509Certificate2 certif;
        /// <summary>
        /// Loaded first and read both by the revocation test and by the final validity check.
        /// </summary>
        private X509Crl crl;

        public GestionSCOR(string adresseLDAPCertif, string adresseLDAPCRL, string nomCertif)
        {
            TraceSCOR.TraceCom("Gestion du SCOR");
            try
            {
                // Must run before RecuperationCertif, which calls crl.IsRevoked on a certificate
                // already in the store.
                crl = LDAP.LDAP.GetCRL(adresseLDAPCRL);
                RecuperationCertif(adresseLDAPCertif, nomCertif);
                VerificationCertif(nomCertif);
            }
            catch (ExceptionsSCOR ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void RecuperationCertif(string adresseLDAPCertif, string nomCertif)
        {
            TraceSCOR.TraceCom("Récupération du certificat AMO ou AMC");
            try
            {
                this.certif = Magasin.GetCertificatWithName(nomCertif);
                if (this.certif == null)
                {
                    TraceSCOR.TraceCom("Le certificat AMO ou AMC n'est pas présent dans le magasin");
                    this.certif = LDAP.LDAP.GetCertif(adresseLDAPCertif);
                    if(this.certif == null)
                    {
                        throw new ExceptionsSCOR(CodeErreurSCOR.ERR_NIR_MAJ_CA_MA);
                    }
                    Magasin.AddToStore(this.certif);
                }
                else
                {
                    X509Certificate myCertif = DotNetUtilities.FromX509Certificate(this.certif);
                    // With a NotAfter 10 days from now the first test is true (10 < 15), so a
                    // replacement is fetched before the certificate has actually expired.
                    if (this.certif.NotAfter < DateTime.Now.AddDays(15)
                        || crl.IsRevoked(myCertif))
                    {
                        TraceSCOR.TraceCom("Le certificat AMO ou AMC a une date (bientôt) invalide ou est révoqué");
                        this.certif = LDAP.LDAP.GetCertif(adresseLDAPCertif);
                        if (this.certif == null)
                        {
                            throw new ExceptionsSCOR(CodeErreurSCOR.ERR_NIR_MAJ_CA_MA);
                        }
                        // The old entry is removed only after a replacement was obtained, so a
                        // null LDAP result leaves the stored certificate in place.
                        Magasin.DeleteFromStoreWithName(nomCertif);
                        Magasin.AddToStore(this.certif);
                    }
                }
            }
            catch (ExceptionsSCOR ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void VerificationCertif(string nomCertif)
        {
            TraceSCOR.TraceCom("Vérification du certificat AMO ou AMC");
            try
            {
                // A false result here and the two null LDAP results above all raise the same
                // ERR_NIR_MAJ_CA_MA code.
                if (!Certificats.IsValid(this.certif, this.crl, nomCertif))
                {
                    throw new ExceptionsSCOR(CodeErreurSCOR.ERR_NIR_MAJ_CA_MA);
                }
            }
            catch (ExceptionsSCOR ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
