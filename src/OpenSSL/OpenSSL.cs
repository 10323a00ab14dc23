using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using LibSCOR.Certificats;
using LibSCOR.Trace_Exception;

namespace LibSCOR.OpenSSL
{
    /// <summary>
    /// Static wrapper that runs openssl.exe as a child process; every public method here writes,
    /// renames or reads files in the user's temporary folder, so calls that share that folder
    /// should not run at the same time.
    /// </summary>
    public static class OpenSSL
    {
        /// <summary>
        /// Methode permettant de recuperer le repertoire temporaire
        /// </summary>
        /// <returns> Le chemin du repertoire temporaire</returns>
        public static string FolderPath()
        {
            // Path.GetTempPath always ends with a separator; it is stripped because every caller
            // appends its own "\" before a file name.
            string res = Path.GetTempPath();

            if (res.EndsWith(@"\"))
                res = res.Remove(res.Length - 1);
            TraceSCOR.TraceCom("FolderPath renvoie : " + res);
            return res;
        }

        /// <summary>
        /// Methode permettant d'encapsuler un fichier dans une enveloppe CMS
        /// </summary>
        /// <param name="cheminOpenSSL">chemin d'accès à OpenSSL</param>
        /// <param name="fileIn">Nom du fichier à encapsuler</param>
        /// <param name="extension">Extension du fichier de sortie (p7m)</param>
        /// <param name="cheminCertif">Chemin du certificat Facturation</param>
        public static void MakeEnvelopCMS(string cheminOpenSSL, string fileIn, string extension, string cheminCertif)
        {
            TraceSCOR.TraceCom("Encapsule un fichier dans une enveloppe CMS");

            try
            {
                // The output file name is derived from fileIn, so fileIn with extension "p7m"
                // produces the same path with ".p7m" next to the input.
                AppelOpenSSL(cheminOpenSSL, MakeCmdCMS(fileIn, extension, cheminCertif));
            }
            catch (ExceptionsSCOR scor)
            {
                // Rethrowing with "throw scor" resets the stack trace to this line; the same
                // applies to every such catch in this file.
                throw scor;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Convertit un certificat au format .cer en format .pem
        /// </summary>
        /// <param name="adresse">Nom du certificat à convertir</param>
        /// <param name="cheminOpenSSL">chemin d'accès à OpenSSL</param>
        /// <returns>Le chemin du certificat extrait</returns>
        public static string CerToPem(string adresse, string cheminOpenSSL)
        {
            TraceSCOR.TraceCom(@"Convertit un certificat au format .cer vers le format .pem");
            string cheminCertif = "";
            try
            {
                // The extracted certificate is written to the temp folder, and the .pem is then
                // produced beside it with the same base name.
                string cheminTMP = FolderPath();
                TraceSCOR.TraceCom("cheminTMP final = " + cheminTMP);
                cheminCertif = Magasin.ExtraitCert(adresse, cheminTMP);
                TraceSCOR.TraceCom("cheminCertif = " + cheminCertif);

                // ExtraitCert returns null when no certificate in the store matches, so an unknown
                // name ends here rather than in OpenSSL.
                if (string.IsNullOrEmpty(cheminCertif))
                    throw new ExceptionsSCOR(CodeErreurSCOR.ERR_CHEMIN_CERTIF);

                AppelOpenSSL(cheminOpenSSL, MakeCmdCerToPem(cheminCertif));
            }
            catch (ExceptionsSCOR scor)
            {
                throw scor;
            }
            catch (Exception e)
            {
                throw e;
            }

            // Returns the path of the .cer file, not the .pem; callers derive the .pem path with
            // Path.ChangeExtension.
            return cheminCertif;
        }

        /// <summary>
        /// Appelle OpenSSL en ligne de commande
        /// </summary>
        /// <param name="chemin">chemin du répertoire contenant openssl.exe sur le poste de l'utilisateur</param>
        /// <param name="arguments">Les arguments à passer à OpenSSL</param>
        /// <returns>La sortie standard d'OpenSSL</returns>
        private static string AppelOpenSSL(string chemin, string arguments)
        {
            TraceSCOR.TraceCom("Appelle OpenSSL en ligne de commande");

            string toReturn = "";
            try
            {

                // The path is expected without a trailing separator, because "\openssl.exe" is
                // appended directly.
                string processExecutable = chemin + @"\openssl.exe";
                TraceSCOR.TraceCom(@"processExecutable : " + processExecutable);
                TraceSCOR.TraceCom(@"arguments : " + arguments);

                // A missing executable is reported as an unprocessed-file error rather than
                // letting Process.Start fail.
                if (!File.Exists(processExecutable))
                    throw new ExceptionsSCOR(CodeErreurSCOR.ERR_FICH_NON_TRAITE);

                Process proc = new Process();
                StringBuilder output = new StringBuilder();
                StringBuilder errput = new StringBuilder();

                proc.StartInfo.FileName = processExecutable;
                proc.StartInfo.Arguments = arguments;
                // UseShellExecute must be false for the output and error streams to be redirected.
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.RedirectStandardError = true;
                proc.StartInfo.CreateNoWindow = true;

                proc.OutputDataReceived += (sender, e) =>
                {
                    // Lines are appended without separators, so a multi-line output becomes a
                    // single concatenated string.
                    if (!String.IsNullOrEmpty(e.Data)) output.Append(e.Data);
                };
                proc.ErrorDataReceived += (sender, e) =>
                {
                    if (!String.IsNullOrEmpty(e.Data)) errput.Append(e.Data);
                };
                proc.Start();
                // Both streams are read asynchronously, so a long error output cannot fill its pipe
                // and block the child.
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();

                // Waits with no timeout, so a child process that never exits blocks the caller
                // indefinitely.
                proc.WaitForExit();

                TraceSCOR.TraceCom(@"output : " + output);
                TraceSCOR.TraceCom(@"errput: " + errput);

                // Hash commands depend on this returned text; with "-hash -noout" it is only the
                // hash value, because newlines are dropped.
                toReturn = output.ToString();

                // Any non-zero exit code becomes ERR_OPENSSL, whatever OpenSSL reported;
                // the error text is written only to the console.
                if (proc.ExitCode != 0)
                {
                    Console.WriteLine(errput);
                    throw new ExceptionsSCOR(CodeErreurSCOR.ERR_OPENSSL);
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

            return toReturn;
        }

        /// <summary>
        /// Génère les arguments pour transformer un certificat .cer en un certificat .pem
        /// </summary>
        /// <returns>les arguments nécessaire pour AppelOpenSSL</returns>
        private static string MakeCmdCerToPem(string cheminCert)
        {
            TraceSCOR.TraceCom(@"Construit la liste d'arguments à passer à OpenSSL pour la conversion d'un certificat .cer en un certificat .pem");

            // The output keeps the input's folder and base name, so converting C:\tmp\a.cer writes
            // C:\tmp\a.pem.
            string certifsorti = Path.ChangeExtension(cheminCert, "pem");

            return @"x509 -in """ + cheminCert + @""" -inform DER -out """ + certifsorti + @""" -outform pem";
        }

        /// <summary>
        /// Génère les arguments pour récupérer le hash d'un certificat d'autorité
        /// </summary>
        /// <returns>les arguments nécessaire pour AppelOpenSSL</returns>
        private static string MakeCmdCerHash(string cheminCert)
        {
            TraceSCOR.TraceCom(@"Obtient le hash d'un certficat d'autorité");

            return @"x509 -in """ + cheminCert + @""" -hash -noout";
        }

        /// <summary>
        /// Génère les arguments pour transformer une CRL .crl en une CRL .pem
        /// </summary>
        /// <returns>les arguments nécessaire pour AppelOpenSSL</returns>
        private static string MakeCmdCRLToPem(string cheminCRL)
        {
            TraceSCOR.TraceCom(@"Construit la liste d'arguments à passer à OpenSSL " +
                            "pour la conversion de la liste de révocation .crl en format .pem");

            // The output name is fixed, so each CRL conversion overwrites the previous CRL.pem in
            // the temp folder.
            string CRLsorti = FolderPath() + @"\CRL.pem";

            return @"crl -in """ + cheminCRL + @""" -inform DER -out """ + CRLsorti + @""" -outform pem";
        }

        /// <summary>
        /// Génère les arguments pour récupérer le hash de la CRL
        /// </summary>
        /// <returns>les arguments nécessaire pour AppelOpenSSL</returns>
        private static string MakeCmdCRLHash(string cheminCRL)
        {
            TraceSCOR.TraceCom(@"Obtient le hash d'une CRL");

            return @"crl -in """ + cheminCRL + @""" -hash -noout";
        }

        /// <summary>
        /// Génère les arguments pour vérifier le certificat par les certifcats d'autorité
        /// </summary>
        /// <returns>les arguments nécessaire pour AppelOpenSSL</returns>
        private static string MakeCmdVerifyAuthorityCertif(string cheminRepertoireCertificats, string cheminCertif)
        {
            TraceSCOR.TraceCom(@"Construit la liste d'arguments à passer à OpenSSL " +
                            "pour la vérification d'un certificat par les certificats d'autorité");

            // With -CApath, OpenSSL looks up CA files by subject hash names such as "<hash>.0",
            // which VerifyPreparation creates.
            return @"verify -CApath """ + cheminRepertoireCertificats + @""" """ + cheminCertif + @"""";
        }

        /// <summary>
        /// Génère les arguments pour vérifier le certificat par la CRL
        /// </summary>
        /// <returns>les arguments nécessaire pour AppelOpenSSL</returns>
        private static string MakeCmdVerifyCRLCertif(string cheminRepertoireCertificats, string cheminCertif)
        {
            TraceSCOR.TraceCom(@"Construit la liste d'arguments à passer à OpenSSL " +
                            "pour la vérification d'un certificat par la CRL");

            // -crl_check looks up the CRL in the same folder under "<hash>.r0"; it checks only the
            // leaf certificate against the CRL.
            return @"verify -CApath """ + cheminRepertoireCertificats + @""" -crl_check """ + cheminCertif + @"""";
        }

        /// <summary>
        /// Génère les arguments pour encapsuler un fichier dans un CMS
        /// </summary>
        /// <returns>les arguments nécessaire pour AppelOpenSSL</returns>
        private static string MakeCmdCMS(string fileIn, string extension, string cheminCertif)
        {
            TraceSCOR.TraceCom(@"Construit la liste des arguments à passer à OpenSSL " +
                            "pour l'encapsulation d'un fichier dans une enveloppe CMS");


            string fileOut = Path.ChangeExtension(fileIn, extension);
            // The recipient certificate must already be converted to .pem beside the .cer with the
            // same base name, for example by CerToPem.
            string cheminCertifPEM = Path.ChangeExtension(cheminCertif, "pem");

            // Arguments are assembled into one string with quoted paths; a path that contains a
            // double quote would break the command line.
            return @"cms -binary -encrypt -in """ + fileIn + @""" -out """ + fileOut + @""" -aes-128-cbc -outform DER """ +
                 cheminCertifPEM + @"""";
        }

        /// <summary>
        /// Génère les arguments pour recuperer le certif depuis un fichier
        /// </summary>
        /// <returns>les arguments nécessaire pour AppelOpenSSL</returns>
        private static string MakeCmdRecupPemFromFile(string cheminEmail, string cheminCertif, string cheminMsg)
        {
            TraceSCOR.TraceCom(@"Construit la liste d'arguments à passer à OpenSSL pour l'extraction d'un certificat");

            // The signer certificate is written to cheminCertif plus ".pem", so cheminCertif must
            // be given without an extension. -noverify skips checking the signer chain; only
            // extraction is done here.
            return @"smime -verify -in """ + cheminEmail + @""" -signer """ +
                  cheminCertif + @".pem"" -out """ + cheminMsg + @""" -noverify";
        }
        /// <summary>
        /// Extrait, depuis un flux SMTP, un certificat au format PEM (certificat et clef publique dans un même fichier)
        /// </summary>
        /// <param name="cheminOpenSSL">chemin d'accès à OpenSSL</param>
        /// <param name="cheminEmail">Le chemin du fichier du message signé</param>
        /// <param name="cheminCertif">Le chemin du fichier du certificat généré (sans l'extension .pem)</param>
        /// <param name="cheminMsg">Le chemin du fichier du message généré</param>
        public static void GetPemFromFile(string cheminOpenSSL, string cheminEmail, string cheminCertif, string cheminMsg)
        {
            TraceSCOR.TraceCom(@"Extrait, depuis un flux SMTP, un certificat au format PEM");

            try
            {
                AppelOpenSSL(cheminOpenSSL, MakeCmdRecupPemFromFile(cheminEmail, cheminCertif, cheminMsg));
            }
            catch (ExceptionsSCOR scor)
            {
                throw scor;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Vérifie un certificat par les certificats d'autorités racine et intermédiaire et par la CRL
        /// </summary>
        /// <param name="cheminOpenSSL">chemin d'accès à OpenSSL</param>
        /// <param name="nomCertif">nom du certificat dans le magasin</param>
        /// <returns>le chemin du certificat extrait si la vérification s'est bien déroulée, une exception sinon</returns>
        public static string VerifyCertif(string cheminOpenSSL, string nomCertif)
        {
            TraceSCOR.TraceCom(@"Vérifie un certificat par les certificats d'autorités racine et intermédiaire et par la CRL");
            string cheminCertif = "";

            try
            {
                string cheminTMP = FolderPath();
                TraceSCOR.TraceCom("cheminTMP = " + cheminTMP);
                // Requires VerifyPreparation to have run beforehand, so the CA and CRL hash files
                // are already in this same temp folder.
                cheminCertif = Magasin.ExtraitCert(nomCertif, cheminTMP);

                if (String.IsNullOrEmpty(cheminCertif))
                    throw new ExceptionsSCOR(CodeErreurSCOR.ERR_CHEMIN_CERTIF);

                AppelOpenSSL(cheminOpenSSL, MakeCmdCerToPem(cheminCertif));
                string cheminCertifPEM = Path.ChangeExtension(cheminCertif, "pem");

                TraceSCOR.TraceCom(@"MakeCmdVerifyAuthorityCertif");
                string messageVerification = AppelOpenSSL(cheminOpenSSL, MakeCmdVerifyAuthorityCertif(cheminTMP, cheminCertifPEM));
                TraceSCOR.TraceCom(@"messageVerification = " + messageVerification);

                // Success is the ": OK" that ends standard output ("chemin: OK"); a non-zero exit has
                // already thrown in AppelOpenSSL.
                if (!messageVerification.EndsWith(": OK"))
                    throw new ExceptionsSCOR(CodeErreurSCOR.ERR_VERIF_CERTIF_AUTORITE);

                TraceSCOR.TraceCom(@"MakeCmdVerifyCRLCertif");
                // The CRL check runs second, so a chain failure is always reported as the
                // authority error rather than the revocation error.
                messageVerification = AppelOpenSSL(cheminOpenSSL, MakeCmdVerifyCRLCertif(cheminTMP, cheminCertifPEM));
                TraceSCOR.TraceCom(@"messageVerification = " + messageVerification);

                if (!messageVerification.EndsWith(": OK"))
                    throw new ExceptionsSCOR(CodeErreurSCOR.ERR_VERIF_CERTIF_REX);

            }
            catch (ExceptionsSCOR scor)
            {
                throw scor;
            }
            catch (Exception e)
            {
                throw e;
            }
            // The returned path is the extracted .cer; the .pem stays in the temp folder.
            return cheminCertif;
        }

        /// <summary>
        /// Génération des certificats AC utilisés par OpenSSL pour la vérification de certificat par son hash
        /// </summary>
        /// <param name="cheminOpenSSL">chemin d'accès à OpenSSL</param>
        /// <param name="nomCertificatRacine">Nom du certificat racine dans le magasin</param>
        /// <param name="nomCertificatInter">Nom du certificat intermédiaire dans le magasin</param>
        /// <param name="cheminCRL">Chemin de la CRL</param>
        public static void VerifyPreparation(string cheminOpenSSL, string nomCertificatRacine,
                                             string nomCertificatInter, string cheminCRL)
        {
            TraceSCOR.TraceCom(@"Prépare la vérification du certificat par les certificats d'autorités racine et intermédiaire et par la CRL");

            try
            {
                // Everything is written to the temp folder because VerifyCertif uses that folder
                // as -CApath.
                string cheminTMP = FolderPath();
                TraceSCOR.TraceCom("cheminTMP = " + cheminTMP);

                string cheminCertificatRacine = Magasin.ExtraitCert(nomCertificatRacine, cheminTMP);
                string cheminCertificatInter = Magasin.ExtraitCert(nomCertificatInter, cheminTMP);

                if (String.IsNullOrEmpty(cheminCertificatRacine) || String.IsNullOrEmpty(cheminCertificatInter))
                    throw new ExceptionsSCOR(CodeErreurSCOR.ERR_CHEMIN_CERTIF);

                // cheminCRL must point to a DER-encoded CRL file, because the conversion is called
                // with -inform DER.
                if (String.IsNullOrEmpty(cheminCRL))
                    throw new ExceptionsSCOR(CodeErreurSCOR.ERR_CHEMIN_CRL);

                // The PEM files must exist before hashing, since the hash commands read the .pem
                // paths derived below.
                AppelOpenSSL(cheminOpenSSL, MakeCmdCerToPem(cheminCertificatRacine));
                AppelOpenSSL(cheminOpenSSL, MakeCmdCerToPem(cheminCertificatInter));
                AppelOpenSSL(cheminOpenSSL, MakeCmdCRLToPem(cheminCRL));
                // The DER .cer files are no longer needed once the .pem copies exist.
                File.Delete(cheminCertificatRacine);
                File.Delete(cheminCertificatInter);

                string cheminCertificatRacinePEM = Path.ChangeExtension(cheminCertificatRacine, "pem");
                string cheminCertificatInterPEM = Path.ChangeExtension(cheminCertificatInter, "pem");
                // Must match the fixed output name used in MakeCmdCRLToPem.
                string cheminCRLPEM = cheminTMP + @"\CRL.pem";

                TraceSCOR.TraceCom("cheminCertificatRacinePEM = " + cheminCertificatRacinePEM);
                TraceSCOR.TraceCom("cheminCertificatInterPEM = " + cheminCertificatInterPEM);
                TraceSCOR.TraceCom("cheminCRLPEM = " + cheminCRLPEM);

                string certificatRacineHash = AppelOpenSSL(cheminOpenSSL, MakeCmdCerHash(cheminCertificatRacinePEM));
                string certificatInterHash = AppelOpenSSL(cheminOpenSSL, MakeCmdCerHash(cheminCertificatInterPEM));
                string crlHash = AppelOpenSSL(cheminOpenSSL, MakeCmdCRLHash(cheminCRLPEM));

                TraceSCOR.TraceCom("certificatRacineHash = " + certificatRacineHash);
                TraceSCOR.TraceCom("certificatInterHash = " + certificatInterHash);
                TraceSCOR.TraceCom("crlHash = " + crlHash);

                // The names follow OpenSSL's hashed-directory convention: "<hash>.0" for a
                // certificate and "<hash>.r0" for a CRL. Suffix 0 assumes no two CAs share a hash.
                string cheminCertificatRacineHash = cheminTMP + @"\" + certificatRacineHash + ".0";
                string cheminCertificatInterHash = cheminTMP + @"\" + certificatInterHash + ".0";
                string cheminCRLHash = cheminTMP + @"\" + crlHash + ".r0";

                TraceSCOR.TraceCom("cheminCertificatRacineHash = " + cheminCertificatRacineHash);
                TraceSCOR.TraceCom("cheminCertificatInterHash = " + cheminCertificatInterHash);
                TraceSCOR.TraceCom("cheminCRLHash = " + cheminCRLHash);

                // File.Move fails if the target exists, so older hash files from earlier runs are
                // deleted first; File.Delete does nothing when the file is absent.
                File.Delete(cheminCertificatRacineHash);
                File.Delete(cheminCertificatInterHash);
                File.Delete(cheminCRLHash);

                // Moving rather than copying leaves only the hash-named files, which is the form
                // -CApath looks up.
                File.Move(cheminCertificatRacinePEM, cheminCertificatRacineHash);
                File.Move(cheminCertificatInterPEM, cheminCertificatInterHash);
                File.Move(cheminCRLPEM, cheminCRLHash);
            }
            catch (ExceptionsSCOR scor)
            {
                throw scor;
            }
            catch (Exception e)
            {
                throw e;
            }
        }



        /// <summary>
        /// Convertit un certificat au format PEM en un certificat au format CER (DER)
        /// </summary>
        /// <param name="cheminOpenSSL">chemin d'accès à OpenSSL</param>
        /// <param name="cheminCertif">Chemin vers le certificat .pem</param>
        public static void PemToCer(string cheminOpenSSL, string cheminCertif)
        {
            TraceSCOR.TraceCom(@"Convertit un certificat au format .pem vers le format .cer.");

            try
            {
                AppelOpenSSL(cheminOpenSSL, MakeCmdPemToCer(cheminCertif));
            }
            catch (ExceptionsSCOR scor)
            {
                throw scor;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Génère les arguments pour transformer un certificat .pem en un certificat .cer
        /// </summary>
        /// <returns>les arguments nécessaire pour AppelOpenSSL</returns>
        private static string MakeCmdPemToCer(string cheminCertif)
        {
            TraceSCOR.TraceCom(@"Construit la liste d'arguments à passer à OpenSSL " +
                            "pour le passage d'un certificat .pem vers un certificat .cer");

            // Writes the DER file beside the input, for example a.pem becomes a.cer.
            string cheminCertifsortie = Path.ChangeExtension(cheminCertif, "cer");

            return @"x509 -outform DER -in """ + cheminCertif + @""" -out """ + cheminCertifsortie + @"""";
        }
    }
}
