/*
 * Integration tests that run the library's certificate store, LDAP and openssl jobs against a
 * directory served on localhost and a PKI folder of .cer, .pem and .key files. The constructor
 * resets shared state before each test: it empties the certificate store, deletes the cached CRL
 * in the temp folder and recreates a work folder holding one plain file. Helpers build the address
 * and file entities passed to the library, compare store thumbprints with those of the files on
 * disk, and decrypt the produced .pkcs7 with the system openssl to prove the round trip. Success
 * and each expected error code are asserted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using LibSCOR.DLL;
using LibSCOR.Tools;
using LibSCOR.Trace_Exception;
using Xunit;

namespace LibSCOR.Tests
{
    /// <summary>
    /// Jobs de l'annuaire et d'openssl, contre l'annuaire de stubs/annuaire/annuaire.sh (déjà lancé)
    /// et le openssl.exe de stubs/openssl
    /// </summary>
    public class AnnuaireTests
    {
        /// <summary>
        /// Folder and port come from the environment and default to /tmp/libscor-annuaire and 3389.
        /// Ldap ends with "/" so that a dn can be appended to it.
        /// </summary>
        static readonly string Pki = Environment.GetEnvironmentVariable("ANNUAIRE_DOSSIER") ?? "/tmp/libscor-annuaire";
        static readonly string Ldap = "LDAP://127.0.0.1:" + (Environment.GetEnvironmentVariable("ANNUAIRE_PORT") ?? "3389") + "/";
        /// <summary>
        /// This folder is handed to the library as chemin_openssl. It is separate from the plain
        /// "openssl" that the OpenSSL helper starts for the test's own checks.
        /// </summary>
        static readonly string CheminOpenSSL = Path.Combine(Racine(), "stubs", "openssl");
        static readonly string Travail = Path.Combine(Path.GetTempPath(), "libscor-tests");
        const string Contenu = "Factures du jour";

        /// <summary>
        /// xUnit builds a new instance for every test, so this reset runs before each one.
        /// </summary>
        public AnnuaireTests()
        {
            // Chaque test part d'un magasin vide et sans CRL en cache
            X509Store magasin = new X509Store("Evrovik-SCOR", StoreLocation.CurrentUser);
            magasin.Open(OpenFlags.ReadWrite);
            // Removes every certificate, so Empreinte returns null until a test or a library call
            // adds one.
            magasin.RemoveRange(new X509Certificate2Collection(magasin.Certificates));
            magasin.Close();
            // Without this file, NirChiffrer can check that the library writes the CRL cache
            // again.
            File.Delete(Path.Combine(Path.GetTempPath(), "AC-FACTURATION-TEST.crl"));
            // The recursive delete also removes outputs such as factures.pkcs7 left by an earlier
            // test.
            if (Directory.Exists(Travail))
                Directory.Delete(Travail, true);
            Directory.CreateDirectory(Travail);
            File.WriteAllText(Path.Combine(Travail, "factures.txt"), Contenu);
        }

        /// <summary>
        /// Walks up from the binary folder to the first folder that contains "stubs". If there is
        /// none, GetDirectoryName ends at null and Path.Combine throws.
        /// </summary>
        static string Racine()
        {
            string dossier = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dossier, "stubs")))
                dossier = Path.GetDirectoryName(dossier);
            return dossier;
        }

        /// <summary>
        /// Runs openssl in Travail, so relative names such as corps.txt and courriel.eml resolve
        /// there. Standard output is read to the end before WaitForExit, which keeps a full pipe
        /// from blocking the child. Any exit code other than 0 fails the test.
        /// </summary>
        static string OpenSSL(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("openssl", arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.WorkingDirectory = Travail;
            using (Process proc = Process.Start(info))
            {
                string sortie = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                Assert.Equal(0, proc.ExitCode);
                return sortie;
            }
        }

        /// <summary>
        /// FindBySubjectName matches a substring of the subject, and validOnly false also finds
        /// certificates that do not validate. Returns the thumbprint of the first match, or null
        /// when nothing matches.
        /// </summary>
        static string Empreinte(string nom)
        {
            X509Store magasin = new X509Store("Evrovik-SCOR", StoreLocation.CurrentUser);
            magasin.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection trouves = magasin.Certificates.Find(X509FindType.FindBySubjectName, nom, false);
            magasin.Close();
            return trouves.Count == 0 ? null : trouves[0].Thumbprint;
        }

        /// <summary>
        /// Reference thumbprint, read from Pki/&lt;nom&gt;.cer.
        /// </summary>
        static string EmpreinteFichier(string nom)
        {
            return new X509Certificate2(Path.Combine(Pki, nom + ".cer")).Thumbprint;
        }

        /// <summary>
        /// Fills the keys with the _amo suffix and the keys without it using the same values, and
        /// the same entity is passed to SCOR_ and NIR_ calls alike. The certificate entry is
        /// cn=&lt;certif&gt;,o=libscor; the CRL and intermediate come from AC-FACTURATION-TEST, and
        /// the root from AC-RACINE-TEST.
        /// </summary>
        static Entite Adresses(string certif)
        {
            Entite ent;
            FctExportees.SCOR_AllouerEntite(out ent);
            FctExportees.SCOR_SetProp(ent, "ldap_amo", Ldap + "cn=" + certif + ",o=libscor");
            FctExportees.SCOR_SetProp(ent, "crl_amo", Ldap + "cn=AC-FACTURATION-TEST,o=libscor");
            FctExportees.SCOR_SetProp(ent, "email_amo", certif);
            FctExportees.SCOR_SetProp(ent, "ldap", Ldap + "cn=" + certif + ",o=libscor");
            FctExportees.SCOR_SetProp(ent, "crl_et_inter", Ldap + "cn=AC-FACTURATION-TEST,o=libscor");
            FctExportees.SCOR_SetProp(ent, "racine", Ldap + "cn=AC-RACINE-TEST,o=libscor");
            FctExportees.SCOR_SetProp(ent, "email", certif);
            FctExportees.SCOR_SetProp(ent, "chemin_openssl", CheminOpenSSL);
            return ent;
        }

        /// <summary>
        /// One file: "nb" is "1" and fichier1 points to the file written by the constructor.
        /// </summary>
        static Entite Fichiers()
        {
            Entite ent;
            FctExportees.SCOR_AllouerEntite(out ent);
            FctExportees.SCOR_SetProp(ent, "nb", "1");
            FctExportees.SCOR_SetProp(ent, "fichier1", Path.Combine(Travail, "factures.txt"));
            return ent;
        }

        /// <summary>
        /// The output is expected next to the input, with the .pkcs7 extension. Decrypting it as
        /// DER CMS with AMO-TEST.key and getting Contenu back shows that AMO-TEST was the
        /// recipient.
        /// </summary>
        static void VerifierChiffre()
        {
            string chiffre = Path.Combine(Travail, "factures.pkcs7");
            Assert.True(File.Exists(chiffre));
            Assert.Equal(Contenu, OpenSSL("cms -decrypt -inform DER -in \"" + chiffre + "\" -inkey \"" + Pki + "/AMO-TEST.key\""));
        }

        [Fact]
        public void AjouterEtSupprimerX509()
        {
            // Adds by name from the Pki folder, checks that the stored thumbprint equals the
            // file's, and checks that removal leaves no match.
            Assert.Equal(CodeErreurSCOR.SUCCES, FctExportees.SCOR_AjouterX509(Pki, "AMO-TEST"));
            Assert.Equal(EmpreinteFichier("AMO-TEST"), Empreinte("AMO-TEST"));
            Assert.Equal(CodeErreurSCOR.SUCCES, FctExportees.SCOR_SupprimerX509("AMO-TEST"));
            Assert.Null(Empreinte("AMO-TEST"));
        }

        [Fact]
        public void AjouterX509Pem()
        {
            // Un fichier .pem illisible fait échouer openssl, et l'appel suivant n'en garde aucune trace
            File.WriteAllText(Path.Combine(Travail, "AMO-TEST.pem"), Contenu);
            // Travail holds an unreadable AMO-TEST.pem, while the file of the same name in Pki is
            // valid. The later success shows the failed call left nothing in the way.
            Assert.Equal(CodeErreurSCOR.ERR_OPENSSL, FctExportees.SCOR_AjouterX509Pem(CheminOpenSSL, Travail, "AMO-TEST"));
            Assert.Equal(CodeErreurSCOR.SUCCES, FctExportees.SCOR_AjouterX509Pem(CheminOpenSSL, Pki, "AMO-TEST"));
            Assert.Equal(EmpreinteFichier("AMO-TEST"), Empreinte("AMO-TEST"));
        }

        [Fact]
        public void AjouterX509DepuisFichier()
        {
            string message = "Bonjour, voici le certificat";
            // Builds a MIME body with base64 text and signs it with smime into courriel.eml. The
            // library then extracts the signer's certificate into the store and writes the decoded
            // text into the buffer.
            File.WriteAllText(Path.Combine(Travail, "corps.txt"), "Content-Type: text/plain; charset=utf-8\n"
                + "Content-Transfer-Encoding: base64\n\n" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(message)) + "\n");
            OpenSSL("smime -sign -in corps.txt -signer \"" + Pki + "/AMO-TEST.pem\" -inkey \"" + Pki + "/AMO-TEST.key\" -out courriel.eml");
            using (Buffer buf = new Buffer(256))
            {
                Assert.Equal(CodeErreurSCOR.SUCCES, FctExportees.SCOR_AjouterX509DepuisFichier(CheminOpenSSL, "AMO-TEST", Path.Combine(Travail, "courriel.eml"), buf.Ptr, buf.Taille));
                Assert.Equal(message, buf.ToString());
                // Un fichier qui n'est pas un message signé fait échouer openssl
                Assert.Equal(CodeErreurSCOR.ERR_OPENSSL, FctExportees.SCOR_AjouterX509DepuisFichier(CheminOpenSSL, "AMO-TEST", Path.Combine(Travail, "corps.txt"), buf.Ptr, buf.Taille));
            }
            // The failed second call does not remove the certificate stored by the first.
            Assert.Equal(EmpreinteFichier("AMO-TEST"), Empreinte("AMO-TEST"));
        }

        [Fact]
        public void ScorChiffrer()
        {
            // The store starts empty, so SCOR_Chiffrer fetches the certificate itself, encrypts
            // the file and leaves AMO-TEST in the store.
            Assert.Equal(CodeErreurSCOR.SUCCES, FctExportees.SCOR_Chiffrer(Adresses("AMO-TEST"), Fichiers()));
            VerifierChiffre();
            Assert.Equal(EmpreinteFichier("AMO-TEST"), Empreinte("AMO-TEST"));
        }

        [Fact]
        public void ScorChiffrerSansVerifierX509()
        {
            // The variants without checks take the certificate from the store, so it is added
            // first. CertificatAbsentDuMagasin shows the code returned when it is missing.
            FctExportees.SCOR_AjouterX509(Pki, "AMO-TEST");
            Assert.Equal(CodeErreurSCOR.SUCCES, FctExportees.SCOR_ChiffrerSansVerifierX509(Adresses("AMO-TEST"), Fichiers()));
            VerifierChiffre();
        }

        [Fact]
        public void NirChiffrer()
        {
            // Besides encrypting, NIR_Chiffrer stores the root certificate and writes the CRL into
            // the temp folder, under the name of the CA.
            Assert.Equal(CodeErreurSCOR.SUCCES, FctExportees.NIR_Chiffrer(Adresses("AMO-TEST"), Fichiers()));
            VerifierChiffre();
            Assert.Equal(EmpreinteFichier("AC-RACINE-TEST"), Empreinte("AC-RACINE-TEST"));
            Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), "AC-FACTURATION-TEST.crl")));
            // Deuxième appel: certificats du magasin et CRL en cache
            File.Delete(Path.Combine(Travail, "factures.pkcs7"));
            Assert.Equal(CodeErreurSCOR.SUCCES, FctExportees.NIR_Chiffrer(Adresses("AMO-TEST"), Fichiers()));
            VerifierChiffre();
        }

        [Fact]
        public void NirChiffrerSansVerifierX509()
        {
            FctExportees.SCOR_AjouterX509(Pki, "AMO-TEST");
            Assert.Equal(CodeErreurSCOR.SUCCES, FctExportees.NIR_ChiffrerSansVerifierX509(Adresses("AMO-TEST"), Fichiers()));
            VerifierChiffre();
        }

        [Fact]
        public void NirMettreAJourX509()
        {
            // Downloads the certificate from its LDAP entry and stores it.
            Assert.Equal(CodeErreurSCOR.SUCCES, FctExportees.NIR_MettreAJourX509("AMO-TEST", Ldap + "cn=AMO-TEST,o=libscor"));
            Assert.Equal(EmpreinteFichier("AMO-TEST"), Empreinte("AMO-TEST"));
        }

        [Fact]
        public void CertificatsRefuses()
        {
            // Revoked and expired certificates give the same code in both families. A certificate
            // from another organisation, or one without keyEncipherment, gives ERR_NIR_MAJ_CA_MA
            // with SCOR_ and ERR_CERTIF_INVALIDE with NIR_.
            Assert.Equal(CodeErreurSCOR.ERR_CERTIF_REVOQUE, FctExportees.SCOR_Chiffrer(Adresses("AMO-REVOQUE"), Fichiers()));
            Assert.Equal(CodeErreurSCOR.ERR_CERTIF_REVOQUE, FctExportees.NIR_Chiffrer(Adresses("AMO-REVOQUE"), Fichiers()));
            Assert.Equal(CodeErreurSCOR.ERR_CERTIF_PERIME, FctExportees.SCOR_Chiffrer(Adresses("AMO-PERIME"), Fichiers()));
            Assert.Equal(CodeErreurSCOR.ERR_CERTIF_PERIME, FctExportees.NIR_Chiffrer(Adresses("AMO-PERIME"), Fichiers()));
            Assert.Equal(CodeErreurSCOR.ERR_NIR_MAJ_CA_MA, FctExportees.SCOR_Chiffrer(Adresses("AMO-AUTRE-O"), Fichiers()));
            Assert.Equal(CodeErreurSCOR.ERR_CERTIF_INVALIDE, FctExportees.NIR_Chiffrer(Adresses("AMO-AUTRE-O"), Fichiers()));
            // Certificat sans l'usage keyEncipherment
            Assert.Equal(CodeErreurSCOR.ERR_NIR_MAJ_CA_MA, FctExportees.SCOR_Chiffrer(Adresses("AMO-SANS-CHIFFREMENT"), Fichiers()));
            Assert.Equal(CodeErreurSCOR.ERR_CERTIF_INVALIDE, FctExportees.NIR_Chiffrer(Adresses("AMO-SANS-CHIFFREMENT"), Fichiers()));
            // None of the refused calls wrote an output file.
            Assert.False(File.Exists(Path.Combine(Travail, "factures.pkcs7")));
        }

        [Fact]
        public void CertificatAbsentDuMagasin()
        {
            // The constructor emptied the store, so both variants fail to find the certificate.
            Assert.Equal(CodeErreurSCOR.ERR_CHEMIN_CERTIF, FctExportees.SCOR_ChiffrerSansVerifierX509(Adresses("AMO-TEST"), Fichiers()));
            Assert.Equal(CodeErreurSCOR.ERR_CHEMIN_CERTIF, FctExportees.NIR_ChiffrerSansVerifierX509(Adresses("AMO-TEST"), Fichiers()));
        }

        [Fact]
        public void AnnuaireEnEchec()
        {
            // The server answers, but it has no cn=ABSENT entry, and this still gives
            // ERR_CONNEXION_SERVEUR.
            Assert.Equal(CodeErreurSCOR.ERR_CONNEXION_SERVEUR, FctExportees.NIR_MettreAJourX509("ABSENT", Ldap + "cn=ABSENT,o=libscor"));
            Entite adresses = Adresses("AMO-TEST");
            // Port 1 has no listener. Only crl_amo changes, and that alone makes SCOR_Chiffrer
            // fail.
            FctExportees.SCOR_SetProp(adresses, "crl_amo", "LDAP://127.0.0.1:1/cn=AC-FACTURATION-TEST,o=libscor");
            Assert.Equal(CodeErreurSCOR.ERR_CONNEXION_SERVEUR, FctExportees.SCOR_Chiffrer(adresses, Fichiers()));
        }

        [Fact]
        public void OpenSSLAbsent()
        {
            Entite adresses = Adresses("AMO-TEST");
            // Travail holds no openssl, which gives ERR_FICH_NON_TRAITE rather than ERR_OPENSSL.
            FctExportees.SCOR_SetProp(adresses, "chemin_openssl", Travail);
            Assert.Equal(CodeErreurSCOR.ERR_FICH_NON_TRAITE, FctExportees.SCOR_Chiffrer(adresses, Fichiers()));
        }
    }
}
