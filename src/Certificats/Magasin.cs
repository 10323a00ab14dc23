/*
 * Finds, exports, adds and removes certificates in one per-user X509 store. Each lookup opens the
 * store, walks every certificate, splits its Subject on ',' and '+' and reads one attribute
 * (usually CN) to compare with the caller's string. Lookups open the store read-only, while adding
 * and deleting open it read-write. In every method the store is closed in a finally block, whether
 * the method returns, finds nothing or throws. No state is shared between calls except the store
 * name.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using LibSCOR.Trace_Exception;

namespace LibSCOR.Certificats
{
    public static class Magasin
    {
        /// <summary>
        /// Every method opens this same named store under StoreLocation.CurrentUser.
        /// </summary>
        static readonly string nomMagasin = "Evrovik-SCOR";

        /// <summary>
        /// Methode permettant de recupérer un certificats à partir du magasin 
        /// </summary>
        /// <param name="adresse">L'adresse E-mail de l'utilisateur</param>
        /// <returns>Un certificat</returns>
        public static X509Certificate2 GetCertificatWithName(string adresse)
        {
            TraceSCOR.TraceCom(@"Cherche un certificat dans le magasin");

            X509Store ObjStorValidity = new X509Store(nomMagasin, StoreLocation.CurrentUser);
            string[] ss;
            string temp = "";
            try
            {
                ObjStorValidity.Open(OpenFlags.ReadOnly);

                X509Certificate2Enumerator enumFromStore = ObjStorValidity.Certificates.GetEnumerator();
                while (enumFromStore.MoveNext())
                {
                    X509Certificate2 Cert_Generique = enumFromStore.Current;
                    string[] substrings = Cert_Generique.Subject.Split(new Char[] { ',', '+' });

                    // Reset for each certificate, so a certificate without a CN compares as the
                    // empty string.
                    temp = "";
                    foreach (string s in substrings)
                    {
                        ss = s.Trim().Split(new Char[] { '=' });
                        // A CN value that itself contains '=' splits into more than two parts and
                        // is skipped, so such a certificate never matches.
                        if (ss.Length == 2 && ss[0].Equals("CN"))
                        {
                            temp = ss[1];
                            break;
                        }
                    }
                    if (temp.Equals(adresse))
                    {
                        return Cert_Generique;
                    }
                }
                // Null when no certificate in the store matches.
                return null;
            }
            finally
            {
                ObjStorValidity.Close();
            }
        }

        /// <summary>
        /// Methode permettant de recupérer un certificats à partir du magasin 
        /// </summary>
        /// <param name="adresse">L'adresse E-mail de l'utilisateur</param>
        /// <param name="cheminDossierX509">Chemin du dossier où écrire le fichier X509</param>
        /// <returns>Le chemin d'un fichier au format .cer</returns>
        public static string ExtraitCert(string adresse, string cheminDossierX509)
        {
            TraceSCOR.TraceCom(@"Extrait un certificat du magasin");

            X509Store ObjStorValidity = new X509Store(nomMagasin, StoreLocation.CurrentUser);
            try
            {
                ObjStorValidity.Open(OpenFlags.ReadOnly);

                X509Certificate2Enumerator enumFromStore = ObjStorValidity.Certificates.GetEnumerator();
                while (enumFromStore.MoveNext())
                {
                    X509Certificate2 Cert_Generique = enumFromStore.Current;

                    string[] substrings = Cert_Generique.Subject.Split(new Char[] { ',', '+' });

                    string temp = "";
                    foreach (string s in substrings)
                    {
                        string[] ss = s.Trim().Split(new Char[] { '=' });
                        if (ss.Length == 2)
                        {
                            // When adresse contains '=', it is read as "name=value" and matched
                            // against any subject attribute, with both sides trimmed. For example,
                            // "O = GIE" matches the attribute "O=GIE", and temp is then set to
                            // adresse itself so the check below succeeds.
                            if (adresse.Contains("="))
                            {
                                string[] v = adresse.Trim().Split(new Char[] { '=' });
                                v[0] = v[0].Trim();
                                v[1] = v[1].Trim();
                                if (v[0] == ss[0] && v[1] == ss[1])
                                {
                                    temp = adresse;
                                    break;
                                }
                            }
                            else if (ss[0].Equals("CN"))
                            {
                                temp = ss[1];
                                break;
                            }
                        }
                    }
                    if (temp.Equals(adresse))
                    {
                        // The file name is the text after the first '=' with spaces removed. For a
                        // bare name, IndexOf returns -1 and Substring(0) keeps the whole string,
                        // so "CN=AC RACINE" gives "ACRACINE.cer" and "a b" gives "ab.cer".
                        int i = adresse.IndexOf("=");
                        String substring = adresse.Substring(i + 1);
                        substring = substring.Trim();
                        substring = substring.Replace(" ", string.Empty);
                        // GetRawCertData gives DER bytes, which is why OpenSSL.MakeCmdCerToPem
                        // reads the file with -inform DER. An existing file with the same name is
                        // overwritten.
                        File.WriteAllBytes(cheminDossierX509 + @"\" + substring + ".cer", Cert_Generique.GetRawCertData());
                        // The path is returned only if the file exists afterwards; otherwise the
                        // loop moves on to the next certificate.
                        if (System.IO.File.Exists(cheminDossierX509 + @"\" + substring + ".cer"))
                            return cheminDossierX509 + @"\" + substring + ".cer";
                    }
                }
                // Null when no certificate matched or no file was confirmed.
                return null;
            }
            finally
            {
                ObjStorValidity.Close();
            }
        }

        /// <summary>
        /// Methode permettant d'ajouter un certificat dans le magasin  
        /// </summary>
        /// <param name="cert">Un certificats</param>
        public static void AddToStore(X509Certificate2 cert)
        {
            TraceSCOR.TraceCom(@"Ajoute un certificat dans le magasin");

            X509Store ObjStorValidity = new X509Store(nomMagasin, StoreLocation.CurrentUser);
            try
            {
                // Write access is needed for Add; the read-only mode used by the lookups would not
                // allow it.
                ObjStorValidity.Open(OpenFlags.ReadWrite);

                ObjStorValidity.Add(cert);
            }
            finally
            {
                ObjStorValidity.Close();
            }
        }

        /// <summary>
        /// Methode permettant de supprimer un certificat dans les magasins 
        /// </summary>
        /// <param name="nomCert">Le CN du certificat</param>
        public static void DeleteFromStoreWithName(string nomCert)
        {
            TraceSCOR.TraceCom(@"Supprime un certificat du magasin");

            X509Store ObjStorValidity = new X509Store(nomMagasin, StoreLocation.CurrentUser);
            X509Certificate2 CertASupprimer = null;
            string[] ss;
             string temp="";
            try
            {
                ObjStorValidity.Open(OpenFlags.ReadWrite);

                X509Certificate2Enumerator enumFromStore = ObjStorValidity.Certificates.GetEnumerator();
                while (enumFromStore.MoveNext())
                {
                    X509Certificate2 Cert_Generique = enumFromStore.Current;
                    string[] substrings = Cert_Generique.Subject.Split(new Char[] { ',', '+' });

                    temp = "";
                    foreach (string s in substrings)
                    {
                         ss = s.Trim().Split(new Char[] { '=' });
                        if (ss.Length == 2 && ss[0].Equals(@"CN"))
                        {
                            temp = ss[1];
                            break;
                        }
                    }
                    // There is no break here, so when several certificates share the CN, the last
                    // one enumerated wins. Only that one is removed.
                    if (temp.Equals(nomCert))
                    {
                        CertASupprimer = Cert_Generique;
                    }
                }
                // When no certificate matches, nothing is removed and no error is raised.
                if (CertASupprimer != null)
                {
                    ObjStorValidity.Remove(CertASupprimer);
                }
            }
            finally
            {
                ObjStorValidity.Close();
            }
        }
    }
}
