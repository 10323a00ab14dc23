namespace LibSCOR.Trace_Exception
{
    /// <summary>
    /// The values are stored as a short. Zero means success and every error is negative, grouped by
    /// range: -1 to -8 for general errors, -30 and -31 for properties, -60 to -75 for certificates,
    /// CRLs and OpenSSL, and -1000 for unknown errors.
    /// </summary>
    public enum CodeErreurSCOR : short
    {
        SUCCES = 0,                        //Aucune erreur
        ERR_MEMOIRE = -1,                  //Erreur d'allocation mémoire
        ERR_PTR_INVALIDE = -2,             //Pointeur invalide (ptr == NULL)
        ERR_PARAMETRE_INVALIDE = -3,       //Paramètre invalide 
        ERR_BUFFER_TROP_PETIT = -4,        //Buffer fournit par l'appelant trop petit
        ERR_DATE_INVALIDE = -5,            //La date courante n'est pas comprise dans la période de validité
        ERR_DOSSIER_INTROUVABLE = -6,      //Dossier intouvable
        ERR_FICHIER_INTROUVABLE = -7,      //Fichier intouvable
        ERR_PROBLEME_CONNEXION = -8,       //Problème de connexion: impossible de récupérer les informations
        ERR_PROP_INTROUVABLE = -30,        //Propriété intouvable
        ERR_PROP_INVALIDE = -31,           //Propriété invalide
        ERR_CERTIF_INTROUVABLE = -60,      //Certificat introuvable
        ERR_CERTIF_INVALIDE = -61,         //Certificat invalide
        ERR_CERTIF_REVOQUE = -62,          //Certificat révoqué
        ERR_LISTE_REVOCATION_INVALIDE = -63,//Liste de révocation invalide
        ERR_CHAINE_CERTIF_INVALIDE = -64,  //Chaîne de certification invalide
        ERR_CONNEXION_SERVEUR = -65,       //Impossible de se connecter au serveur LDAP
        ERR_LISTE_REVOCATION_INTROUVABLE = -66,//Liste de révocation intouvable
        ERR_CERTIF_PERIME = -67,           //Certificat perimé(date dépassée)
        ERR_CHEMIN_CERTIF = -68,           //Certificat absent du magasin: chemin du certificat extrait introuvable
        ERR_CHEMIN_CRL = -69,              //Chemin de la liste de révocation introuvable
        ERR_OPENSSL_EXE_INTROUVABLE = -70, //Le fichier OpenSSL.exe introuvable 
        ERR_OPENSSL = -71,                 //OpenSSL
        ERR_FICH_NON_TRAITE = -72,         //Fichier non traité: openssl.exe absent du dossier donné
        ERR_VERIF_CERTIF_AUTORITE = -73,   //Vérification du certificat par les certificats d'autorité échouée
        ERR_VERIF_CERTIF_REX = -74,        //Vérification du certificat par la liste de révocation échouée
        ERR_NIR_MAJ_CA_MA = -75,           //Certificat AMO ou AMC introuvable ou invalide
        ERR_INCONNUE = -1000               //Erreur inconnue
    }
}
