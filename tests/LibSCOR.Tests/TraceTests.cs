/*
 * Tests per-function trace levels read from a configuration file. Tracer writes a [trace] section,
 * reinitialises the trace, makes one traced call plus an optional extra action, and returns the
 * log text. Its finally block removes the configuration and reinitialises again, so later tests
 * run without tracing, and then deletes the log.
 */
using System;
using System.IO;
using LibSCOR.DLL;
using LibSCOR.Trace_Exception;
using Xunit;

namespace LibSCOR.Tests
{
    public class TraceTests
    {
        static string Tracer(string parametres, Action appel = null)
        {
            File.WriteAllText(TraceSCOR.FICHIER_CONFIG, "[trace]\n" + parametres);
            try
            {
                TraceSCOR.InitTraceSCOR();
                // Removing a name that is absent from the store still returns SUCCES, which gives
                // a traced call whose only input is "trace-absent".
                Assert.Equal(CodeErreurSCOR.SUCCES, FctExportees.SCOR_SupprimerX509("trace-absent"));
                if (appel != null)
                    appel();
                return File.Exists(TraceSCOR.FICHIER_SORTIE) ? File.ReadAllText(TraceSCOR.FICHIER_SORTIE) : "";
            }
            finally
            {
                File.Delete(TraceSCOR.FICHIER_CONFIG);
                TraceSCOR.InitTraceSCOR();
                File.Delete(TraceSCOR.FICHIER_SORTIE);
            }
        }

        [Fact]
        public void NiveauxDuFichierIni()
        {
            // Un niveau écrit en nom, quelle que soit sa casse, ou en nombre
            string log = Tracer("SCOR_AjouterX509 Normal\nSCOR_SupprimerX509 minimum\n");
            Assert.Contains(" -> SCOR_SUPPRIMERX509", log);
            Assert.Contains(" <- SCOR_SUPPRIMERX509", log);
            Assert.DoesNotContain("Entrée:", log);

            log = Tracer("SCOR_SupprimerX509 NORMAL\n");
            Assert.Contains(" <- SCOR_SUPPRIMERX509", log);
            Assert.Contains("\tEntrée:\n\t\t# trace-absent\n", log.Replace("\r", ""));
            Assert.DoesNotContain("Commentaire:", log);

            log = Tracer("SCOR_SupprimerX509 3\n");
            Assert.Contains("\t\t# trace-absent", log);
            Assert.Contains("\tCommentaire:", log);
            Assert.Contains("# Début de la suppression d'un certificat du magasin", log);

            // A level set only for another function leaves the log empty.
            Assert.Equal("", Tracer("SCOR_AjouterX509 maximum\n"));

            // Un commentaire nul ne fait pas échouer l'appelant
            log = Tracer("SCOR_SupprimerX509 maximum\n", () =>
            {
                // The action adds one more traced call, with a null comment between two texts.
                TraceSCOR.TraceFct("SCOR_SupprimerX509", true);
                TraceSCOR.TraceCom("avant", null, "après");
            });
            // The null comment is written as an empty "# " line.
            Assert.Contains("\t\t# avant\n\t\t# \n\t\t# après\n", log.Replace("\r", ""));
        }
    }
}
