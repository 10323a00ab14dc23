/*
 * Command-line caller that packs four directory and tool locations into one Entite and the list of
 * files into another, runs NIR_Chiffrer on them, then prints the numeric result code followed by
 * its text label. Files go under the keys fichier1 to fichierN, with their count under "nb". Both
 * entities are released before the process exits with a code derived from the result.
 */
using System;
using System.Runtime.InteropServices;
using LibSCOR.DLL;
using LibSCOR.Tools;
using LibSCOR.Trace_Exception;

namespace LibSCOR.Exemple
{
    /// <summary>
    /// Exemple d'appelant: chiffre des fichiers pour un certificat de l'annuaire avec NIR_Chiffrer
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // At least the four locations plus one file are needed; exit code 2 marks a usage
            // error, apart from the 0 and 1 returned after a call.
            if (args.Length < 5)
            {
                Console.WriteLine("Exemple <ldap> <crl_et_inter> <racine> <chemin_openssl> <fichier>...");
                return 2;
            }
            Entite adresses, fichiers;
            FctExportees.SCOR_AllouerEntite(out adresses);
            FctExportees.SCOR_AllouerEntite(out fichiers);
            FctExportees.SCOR_SetProp(adresses, "ldap", args[0]);
            FctExportees.SCOR_SetProp(adresses, "crl_et_inter", args[1]);
            FctExportees.SCOR_SetProp(adresses, "racine", args[2]);
            FctExportees.SCOR_SetProp(adresses, "chemin_openssl", args[3]);
            // "nb" holds the number of files: with six arguments it is "2".
            FctExportees.SCOR_SetProp(fichiers, "nb", Convert.ToString(args.Length - 4));
            for (int i = 4; i < args.Length; ++i)
            {
                // Keys start at 1: args[4] becomes fichier1 and args[5] becomes fichier2.
                FctExportees.SCOR_SetProp(fichiers, "fichier" + Convert.ToString(i - 3), args[i]);
            }

            CodeErreurSCOR code = FctExportees.NIR_Chiffrer(adresses, fichiers);

            // The label is written as ANSI text into a 256-byte unmanaged buffer, which is freed
            // right after it is read.
            IntPtr buf = Marshal.AllocHGlobal(256);
            FctExportees.SCOR_GetLibelleErreur((short)code, buf, 256);
            Console.WriteLine(Convert.ToString((short)code) + " " + Marshal.PtrToStringAnsi(buf));
            Marshal.FreeHGlobal(buf);
            FctExportees.SCOR_LibererEntite(adresses, true);
            FctExportees.SCOR_LibererEntite(fichiers, true);
            // Exit code 0 on success and 1 for any library error code.
            return code == CodeErreurSCOR.SUCCES ? 0 : 1;
        }
    }
}
