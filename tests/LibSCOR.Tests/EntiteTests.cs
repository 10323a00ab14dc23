/*
 * Tests the Entite property tree through the exported functions. Names are case-insensitive and
 * kept in lower case, and "/" paths go down through sub-entities, creating the missing ones on
 * write. Values are copied into unmanaged buffers supplied by the caller. Other tests cover paths
 * that find nothing, subclassed entities and truncation when a buffer is too small.
 */
using LibSCOR.DLL;
using LibSCOR.Tools;
using LibSCOR.Trace_Exception;
using Xunit;

namespace LibSCOR.Tests
{
    public class EntiteTests
    {
        [Fact]
        public void ProprietesEtSousEntites()
        {
            Entite ent, sous;
            Assert.Equal(CodeErreurSCOR.SUCCES, FctExportees.SCOR_AllouerEntite(out ent));
            Assert.Equal(CodeErreurSCOR.SUCCES, FctExportees.SCOR_AllouerEntite(out sous));
            Assert.Equal(CodeErreurSCOR.SUCCES, FctExportees.SCOR_SetProp(ent, "Nom", "Dupont"));
            Assert.Equal(CodeErreurSCOR.SUCCES, FctExportees.SCOR_SetPropHandle(ent, "patient", sous));
            // "adresse" does not exist yet; the write creates it inside sous.
            Assert.Equal(CodeErreurSCOR.SUCCES, FctExportees.SCOR_SetProp(ent, "patient/adresse/ville", "Lyon"));
            using (Buffer buf = new Buffer(256))
            {
                Assert.Equal(CodeErreurSCOR.SUCCES, FctExportees.SCOR_GetProp(ent, "NOM", buf.Ptr, buf.Taille));
                Assert.Equal("Dupont", buf.ToString());
                // Reading through sous finds the value written through ent, so the handle links to
                // the same object.
                Assert.Equal(CodeErreurSCOR.SUCCES, FctExportees.SCOR_GetProp(sous, "adresse/ville", buf.Ptr, buf.Taille));
                Assert.Equal("Lyon", buf.ToString());
                // A missing property yields the default text and still returns SUCCES.
                Assert.Equal(CodeErreurSCOR.SUCCES, FctExportees.SCOR_GetPropDefaut(ent, "prenom", buf.Ptr, buf.Taille, "Jean"));
                Assert.Equal("Jean", buf.ToString());

                bool estUnHandle;
                // For an entity value the buffer receives some non-empty text and estUnHandle is
                // true; for a string value it is false.
                Assert.Equal(CodeErreurSCOR.SUCCES, FctExportees.SCOR_GetPropHandle(ent, "patient", buf.Ptr, buf.Taille, out estUnHandle));
                Assert.True(estUnHandle);
                Assert.NotEqual("", buf.ToString());
                Assert.Equal(CodeErreurSCOR.SUCCES, FctExportees.SCOR_GetPropHandle(ent, "nom", buf.Ptr, buf.Taille, out estUnHandle));
                Assert.False(estUnHandle);

                int taille = buf.Taille;
                // taille goes in as the buffer size and comes back as the size needed:
                // "nom;patient" has 11 characters, plus the terminating null byte gives 12.
                Assert.Equal(CodeErreurSCOR.SUCCES, FctExportees.SCOR_LstProp(ent, buf.Ptr, ref taille));
                Assert.Equal("nom;patient", buf.ToString());
                Assert.Equal(12, taille);

                taille = buf.Taille;
                Assert.Equal(CodeErreurSCOR.SUCCES, FctExportees.SCOR_DumpEntite(ent, buf.Ptr, ref taille));
                // Strings print as "name = value" and entities as "name =>", with their children
                // indented one tab per level.
                Assert.Equal("nom = Dupont\npatient =>\n\tadresse =>\n\t\tville = Lyon\n", buf.ToString());
            }
            Assert.Equal(CodeErreurSCOR.SUCCES, FctExportees.SCOR_LibererEntite(ent, true));
        }

        [Fact]
        public void ProprieteInexistante()
        {
            Entite ent;
            FctExportees.SCOR_AllouerEntite(out ent);
            FctExportees.SCOR_SetProp(ent, "nom", "Dupont");
            using (Buffer buf = new Buffer(16))
            {
                Assert.Equal(CodeErreurSCOR.ERR_PROP_INTROUVABLE, FctExportees.SCOR_GetProp(ent, "prenom", buf.Ptr, buf.Taille));
                // On failure the buffer is set to an empty string.
                Assert.Equal("", buf.ToString());
                // Le chemin traverse une valeur qui n'est pas une entité
                Assert.Equal(CodeErreurSCOR.ERR_PROP_INTROUVABLE, FctExportees.SCOR_GetProp(ent, "nom/ville", buf.Ptr, buf.Taille));
                // A null value is stored, but it is not an entity, so a path cannot go through it.
                FctExportees.SCOR_SetProp(ent, "vide", null);
                Assert.Equal(CodeErreurSCOR.ERR_PROP_INTROUVABLE, FctExportees.SCOR_GetProp(ent, "vide/ville", buf.Ptr, buf.Taille));
            }
        }

        class SousEntite : Entite { }

        [Fact]
        public void SousClasseDEntite()
        {
            // Une sous-classe d'Entite se traverse et se complète comme une Entite
            Entite ent, sous = new SousEntite();
            FctExportees.SCOR_AllouerEntite(out ent);
            FctExportees.SCOR_SetProp(sous, "nom", "Dupont");
            FctExportees.SCOR_SetPropHandle(ent, "patient", sous);
            FctExportees.SCOR_SetProp(ent, "patient/ville", "Lyon");
            using (Buffer buf = new Buffer(16))
            {
                Assert.Equal(CodeErreurSCOR.SUCCES, FctExportees.SCOR_GetProp(ent, "patient/nom", buf.Ptr, buf.Taille));
                Assert.Equal("Dupont", buf.ToString());
            }
        }

        [Fact]
        public void BufferTropPetit()
        {
            Entite ent;
            FctExportees.SCOR_AllouerEntite(out ent);
            FctExportees.SCOR_SetProp(ent, "nom", "Dupont-Durand");
            // "Dupont-Durand" has 13 characters, and a 7-byte buffer holds 6 of them plus the null
            // byte.
            using (Buffer buf = new Buffer(7))
            {
                Assert.Equal(CodeErreurSCOR.ERR_BUFFER_TROP_PETIT, FctExportees.SCOR_GetProp(ent, "nom", buf.Ptr, buf.Taille));
                // Le début de la chaîne est copié, terminé par un octet nul
                Assert.Equal("Dupont", buf.ToString());

                // "nom" needs 4 bytes with its null byte. taille comes back as 4, and 3 bytes hold
                // "no" plus the null byte.
                int taille = 3;
                Assert.Equal(CodeErreurSCOR.ERR_BUFFER_TROP_PETIT, FctExportees.SCOR_LstProp(ent, buf.Ptr, ref taille));
                Assert.Equal(4, taille);
                Assert.Equal("no", buf.ToString());
            }
        }
    }
}
