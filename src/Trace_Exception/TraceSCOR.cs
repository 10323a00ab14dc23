/*
 * Appends a text trace to trace_scor.log, driven by a [trace] section in trace_scor.ini giving
 * function names a level. TraceFct is called at a function's entry and exit: it looks up that
 * function's level and keeps it in shared static state, which later TraceFctArg and TraceCom calls
 * read to decide whether to write. TraceExc, called by both ExceptionsSCOR constructors, writes
 * whenever any level was loaded. Each write opens the log in append mode and closes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using LibSCOR.Tools;

namespace LibSCOR.Trace_Exception
{
    public static class TraceSCOR
    {
        //Attributs static
        public static string FICHIER_CONFIG = "trace_scor.ini";
        /// <summary>
        /// Both names are combined with the current directory once, in the static constructor;
        /// changing these fields later does not move the files used.
        /// </summary>
        public static string FICHIER_SORTIE = "trace_scor.log";


        /// <summary>
        /// Levels are compared with &lt;, so each enables everything below it: NORMAL adds argument
        /// dumps, MAXIMUM adds comments.
        /// </summary>
        public enum Niveau : ushort
        {
            DESACTIVE = 0,
            MINIMUM = 1,
            NORMAL = 2,
            MAXIMUM = 3
        }

        private static string s_fichierConfig;
        private static string s_fichierSortie;
        private static Niveau s_Niveau;
        private static SortedDictionary<string, Niveau> s_MTraceLevel;
        
        private static bool s_estCommentaire;
        private static bool s_estDansFonction;

        static TraceSCOR()
        {
            s_fichierConfig = Path.Combine(Path.GetFullPath(Directory.GetCurrentDirectory()), FICHIER_CONFIG);
            s_fichierSortie = Path.Combine(Path.GetFullPath(Directory.GetCurrentDirectory()), FICHIER_SORTIE);
            s_MTraceLevel = new SortedDictionary<string, Niveau>();
            s_estCommentaire = false;
            s_estDansFonction = false;
            InitTraceSCOR();
        }

        public static void InitTraceSCOR()
        {
            s_Niveau = Niveau.DESACTIVE;
            s_MTraceLevel.Clear();
            if (!File.Exists(s_fichierConfig))
                return;
            // With a configuration present, each call wipes the previous log; without one, tracing
            // stays off.
            File.Delete(s_fichierSortie);
            StreamReader Sr = null;
            try
            {
                Sr = new StreamReader(new FileStream(s_fichierConfig, FileMode.Open, FileAccess.Read));
                while (!Sr.EndOfStream)
                //Lecture de la ligne
                if (Sr.ReadLine().Trim().ToLower().Equals("[trace]"))
                {
                    while (!Sr.EndOfStream)
                    {
                        // Every line after the [trace] header is read, later sections included;
                        // only lines of exactly two space-separated words count, so a double space
                        // or a third word makes a line ignored.
                        string[] TabTrace = Sr.ReadLine().Trim().ToLower().Split(' ');
                        //On ne veut que les lignes de la forme "Nom_Fonction Niveau"
                        if (TabTrace.Length == 2)
                        {
                            // The level may be a name in any case ("normal") or a number;
                            // any number is accepted, even one outside the enum. A parse failure
                            // or a duplicate function name throws, and the catch below silently
                            // keeps only the entries added before it.
                            Niveau N = (Niveau)Enum.Parse(typeof(Niveau), TabTrace[1], true);                            
                            s_MTraceLevel.Add(TabTrace[0], N);
                        }
                    }
                }
            }
            catch
            {
                return;
            }
            finally
            {
                if (Sr != null)
                    Sr.Close();
            }
        }

        public static Niveau GetTraceLevel(string NomFct)
        {         
            if (s_MTraceLevel.ContainsKey(NomFct.ToLower()))
                //Retourne le niveau à partir du nom de la fonction
                return s_MTraceLevel[NomFct.ToLower()];
            else
                return Niveau.DESACTIVE;
        }

        public static void TraceFct(string NomFct, bool isAppel)
        {
            // The level is overwritten on every call, so after an inner function's exit trace,
            // TraceFctArg and TraceCom follow that inner level, not the caller's. A disabled
            // function returns before s_estDansFonction changes.
            s_Niveau = GetTraceLevel(NomFct);
            if (s_Niveau == Niveau.DESACTIVE)
                return;
            s_estDansFonction = isAppel;
            string Date = DateTime.Now.ToString("dd/MM/yy HH:mm");
            string Etat = isAppel ? " -> " : " <- ";
            s_estCommentaire = false;            
            StreamWriter Sw = new StreamWriter(s_fichierSortie, true);
            Sw.WriteLine(Date + Etat + NomFct.ToUpper());
            Sw.Close();
        }

        public static void TraceFctArg(bool isAppel, params object[] tabArgs)
        {
            if (s_Niveau < Niveau.NORMAL)
                return;
            if (tabArgs.Length != 0)
            {
                s_estCommentaire = false;                
                StreamWriter Sw = new StreamWriter(s_fichierSortie, true);
                Sw.WriteLine(isAppel ? "\tEntrée:" : "\tSortie:");
                EcrireArgs(Sw, tabArgs);
                Sw.Close();
            }
        }

        public static void TraceCom(params object[] TabObj)
        {
            // Writes only at MAXIMUM and between an entry and the next exit; consecutive calls
            // share one "Commentaire:" header until another write resets the flag.
            if (s_Niveau < Niveau.MAXIMUM || !s_estDansFonction)
                return;

            StreamWriter Sw = new StreamWriter(s_fichierSortie, true);
            if (!s_estCommentaire)
            {
                Sw.WriteLine("\tCommentaire:");
                s_estCommentaire = true;
            }
            foreach (object Obj in TabObj)
            {
                Sw.WriteLine("\t\t# " + Obj);
            }
            Sw.Close();
        }

        public static void TraceExc(Exception e)
        {        
            //Inactif
            if (s_MTraceLevel.Count == 0)
                return;

            // Active whenever the configuration loaded an entry, whatever the current level; the
            // exception's ToString gives the text.
            s_estCommentaire = false;

            StreamWriter Sw = new StreamWriter(s_fichierSortie, true);
            Sw.WriteLine(e);
            Sw.Close();
        }

        private static void EcrireArgs(StreamWriter Sw, params object[] tabArgs)
        {
            // Nulls are skipped, an Entite is written as its indented dump, arrays are flattened,
            // nested ones included, and anything else becomes a "# value" line plus a blank line.
            foreach (object Obj in tabArgs)
            {
                //On ne tient pas compte des objets nulls
                if (Obj == null)
                    continue;
                //Si l'objet est une entité on l'écrit directement
                if (Obj is Entite)
                    Sw.WriteLine(Obj.ToString());
                //Si l'objet est un tableau on parcourt ses éléments
                else if (Obj.GetType().IsArray)
                {
                    foreach (object o in (IEnumerable)Obj)
                        EcrireArgs(Sw, o);
                }
                //Sinon on l'affiche tel quel
                else
                {
                    Sw.WriteLine("\t\t# " + Obj.ToString());
                    Sw.WriteLine();
                }
            }
        }
    }
}
