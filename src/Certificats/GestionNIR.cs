using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using LibSCOR.LDAP;
using LibSCOR.OpenSSL;
using LibSCOR.Trace_Exception;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace LibSCOR.Certificats
{
    /// <summary>
    /// Everything happens in the constructor: it fetches the intermediate, the root, the CRL and
    /// the end-entity certificate, then verifies them. The constructor throws on any failure, so an
    /// instance exists only after full verification.
    /// </summary>
    public class GestionNIR
    {
        /// <summary>
        /// Récupère le chemin du certificat (créé pour pouvoir avoir la liste des NIRs)
        /// </summary>
        private string cheminCertif = "";

        /// <summary>
        /// Fonction chargée de la récupération des certificats sur le LDAP, de leur vérification et
        /// de leur enregistrement dans les magasins
        /// </summary>
        /// <param name="adresseLDAPCertif"></param>
        /// <param name="adresseLDAPCRLEtInter"></param>
        /// <param name="adresseLDAPRacine"></param>
        /// <param name="cheminOpenSSL"></param>
        public GestionNIR(string adresseLDAPCertif, string adresseLDAPCRLEtInter, string adresseLDAPRacine, string cheminOpenSSL)
        {
            TraceSCOR.TraceCom("Gestion du NIR");
            try
            {
                //Récupération du nom des certificats
                //Intermédiaire et Racine
                string nomInter = Certificats.GetNom(adresseLDAPCRLEtInter);
                // The intermediate and root are installed before the CRL and end-entity
                // certificate. Both of those depend on the intermediate, and the later OpenSSL
                // check needs the whole chain.
                RecuperationInter(adresseLDAPCRLEtInter, nomInter);

                string nomRacine = Certificats.GetNom(adresseLDAPRacine);
                RecuperationRacine(adresseLDAPRacine, nomRacine);

                //Récupération du nom de la CRL
                string cheminCRL = OpenSSL.OpenSSL.FolderPath() + "\\" + nomInter + ".crl";
                // The CRL file is named after the intermediate, so an intermediate named ABC gives
                // the file ABC.crl in the OpenSSL folder.
                TraceSCOR.TraceCom("cheminCRL  = " + cheminCRL);

                // The CRL has to be loaded before RecuperationCertif, because that method uses it
                // to decide whether a stored certificate is revoked.
                X509Crl crl = RecuperationCRL(adresseLDAPCRLEtInter, cheminCRL);
                //Récupération et enregistrement du certificat dans les magasins du PC
                string nomCertif = Certificats.GetNom(adresseLDAPCertif);
                X509Certificate2 certif = RecuperationCertif(adresseLDAPCertif, nomCertif, crl);

                //Vérification du certificat
                VerificationCertif(cheminOpenSSL, certif, crl, nomRacine, nomInter, cheminCRL, nomCertif);
            }
            catch (ExceptionsSCOR error)
            {
                throw error;
            }
            catch (System.Exception error)
            {
                throw error;
            }
        }

        /// <summary>
        /// Permet de récupérer le chemin du certificat AMO ou AMC sur le PC
        /// </summary>
        /// <returns></returns>
        public string GetCheminCertif()
        {
            // This is only assigned at the end of VerificationCertif. On any instance that
            // finished constructing, it therefore holds what OpenSSL.VerifyCertif returned.
            return cheminCertif;
        }

        /// <summary>
        /// The certificate store is tried first, and LDAP only if needed. A stored certificate is
        /// replaced when it expires within 15 days or is listed in the CRL. A downloaded
        /// certificate is not checked here; VerificationCertif checks it.
        /// </summary>
        private X509Certificate2 RecuperationCertif(string adresseLDAPCertif, string nomCertif, X509Crl crl)
        {
            TraceSCOR.TraceCom("Récupération du certificat AMO ou AMC");
            X509Certificate2 certif = null;

            try
            {
                //Vérification si le certificat est déjà installé sur le PC
                certif = Magasin.GetCertificatWithName(nomCertif);
                if (certif == null)//S'il n'est pas installé sur le PC alors il doit l'être
                {
                    TraceSCOR.TraceCom("Le certificat AMO ou AMC n'est pas présent dans le magasin");
                    //Récupération du certificat AMO ou AMC sur le serveur LDAP
                    certif = LDAP.LDAP.GetCertif(adresseLDAPCertif);
                    if (certif == null)
                    {
                        throw new ExceptionsSCOR(CodeErreurSCOR.ERR_CERTIF_INVALIDE);
                    }
                    Magasin.AddToStore(certif);
                }
                else
                {
                    // The CRL is a BouncyCastle object, so the .NET certificate must be converted
                    // before IsRevoked can be called.
                    X509Certificate certifBouncy = DotNetUtilities.FromX509Certificate(certif);
                    //Vérification de la date de validité du certificat avant expiration
                    //Vérification si le certificat est révoqué
                    if (certif.NotAfter < DateTime.Now.AddDays(15) || crl.IsRevoked(certifBouncy))
                    {
                        TraceSCOR.TraceCom("Le certificat AMO ou AMC a une date (bientôt) invalide ou est révoqué");
                        //Récupération des certificats sur le serveur LDAP
                        certif = LDAP.LDAP.GetCertif(adresseLDAPCertif);
                        if (certif == null)
                        {
                            throw new ExceptionsSCOR(CodeErreurSCOR.ERR_CERTIF_INVALIDE);
                        }

                        // The old entry is removed only once the replacement is in hand, which
                        // leaves a single certificate under this name.
                        Magasin.DeleteFromStoreWithName(nomCertif);

                        // Enregistrement des certificats dans les magasins du PC
                        Magasin.AddToStore(certif);
                    }
                }
            }
            catch (ExceptionsSCOR error)
            {
                throw error;
            }
            catch (System.Exception error)
            {
                throw error;
            }
            return certif;
        }

        /// <summary>
        /// Récupère la liste de révocation de l'autorité intermédiaire
        /// </summary>
        /// <param name="adresseLDAPCRL"></param>
        /// <returns></returns>
        private X509Crl RecuperationCRL(string adresseLDAPCRL, string cheminCRL)
        {
            TraceSCOR.TraceCom("Récupération de la liste de révocation");
            X509Crl crl = null;
            try
            {
                //Vérification si la CRL existe déjà dans le dossier openssl
                if (!File.Exists(cheminCRL))
                {
                    TraceSCOR.TraceCom("La CRL n'est pas présente dans le dossier openssl");
                    //Récupération de la CRL sur le LDAP
                    byte[] bytesCRL = LDAP.LDAP.GetCRLByte(adresseLDAPCRL);
                    crl = Certificats.ConvertCRL(bytesCRL);
                    if (crl == null)
                    {
                        throw new ExceptionsSCOR(CodeErreurSCOR.ERR_LISTE_REVOCATION_INVALIDE);
                    }
                    // The file is cached for later runs and for the OpenSSL verification, which
                    // reads it from cheminCRL.
                    File.WriteAllBytes(cheminCRL, bytesCRL);
                }
                else
                {
                    //Vérification date crl
                    X509Crl crlOpenSSL = Certificats.ConvertCRL(File.ReadAllBytes(cheminCRL));
                    // Unlike the certificates, the CRL gets no 15-day margin. It is refreshed only
                    // once NextUpdate is already in the past.
                    if (crlOpenSSL.NextUpdate.Value < DateTime.Now)
                    {
                        TraceSCOR.TraceCom("La CRL a une date invalide");
                        //Récupération de la CRL sur le LDAP
                        byte[] bytesCRL = LDAP.LDAP.GetCRLByte(adresseLDAPCRL);
                        crl = Certificats.ConvertCRL(bytesCRL);
                        if (crl == null)
                        {
                            throw new ExceptionsSCOR(CodeErreurSCOR.ERR_LISTE_REVOCATION_INVALIDE);
                        }
                        File.WriteAllBytes(cheminCRL, bytesCRL);
                    }
                    else
                    {
                        crl = crlOpenSSL;
                    }
                }
            }
            catch (ExceptionsSCOR error)
            {
                throw error;
            }
            catch (System.Exception error)
            {
                throw error;
            }
            //Renvoie de la CRL
            return crl;
        }

        /// <summary>
        /// Only the expiry date is checked for the intermediate, not revocation. It uses the same
        /// LDAP call as the root.
        /// </summary>
        private void RecuperationInter(string adresseLDAPInter, string nomInter)
        {
            TraceSCOR.TraceCom("Récupération du certificat intermédiaire");

            try
            {
                //Vérification si le certificat intermédiaire est déjà installé sur le PC
                X509Certificate2 interCertif = Magasin.GetCertificatWithName(nomInter);

                //Vérification des certifs
                //Intermédiaire
                if (interCertif == null)//S'il n'est pas installé sur le PC
                {
                    TraceSCOR.TraceCom("Le certificat intermédiaire n'est pas présent dans le magasin");
                    //Récupération des certificats sur le serveur LDAP
                    interCertif = LDAP.LDAP.GetInterEtRacine(adresseLDAPInter);
                    if (interCertif == null)
                    {
                        throw new ExceptionsSCOR(CodeErreurSCOR.ERR_CERTIF_INVALIDE);
                    }
                    Magasin.AddToStore(interCertif);
                }
                else
                {
                    // The replacement is downloaded before the old entry is deleted, so a failed
                    // download leaves the current intermediate in place.
                    if (interCertif.NotAfter < DateTime.Now.AddDays(15))
                    {
                        TraceSCOR.TraceCom("Le certificat intermédiaire a une date (bientôt) invalide");
                        //Récupération des certificats sur le serveur LDAP
                        interCertif = LDAP.LDAP.GetInterEtRacine(adresseLDAPInter);
                        if (interCertif == null)
                        {
                            throw new ExceptionsSCOR(CodeErreurSCOR.ERR_CERTIF_INVALIDE);
                        }

                        Magasin.DeleteFromStoreWithName(nomInter);

                        // Enregistrement des certificats dans les magasins du PC
                        Magasin.AddToStore(interCertif);
                    }
                }
            }
            catch (ExceptionsSCOR error)
            {
                throw error;
            }
            catch (System.Exception error)
            {
                throw error;
            }
        }

        /// <summary>
        /// This follows the same steps as RecuperationInter. Only expiry is checked, with the same
        /// 15-day margin, and the replacement is downloaded before the old entry is deleted.
        /// </summary>
        private void RecuperationRacine(string adresseLDAPRacine, string nomRacine)
        {
            TraceSCOR.TraceCom("Récupération du certificat racine");
            TraceSCOR.TraceCom("nomRacine = " + nomRacine);
            try
            {
                //Vérification si le certificat racine est déjà installé sur le PC
                X509Certificate2 racineCertif = Magasin.GetCertificatWithName(nomRacine);

                //Vérification des certifs
                //Racine
                if (racineCertif == null)//S'il n'est pas installé sur le PC
                {
                    TraceSCOR.TraceCom("Le certificat racine n'est pas présent dans le magasin");
                    //Récupération des certificats sur le serveur LDAP
                    racineCertif = LDAP.LDAP.GetInterEtRacine(adresseLDAPRacine);
                    if (racineCertif == null)
                    {
                        throw new ExceptionsSCOR(CodeErreurSCOR.ERR_CERTIF_INVALIDE);
                    }
                    Magasin.AddToStore(racineCertif);
                }
                else
                {
                    if (racineCertif.NotAfter < DateTime.Now.AddDays(15))
                    {
                        TraceSCOR.TraceCom("Le certificat racine a une date (bientôt) invalide");
                        //Récupération des certificats sur le serveur LDAP
                        racineCertif = LDAP.LDAP.GetInterEtRacine(adresseLDAPRacine);
                        if (racineCertif == null)
                        {
                            throw new ExceptionsSCOR(CodeErreurSCOR.ERR_CERTIF_INVALIDE);
                        }

                        Magasin.DeleteFromStoreWithName(nomRacine);

                        // Enregistrement des certificats dans les magasins du PC
                        Magasin.AddToStore(racineCertif);
                    }
                }
            }
            catch (ExceptionsSCOR error)
            {
                throw error;
            }
            catch (System.Exception error)
            {
                throw error;
            }
        }

        /// <summary>
        /// Effectue la vérification du certificat avec C# et OpenSSL 
        /// </summary>
        /// <param name="cheminOpenSSL"></param>
        /// <param name="certif"></param>
        /// <param name="nomRacine"></param>
        /// <param name="nomCRLEtInter"></param>
        /// <param name="cheminCRL"></param>
        /// <param name="nomCertif"></param>
        private void VerificationCertif(string cheminOpenSSL, X509Certificate2 certif, X509Crl crl, string nomRacine, string nomCRLEtInter, string cheminCRL, string nomCertif)
        {
            TraceSCOR.TraceCom("Vérification du certificat AMO ou AMC");
            try
            {
                // The managed check runs first, and OpenSSL is called only if it passes. When it
                // fails, cheminCertif stays empty and the constructor throws.
                if (Certificats.IsValid(certif, crl, nomCertif) == false)
                {
                    throw new ExceptionsSCOR(CodeErreurSCOR.ERR_CERTIF_INVALIDE);
                }
                else
                {
                    // The preparation step has to run before VerifyCertif, because it is given the
                    // root, the intermediate and the CRL path that the OpenSSL verification relies
                    // on.
                    OpenSSL.OpenSSL.VerifyPreparation(cheminOpenSSL, nomRacine, nomCRLEtInter, cheminCRL);

                    cheminCertif = OpenSSL.OpenSSL.VerifyCertif(cheminOpenSSL, nomCertif);
                }
            }
            catch (ExceptionsSCOR error)
            {
                throw error;
            }
            catch (System.Exception error)
            {
                throw error;
            }
        }
    }
}
