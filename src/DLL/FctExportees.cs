/*
 * Exposes the library as flat functions that report failures as a CodeErreurSCOR return value
 * instead of throwing. Each body runs inside a try; an ExceptionsSCOR becomes its own CodeErreur,
 * and any other exception becomes ERR_INCONNUE, or ERR_MEMOIRE for entity allocation and release.
 * The certificate and encryption functions also trace their entry, arguments and exit. One group
 * maintains the certificate store: it adds a certificate from a .cer file, a mail file or a PEM
 * file, deletes one, or refreshes one from LDAP. Another group encrypts a numbered list of files
 * into CMS envelopes through OpenSSL, with or without prior certificate checks. The rest create,
 * free and query Entite property bags, which also carry the parameters of the encryption calls,
 * and copy text results into caller-supplied buffers.
 */
using LibSCOR.Certificats;
using LibSCOR.LDAP;
using LibSCOR.OpenSSL;
using LibSCOR.Tools;
using LibSCOR.Trace_Exception;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace LibSCOR.DLL
{
    public static class FctExportees
    {
        public static CodeErreurSCOR SCOR_AjouterX509(string cheminDossierX509, string nomCertif)
        {
            try
            {
                TraceSCOR.TraceFct("SCOR_AjouterX509", true);
                TraceSCOR.TraceFctArg(true, cheminDossierX509, nomCertif);
                TraceSCOR.TraceCom("Début de l'ajout d'un nouveau certificat dans le magasin");
                // The path is built as folder, backslash, name and ".cer"; for "C:\certs" and "x"
                // the file read is "C:\certs\x.cer".
                X509Certificate2 nvCertif = new X509Certificate2(cheminDossierX509 + "\\" + nomCertif + ".cer");
                // Runs before AddToStore so the new certificate takes the place of whatever is
                // stored under the same name.
                Magasin.DeleteFromStoreWithName(nomCertif);
                Magasin.AddToStore(nvCertif);
                TraceSCOR.TraceCom("Fin de l'ajout d'un nouveau certificat dans le magasin");
                TraceSCOR.TraceFct("SCOR_AjouterX509", false);
            }
            catch (ExceptionsSCOR ex)
            {
                TraceSCOR.TraceExc(ex);
                return ex.CodeErreur;
            }
            catch (Exception ex)
            {
                TraceSCOR.TraceExc(ex);
                return CodeErreurSCOR.ERR_INCONNUE;
            }
            return CodeErreurSCOR.SUCCES;
        }

        /// <summary>
        /// Extracts a certificate from a mail file with OpenSSL and stores it under nomCertif. It
        /// also returns the message text in bufMsg, bounded by tailleBuf.
        /// </summary>
        public static CodeErreurSCOR SCOR_AjouterX509DepuisFichier(string cheminOpenSSL, string nomCertif, string cheminEmail, IntPtr bufMsg, int tailleBuf)
        {
            try
            {
            TraceSCOR.TraceFct("SCOR_AjouterX509DepuisFichier", true);
                TraceSCOR.TraceFctArg(true, cheminOpenSSL, nomCertif, cheminEmail, bufMsg, tailleBuf);
                TraceSCOR.TraceCom("Début de l'ajout d'un nouveau certificat dans le magasin depuis un fichier SMTP");
                // The buffer is emptied first, so the caller reads an empty string if a later step
                // throws or the message yields no MIME text.
                Utils.CopyStringToPtr("", bufMsg, tailleBuf);
                // Every intermediate file lives under the OpenSSL temporary folder. Each is
                // removed once its next form exists: the .pem after conversion, the .cer after
                // loading, and the message file after parsing.
                string tempFolder = OpenSSL.OpenSSL.FolderPath();
                string cheminCertif = tempFolder + nomCertif;
                string cheminMsg = tempFolder + "msg.txt";
                TraceSCOR.TraceCom("cheminCertif = " + cheminCertif);
                TraceSCOR.TraceCom("cheminMsg = " + cheminMsg);
                // Expected to write the certificate to cheminCertif + ".pem", the path PemToCer
                // reads next, and the message body to cheminMsg.
                OpenSSL.OpenSSL.GetPemFromFile(cheminOpenSSL, cheminEmail, cheminCertif, cheminMsg);
                // Produces cheminCertif + ".cer", which the X509Certificate2 constructor below
                // loads.
                OpenSSL.OpenSSL.PemToCer(cheminOpenSSL, cheminCertif + ".pem");
                File.Delete(cheminCertif + ".pem");
                X509Certificate2 nvCertif = new X509Certificate2(cheminCertif + ".cer");
                Magasin.DeleteFromStoreWithName(nomCertif);
                Magasin.AddToStore(nvCertif);
                File.Delete(cheminCertif + ".cer");
                // Only a non-empty result overwrites the emptied buffer.
                string mime = Utils.ParseMime(cheminMsg);
                if(!string.IsNullOrEmpty(mime))
                {
                    Utils.CopyStringToPtr(mime, bufMsg, tailleBuf);
                }
                File.Delete(cheminMsg);
                TraceSCOR.TraceCom("Fin de l'ajout d'un nouveau certificat dans le magasin depuis un fichier SMTP");
                TraceSCOR.TraceFct("SCOR_AjouterX509DepuisFichier", false);
            }
            catch (ExceptionsSCOR ex)
            {
                TraceSCOR.TraceExc(ex);
                return ex.CodeErreur;
            }
            catch (Exception ex)
            {
                TraceSCOR.TraceExc(ex);
                return CodeErreurSCOR.ERR_INCONNUE;
            }
            return CodeErreurSCOR.SUCCES;
        }

        /// <summary>
        /// Converts the PEM file in cheminDossierX509 to a .cer through OpenSSL and stores it under
        /// nomCertif. The work is done on a temporary copy, so the source PEM file is only read.
        /// </summary>
        public static CodeErreurSCOR SCOR_AjouterX509Pem(string cheminOpenSSL, string cheminDossierX509, string nomCertif)
        {
            try
            {
                TraceSCOR.TraceFct("SCOR_AjouterX509Pem", true);
                TraceSCOR.TraceFctArg(true, cheminOpenSSL, cheminDossierX509, nomCertif);
                TraceSCOR.TraceCom("Début de l'ajout d'un nouveau certificat dans le magasin");
                string tempFolder = OpenSSL.OpenSSL.FolderPath();
                string cheminCertif = cheminDossierX509 + @"\" + nomCertif;
                string cheminCertifTMP = tempFolder + @"\" + nomCertif;
                TraceSCOR.TraceCom("cheminCertif = " + cheminCertif);
                TraceSCOR.TraceCom("cheminCertifTMP = " + cheminCertifTMP);
                // Overwrite is enabled so that a copy left in the temporary folder by an earlier
                // call does not make File.Copy throw.
                System.IO.File.Copy(cheminCertif + ".pem", cheminCertifTMP + ".pem", true);
                OpenSSL.OpenSSL.PemToCer(cheminOpenSSL, cheminCertifTMP + ".pem");
                File.Delete(cheminCertifTMP + ".pem");
                X509Certificate2 nvCertif = new X509Certificate2(cheminCertifTMP + ".cer");
                Magasin.DeleteFromStoreWithName(nomCertif);
                Magasin.AddToStore(nvCertif);
                File.Delete(cheminCertifTMP + ".cer");
                TraceSCOR.TraceCom("Fin de l'ajout d'un nouveau certificat dans le magasin");
                TraceSCOR.TraceFct("SCOR_AjouterX509Pem", false);
            }
            catch (ExceptionsSCOR ex)
            {
                TraceSCOR.TraceExc(ex);
                return ex.CodeErreur;
            }
            catch (Exception ex)
            {
                TraceSCOR.TraceExc(ex);
                return CodeErreurSCOR.ERR_INCONNUE;
            }
            return CodeErreurSCOR.SUCCES;
        }

        /// <summary>
        /// Encrypts each listed file for the certificate named by "email_amo", after GestionSCOR
        /// has refreshed and validated that certificate. EntAdresses supplies "ldap_amo",
        /// "crl_amo", "email_amo" and "chemin_openssl". EntFichiers supplies "nb", "fichier1" to
        /// "fichierN" and an optional "extension".
        /// </summary>
        public static CodeErreurSCOR SCOR_Chiffrer(Entite EntAdresses, Entite EntFichiers)
        {
            try
            {
                TraceSCOR.TraceFct("SCOR_Chiffrer", true);
                TraceSCOR.TraceFctArg(true, EntAdresses, EntFichiers);
                TraceSCOR.TraceCom("Début du chiffrement du SCOR");
                // The instance is discarded and kept only for its side effects; a throw here
                // returns an error code before any file is encrypted.
                new GestionSCOR(EntAdresses.GetProp<string>("ldap_amo"),
                                    EntAdresses.GetProp<string>("crl_amo"),
                                    EntAdresses.GetProp<string>("email_amo"));
                // CerToPem receives the certificate name and the OpenSSL path, and returns the
                // certificate path passed to every MakeEnvelopCMS call. The .pem file with the
                // same base name is deleted after the loop.
                string cheminCertif = OpenSSL.OpenSSL.CerToPem(EntAdresses.GetProp<string>("email_amo"), EntAdresses.GetProp<string>("chemin_openssl"));
                File.Delete(cheminCertif);
                // Keys are 1-based and the bound is reread on each pass. With "nb" = 3 the files
                // are "fichier1", "fichier2" and "fichier3"; a value of 0 encrypts nothing.
                for (int i = 1; i <= EntFichiers.GetProp<short>("nb"); ++i)
                {
                    // ".pkcs7" is passed as the default value for the "extension" entry.
                    OpenSSL.OpenSSL.MakeEnvelopCMS(EntAdresses.GetProp<string>("chemin_openssl"),
                                                    EntFichiers.GetProp<string>("fichier" + Convert.ToString(i)),
                                                    EntFichiers.GetProp<string>("extension", ".pkcs7"),
                                                    cheminCertif);
                }
                File.Delete(Path.ChangeExtension(cheminCertif, "pem"));
                TraceSCOR.TraceCom("Fin du chiffrement du SCOR");
                TraceSCOR.TraceFct("SCOR_Chiffrer", false);
            }
            catch (ExceptionsSCOR ex)
            {
                TraceSCOR.TraceExc(ex);
                return ex.CodeErreur;
            }
            catch (Exception ex)
            {
                TraceSCOR.TraceExc(ex);
                return CodeErreurSCOR.ERR_INCONNUE;
            }
            return CodeErreurSCOR.SUCCES;
        }

        /// <summary>
        /// Follows the same sequence as SCOR_Chiffrer but skips GestionSCOR. The certificate named
        /// by "email_amo" is therefore used without the LDAP refresh, expiry, revocation or
        /// validity checks.
        /// </summary>
        public static CodeErreurSCOR SCOR_ChiffrerSansVerifierX509(Entite EntAdresses, Entite EntFichiers)
        {
            try
            {
                TraceSCOR.TraceFct("SCOR_ChiffrerSansVerifierX509", true);
            TraceSCOR.TraceFctArg(true, EntAdresses, EntFichiers);
                TraceSCOR.TraceCom("Début du chiffrement du SCOR sans vérification");
                string cheminCertif = OpenSSL.OpenSSL.CerToPem(EntAdresses.GetProp<string>("email_amo"), EntAdresses.GetProp<string>("chemin_openssl"));
                File.Delete(cheminCertif);
                for (int i = 1; i <= EntFichiers.GetProp<short>("nb"); ++i)
                {
                    OpenSSL.OpenSSL.MakeEnvelopCMS(EntAdresses.GetProp<string>("chemin_openssl"),
                                                    EntFichiers.GetProp<string>("fichier" + Convert.ToString(i)),
                                                    EntFichiers.GetProp<string>("extension", ".pkcs7"),
                                                    cheminCertif);
                }
                File.Delete(Path.ChangeExtension(cheminCertif, "pem"));
                TraceSCOR.TraceCom("Fin du chiffrement du SCOR sans vérification");
                TraceSCOR.TraceFct("SCOR_ChiffrerSansVerifierX509", false);
            }
            catch (ExceptionsSCOR ex)
            {
                TraceSCOR.TraceExc(ex);
                return ex.CodeErreur;
            }
            catch (Exception ex)
            {
                TraceSCOR.TraceExc(ex);
                return CodeErreurSCOR.ERR_INCONNUE;
            }
            return CodeErreurSCOR.SUCCES;
        }

        public static CodeErreurSCOR SCOR_SupprimerX509(string nomCertif)
        {
            try
            {
                TraceSCOR.TraceFct("SCOR_SupprimerX509", true);
                TraceSCOR.TraceFctArg(true, nomCertif);
                TraceSCOR.TraceCom("Début de la suppression d'un certificat du magasin");
                Magasin.DeleteFromStoreWithName(nomCertif);
                TraceSCOR.TraceCom("Fin de la suppression d'un certificat du magasin");
                TraceSCOR.TraceFct("SCOR_SupprimerX509", false);
            }
            catch (ExceptionsSCOR ex)
            {
                TraceSCOR.TraceExc(ex);
                return ex.CodeErreur;
            }
            catch (Exception ex)
            {
                TraceSCOR.TraceExc(ex);
                return CodeErreurSCOR.ERR_INCONNUE;
            }
            return CodeErreurSCOR.SUCCES;
        }

        /// <summary>
        /// Encrypts the listed files like SCOR_Chiffrer, but the certificate comes from GestionNIR.
        /// GestionNIR is built from the "ldap", "crl_et_inter", "racine" and "chemin_openssl"
        /// entries, and the certificate path comes from GetCheminCertif.
        /// </summary>
        public static CodeErreurSCOR NIR_Chiffrer(Entite EntAdresses, Entite EntFichiers)
        {
            try
            {

                TraceSCOR.TraceFct("NIR_Chiffrer", true);
                TraceSCOR.TraceFctArg(true, EntAdresses, EntFichiers);
                TraceSCOR.TraceCom("Début du chiffrement du NIR");
                GestionNIR gestionNir = new GestionNIR(EntAdresses.GetProp<string>("ldap"),
                                                       EntAdresses.GetProp<string>("crl_et_inter"),
                                                       EntAdresses.GetProp<string>("racine"),
                                                       EntAdresses.GetProp<string>("chemin_openssl"));
                string cheminCertif = gestionNir.GetCheminCertif();
                File.Delete(cheminCertif);
                for (int i = 1; i <= EntFichiers.GetProp<short>("nb"); ++i)
                {
                    OpenSSL.OpenSSL.MakeEnvelopCMS(EntAdresses.GetProp<string>("chemin_openssl"),
                                                    EntFichiers.GetProp<string>("fichier" + Convert.ToString(i)),
                                                    EntFichiers.GetProp<string>("extension", ".pkcs7"),
                                                    cheminCertif);
                }
                File.Delete(Path.ChangeExtension(cheminCertif, "pem"));
                TraceSCOR.TraceCom("Fin du chiffrement du NIR");
                TraceSCOR.TraceFct("NIR_Chiffrer", false);
            }
            catch (ExceptionsSCOR ex)
            {
                TraceSCOR.TraceExc(ex);
                return ex.CodeErreur;
            }
            catch (Exception ex)
            {
                TraceSCOR.TraceExc(ex);
                return CodeErreurSCOR.ERR_INCONNUE;
            }
            return CodeErreurSCOR.SUCCES;
        }

        /// <summary>
        /// Skips GestionNIR and converts the certificate named by the "email" entry directly, not
        /// "email_amo", so no LDAP or CRL step runs.
        /// </summary>
        public static CodeErreurSCOR NIR_ChiffrerSansVerifierX509(Entite EntAdresses, Entite EntFichiers)
        {
            try
            {
                TraceSCOR.TraceFct("NIR_ChiffrerSansVerifierX509", true);
                TraceSCOR.TraceFctArg(true, EntAdresses, EntFichiers);
                TraceSCOR.TraceCom("Début du chiffrement du NIR sans vérification");
                string cheminCertif = OpenSSL.OpenSSL.CerToPem(EntAdresses.GetProp<string>("email"), EntAdresses.GetProp<string>("chemin_openssl"));
                File.Delete(cheminCertif);
                for (int i = 1; i <= EntFichiers.GetProp<short>("nb"); ++i)
                {
                    OpenSSL.OpenSSL.MakeEnvelopCMS(EntAdresses.GetProp<string>("chemin_openssl"),
                                                    EntFichiers.GetProp<string>("fichier" + Convert.ToString(i)),
                                                    EntFichiers.GetProp<string>("extension", ".pkcs7"),
                                                    cheminCertif);
                }
                File.Delete(Path.ChangeExtension(cheminCertif, "pem"));
                TraceSCOR.TraceCom("Fin du chiffrement du NIR sans vérification");
                TraceSCOR.TraceFct("NIR_ChiffrerSansVerifierX509", false);
            }
            catch (ExceptionsSCOR ex)
            {
                TraceSCOR.TraceExc(ex);
                return ex.CodeErreur;
            }
            catch (Exception ex)
            {
                TraceSCOR.TraceExc(ex);
                return CodeErreurSCOR.ERR_INCONNUE;
            }
            return CodeErreurSCOR.SUCCES;


        }

        /// <summary>
        /// adresseCertif is the store name being replaced; adresseLDAPCertif is the LDAP source of
        /// the new certificate.
        /// </summary>
        public static CodeErreurSCOR NIR_MettreAJourX509(string adresseCertif, string adresseLDAPCertif)
        {
            try
            {
                TraceSCOR.TraceFct("NIR_MettreAJourX509", true);
                TraceSCOR.TraceFctArg(true, adresseCertif, adresseLDAPCertif);
                TraceSCOR.TraceCom("Début de la mise à jour du certificat AMO ou AMC");
                // Fetched before anything is deleted, so a fetch that throws leaves the existing
                // store entry untouched.
                X509Certificate2 nvCertif = LDAP.LDAP.GetCertif(adresseLDAPCertif);
                Magasin.DeleteFromStoreWithName(adresseCertif);
                Magasin.AddToStore(nvCertif);
                TraceSCOR.TraceCom("Fin de la mise à jour du certificat AMO ou AMC");
                TraceSCOR.TraceFct("NIR_MettreAJourX509", false);
            }
            catch (ExceptionsSCOR ex)
            {
                TraceSCOR.TraceExc(ex);
                return ex.CodeErreur;
            }
            catch (Exception ex)
            {
                TraceSCOR.TraceExc(ex);
                return CodeErreurSCOR.ERR_INCONNUE;
            }
            return CodeErreurSCOR.SUCCES;
        }

        /// <summary>
        /// handle is set to null before the try so the out parameter is defined when allocation
        /// fails; any exception is reported as ERR_MEMOIRE.
        /// </summary>
        public static CodeErreurSCOR SCOR_AllouerEntite(out Entite handle)
        {
            handle = null;
            try
            {
                handle = new Entite();
            }
            catch (Exception ex)
            {
                TraceSCOR.TraceExc(ex);
                return CodeErreurSCOR.ERR_MEMOIRE;
            }
            return CodeErreurSCOR.SUCCES;
        }

        /// <summary>
        /// recursif is forwarded to Entite.LibererEntite. Exceptions other than ExceptionsSCOR are
        /// reported as ERR_MEMOIRE rather than ERR_INCONNUE.
        /// </summary>
        public static CodeErreurSCOR SCOR_LibererEntite(Entite handle, bool recursif)
        {
            try
            {
                Entite.LibererEntite(handle, recursif);
            }
            catch (ExceptionsSCOR ex)
            {
                TraceSCOR.TraceExc(ex);
                return ex.CodeErreur;
            }
            catch (Exception ex)
            {
                TraceSCOR.TraceExc(ex);
                return CodeErreurSCOR.ERR_MEMOIRE;
            }
            return CodeErreurSCOR.SUCCES;
        }

        /// <summary>
        /// tailleBuf is both input and output: on entry it is the capacity of buf, and on return it
        /// is the length the text needs including its terminating '\0'. For a three-character dump
        /// the caller gets 4, whatever capacity it passed, and can call again with a larger buffer.
        /// Exceptions are not traced here.
        /// </summary>
        public static CodeErreurSCOR SCOR_DumpEntite(Entite handle, IntPtr buf, ref int tailleBuf)
        {
            try
            {
                string s = handle.ToStringMinimum();
                string tmp = s + '\0';
                // The capacity is saved before tailleBuf is overwritten, because the copy must be
                // bounded by the caller's real buffer size.
                int tailleMaxAct = tailleBuf;
                tailleBuf = tmp.Length;
                Utils.CopyStringToPtr(s, buf, tailleMaxAct);
            }
            catch (ExceptionsSCOR ex)
            {
                return ex.CodeErreur;
            }
            catch (Exception)
            {
                return CodeErreurSCOR.ERR_INCONNUE;
            }
            return CodeErreurSCOR.SUCCES;
        }

        /// <summary>
        /// Uses the same length protocol as SCOR_DumpEntite, applied to the property list, and
        /// traces its exceptions.
        /// </summary>
        public static CodeErreurSCOR SCOR_LstProp(Entite handle, IntPtr buf, ref int tailleBuf)
        {
            try
            {
                string s = handle.ListeProprietes;
                string tmp = s + '\0';
                int tailleMaxAct = tailleBuf;
                tailleBuf = tmp.Length;
                Utils.CopyStringToPtr(s, buf, tailleMaxAct);
            }
            catch (ExceptionsSCOR ex)
            {
                TraceSCOR.TraceExc(ex);
                return ex.CodeErreur;
            }
            catch (Exception ex)
            {
                TraceSCOR.TraceExc(ex);
                return CodeErreurSCOR.ERR_INCONNUE;
            }
            return CodeErreurSCOR.SUCCES;
        }

        /// <summary>
        /// The buffer is emptied first, so a key whose value reads as null leaves an empty string
        /// and still returns SUCCES.
        /// </summary>
        public static CodeErreurSCOR SCOR_GetProp(Entite handle, string cle, IntPtr buf, int tailleBuf)
        {
            try
            {
                Utils.CopyStringToPtr("", buf, tailleBuf);
                string val = handle.GetProp<string>(cle);
                if (val != null)
                {
                    Utils.CopyStringToPtr(val, buf, tailleBuf);
                }
            }
            catch (ExceptionsSCOR ex)
            {
                TraceSCOR.TraceExc(ex);
                return ex.CodeErreur;
            }
            catch (Exception ex)
            {
                TraceSCOR.TraceExc(ex);
                return CodeErreurSCOR.ERR_INCONNUE;
            }
            return CodeErreurSCOR.SUCCES;
        }

        /// <summary>
        /// Works like SCOR_GetProp, with defaut passed to GetProp as the value to use when the key
        /// gives none.
        /// </summary>
        public static CodeErreurSCOR SCOR_GetPropDefaut(Entite handle, string cle, IntPtr buf, int tailleBuf, string defaut)
        {
            try
            {
                Utils.CopyStringToPtr("", buf, tailleBuf);
                string val = handle.GetProp<string>(cle, defaut);
                if (val != null)
                {
                    Utils.CopyStringToPtr(val, buf, tailleBuf);
                }
            }
            catch (ExceptionsSCOR ex)
            {
                TraceSCOR.TraceExc(ex);
                return ex.CodeErreur;
            }
            catch (Exception ex)
            {
                TraceSCOR.TraceExc(ex);
                return CodeErreurSCOR.ERR_INCONNUE;
            }
            return CodeErreurSCOR.SUCCES;
        }

        /// <summary>
        /// estUnHandle is cleared before the try so it stays false whenever an exception occurs.
        /// </summary>
        public static CodeErreurSCOR SCOR_GetPropHandle(Entite handle, string cle, IntPtr buf, int tailleBuf, out bool estUnHandle)
        {
            estUnHandle = false;
            try
            {
                Utils.CopyStringToPtr("", buf, tailleBuf);
                string val = handle.GetProp<string>(cle);
                // The raw value is tested separately because the string read above cannot show
                // whether the stored object is an Entite.
                estUnHandle = handle.GetProp(cle) is Entite;
                if (val != null)
                {
                    Utils.CopyStringToPtr(val, buf, tailleBuf);
                }
            }
            catch (ExceptionsSCOR ex)
            {
                TraceSCOR.TraceExc(ex);
                return ex.CodeErreur;
            }
            catch (Exception ex)
            {
                TraceSCOR.TraceExc(ex);
                return CodeErreurSCOR.ERR_INCONNUE;
            }
            return CodeErreurSCOR.SUCCES;
        }

        /// <summary>
        /// Stores a string value; SCOR_SetPropHandle stores an Entite under the same SetProp, and
        /// SCOR_GetPropHandle later tells the two apart.
        /// </summary>
        public static CodeErreurSCOR SCOR_SetProp(Entite handle, string cle, string val)
        {
            try
            {
                handle.SetProp(cle, val);
            }
            catch (ExceptionsSCOR ex)
            {
                TraceSCOR.TraceExc(ex);
                return ex.CodeErreur;
            }
            catch (Exception ex)
            {
                TraceSCOR.TraceExc(ex);
                return CodeErreurSCOR.ERR_INCONNUE;
            }
            return CodeErreurSCOR.SUCCES;
        }

        /// <summary>
        /// Stores an Entite as the value, which makes SCOR_GetPropHandle report estUnHandle as true
        /// for this key.
        /// </summary>
        public static CodeErreurSCOR SCOR_SetPropHandle(Entite handle, string cle, Entite val)
        {
            try
            {
                handle.SetProp(cle, val);
            }
            catch (ExceptionsSCOR ex)
            {
                TraceSCOR.TraceExc(ex);
                return ex.CodeErreur;
            }
            catch (Exception ex)
            {
                TraceSCOR.TraceExc(ex);
                return CodeErreurSCOR.ERR_INCONNUE;
            }
            return CodeErreurSCOR.SUCCES;
        }

        public static CodeErreurSCOR SCOR_GetVersionDLL(IntPtr buf, int tailleBuf)
        {
            try
            {
                // The buffer is cleared before copying so it holds an empty string if
                // GetVersionDLL throws.
                Utils.CopyStringToPtr("", buf, tailleBuf);
                Utils.CopyStringToPtr(VersionDLL.GetVersionDLL(), buf, tailleBuf);
            }
            catch (ExceptionsSCOR ex)
            {
                TraceSCOR.TraceExc(ex);
                return ex.CodeErreur;
            }
            catch (Exception ex)
            {
                TraceSCOR.TraceExc(ex);
                return CodeErreurSCOR.ERR_INCONNUE;
            }
            return CodeErreurSCOR.SUCCES;
        }

        /// <summary>
        /// The short is cast directly to CodeErreurSCOR, and the text comes from
        /// ExceptionsSCOR.GetLibelle. Like SCOR_DumpEntite, this function does not trace its
        /// exceptions.
        /// </summary>
        public static CodeErreurSCOR SCOR_GetLibelleErreur(short code, IntPtr buf, int tailleBuf)
        {
            try
            {
                Utils.CopyStringToPtr("", buf, tailleBuf);
                Utils.CopyStringToPtr(ExceptionsSCOR.GetLibelle((CodeErreurSCOR)code), buf, tailleBuf);
            }
            catch (ExceptionsSCOR ex)
            {
                return ex.CodeErreur;
            }
            catch (Exception)
            {
                return CodeErreurSCOR.ERR_INCONNUE;
            }
            return CodeErreurSCOR.SUCCES;
        }


    }

}
