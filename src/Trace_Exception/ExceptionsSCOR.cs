/*
 * Library exception carrying a CodeErreurSCOR, with a message taken from the code's wording table
 * or given by the caller. Both constructors pass the new exception to TraceSCOR.TraceExc, so it is
 * logged when created, before any throw, even when a caller such as Entite.GetProp<T>(cle, defVal)
 * catches it at once. ToString gives the three-line form that TraceExc writes to the log.
 */
using LibSCOR.Trace_Exception;
using System;
using System.Collections.Generic;
using System.Text;

namespace LibSCOR.Trace_Exception
{
    //----------------------------------------------------------------------------------
    public class ExceptionsSCOR : ApplicationException
    {
        private CodeErreurSCOR m_CodErr;

        /// <summary>
        /// Wording for each error code. Any code without an entry falls back to the ERR_INCONNUE text in
        /// GetLibelle, so ERR_INCONNUE must stay in this table.
        /// </summary>
        private static SortedDictionary<CodeErreurSCOR, string> s_TabLib = new SortedDictionary<CodeErreurSCOR, string>
        {
            {CodeErreurSCOR.SUCCES,"Aucune erreur."},
            {CodeErreurSCOR.ERR_MEMOIRE,"Erreur liée à la memoire."},
            {CodeErreurSCOR.ERR_PTR_INVALIDE,"Pointeur invalide."},
            {CodeErreurSCOR.ERR_PARAMETRE_INVALIDE,"Paramètre invalide."},
            {CodeErreurSCOR.ERR_BUFFER_TROP_PETIT,"Buffer trop petit."},
            {CodeErreurSCOR.ERR_DATE_INVALIDE,"Format de date invalide."},
            {CodeErreurSCOR.ERR_DOSSIER_INTROUVABLE,"Dossier introuvable."},
            {CodeErreurSCOR.ERR_FICHIER_INTROUVABLE,"Fichier introuvable."},
            {CodeErreurSCOR.ERR_PROBLEME_CONNEXION,"Un problème de connexion est survenu."},
            {CodeErreurSCOR.ERR_PROP_INTROUVABLE,"Propriété inexistante."},
            {CodeErreurSCOR.ERR_PROP_INVALIDE,"Propriété invalide."},
            {CodeErreurSCOR.ERR_CERTIF_INTROUVABLE, "Impossible de charger les certificats du magasin."},
            {CodeErreurSCOR.ERR_CERTIF_INVALIDE, "Le certificat est invalide."},
            {CodeErreurSCOR.ERR_CERTIF_REVOQUE, "Le certificat est révoqué." },
            {CodeErreurSCOR.ERR_LISTE_REVOCATION_INVALIDE, "La liste de révocation est invalide."},
            {CodeErreurSCOR.ERR_CHAINE_CERTIF_INVALIDE, "La chaîne de certification émise par le serveur est invalide."},
            {CodeErreurSCOR.ERR_CONNEXION_SERVEUR, "Le service de chiffrement en ligne est indisponible. Veuillez rééssayer ultérieurement."},
            {CodeErreurSCOR.ERR_LISTE_REVOCATION_INTROUVABLE, "La liste de révocation est introuvable."},
            {CodeErreurSCOR.ERR_CERTIF_PERIME, "Le certificat est périmé."},

            {CodeErreurSCOR.ERR_OPENSSL_EXE_INTROUVABLE, "L'exécutable openssl.exe est introuvable."},
            {CodeErreurSCOR.ERR_OPENSSL, "Une commande openssl a échoué."},
            {CodeErreurSCOR.ERR_INCONNUE,"Erreur inconnue."}
        };

        //----------------------------------------------------------------------------------
        public ExceptionsSCOR(CodeErreurSCOR CodErr) : base(GetLibelle(CodErr))
        {
            // The code is set before tracing because TraceExc writes this exception through
            // ToString, which prints CodeErreur.
            m_CodErr = CodErr;
            TraceSCOR.TraceExc(this);
        }

        //----------------------------------------------------------------------------------
        public ExceptionsSCOR(CodeErreurSCOR CodErr, string Message) : base(Message)
        {
            m_CodErr = CodErr;
            TraceSCOR.TraceExc(this);
        }

        //----------------------------------------------------------------------------------
        public static string GetLibelle(CodeErreurSCOR CodErr)
        {
            if (!s_TabLib.ContainsKey(CodErr))
                return s_TabLib[CodeErreurSCOR.ERR_INCONNUE];
            return s_TabLib[CodErr];
        }

        //----------------------------------------------------------------------------------
        //----------------------------------------------------------------------------------
        public CodeErreurSCOR CodeErreur
        {
            get { return m_CodErr; }
        }

        //----------------------------------------------------------------------------------
        public override string ToString()
        {
            // When this runs from the constructor's trace call the exception has not been thrown
            // yet, so TargetSite is null and the Source line ends empty.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[Exception] Code    : " + CodeErreur.ToString());
            sb.AppendLine("            Source  : " + (TargetSite != null ? TargetSite.ToString() : null));
            sb.AppendLine("            Message : " + Message);
            return sb.ToString();
        }
    }
}
