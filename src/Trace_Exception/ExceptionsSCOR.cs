using LibSCOR.Trace_Exception;
using System;
using System.Collections.Generic;
using System.Text;

namespace LibSCOR.Trace_Exception
{
    //----------------------------------------------------------------------------------
    public class ExceptionsSCOR : ApplicationException
    {
        /// <summary>
        /// Code held apart from Message so callers can branch on it even when the second
        /// constructor replaces the standard wording.
        /// </summary>
        private CodeErreurSCOR m_CodErr;

        /// <summary>
        /// Wording for each error code. Any code without an entry falls back to the INCONNU text in
        /// GetLibelle, so INCONNU must stay in this table.
        /// </summary>
        private static SortedDictionary<CodeErreurSCOR, string> s_TabLib = new SortedDictionary<CodeErreurSCOR, string>
        {
            {CodeErreurSCOR.PasErreur,"Aucune erreur."},
            {CodeErreurSCOR.M_MEMOIRE,"Erreur liée à la memoire."},
            {CodeErreurSCOR.PTR_NULL,"Pointeur invalide."},
            {CodeErreurSCOR.PARAM_INV,"Paramètre invalide."},
            {CodeErreurSCOR.M_TAILLE,"Buffer trop petit."},
            {CodeErreurSCOR.DATE_INV,"Format de date invalide."},
            {CodeErreurSCOR.FOLDER_NOT_FOUND,"Dossier introuvable."},
            {CodeErreurSCOR.FILE_NOT_FOUND,"Fichier introuvable."},
            {CodeErreurSCOR.SERVEUR,"Un problème de connexion est survenu."},
            {CodeErreurSCOR.PROP_IMP,"Propriété inexistante."},
            {CodeErreurSCOR.TYP_IMP,"Propriété invalide."},
            {CodeErreurSCOR.IMPOSSIBLE_CHARGER_FICHIER_CERTIFICAT, "Impossible de charger les certificats du magasin."},
            {CodeErreurSCOR.CERT_NON_VALIDE, "Le certificat est invalide."},
            {CodeErreurSCOR.CERT_REVOQUE, "Le certificat est révoqué." },
            {CodeErreurSCOR.CRL_NON_VALIDE, "La liste de révocation est invalide."},
            {CodeErreurSCOR.CHAINE_GENSC_NON_VALIDE, "La chaîne de certification émise par le serveur est invalide."},
            {CodeErreurSCOR.SERVEUR_GENSC_INDISPONIBLE, "Le service de chiffrement en ligne est indisponible. Veuillez rééssayer ultérieurement."},
            {CodeErreurSCOR.ECHEC_RECUPERATION_CRL, "La liste de révocation est introuvable."},
            {CodeErreurSCOR.CERT_PERIME, "Le certificat est périmé."},

            {CodeErreurSCOR.OPENSSL_NON_TROUVE, "L'exécutable openssl.exe est introuvable."},
            {CodeErreurSCOR.ECHEC_COMMANDES_OPENSSL, "Une commande openssl a échoué."},
            {CodeErreurSCOR.INCONNU,"Erreur inconnue."}
        };

        //----------------------------------------------------------------------------------
        public ExceptionsSCOR(CodeErreurSCOR CodErr) : base(GetLibelle(CodErr))
        {
            // Assigned before tracing because TraceExc writes ToString(), which reads CodeErreur.
            m_CodErr = CodErr;
            // Every construction is logged, even if the exception is never thrown. This only
            // writes when the trace settings file defined at least one function.
            TraceSCOR.TraceExc(this);
        }

        //----------------------------------------------------------------------------------
        public ExceptionsSCOR(CodeErreurSCOR CodErr, string Message) : base(Message)
        {
            // Same order as the other constructor: the code must be set before the trace line is
            // written.
            m_CodErr = CodErr;
            TraceSCOR.TraceExc(this);
        }

        //----------------------------------------------------------------------------------
        public static string GetLibelle(CodeErreurSCOR CodErr)
        {
            // Unknown or newly added codes get the generic message instead of a
            // KeyNotFoundException.
            if (!s_TabLib.ContainsKey(CodErr))
                return s_TabLib[CodeErreurSCOR.INCONNU];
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
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[Exception] Code    : " + CodeErreur.ToString());
            // TargetSite stays null until the exception is thrown, so the trace written from the
            // constructor shows an empty Source.
            sb.AppendLine("            Source  : " + (TargetSite != null ? TargetSite.ToString() : null));
            sb.AppendLine("            Message : " + Message);
            return sb.ToString();
        }
    }
}
