using System;

namespace LibSCOR.Tools
{
    public class VersionDLL
    {
        // ------------------------------------------------------------------
        public static string GetVersionDLL()
        {
            // Lecture de la version dans la propriété AssemblyVersion (à définir dans le fichier AssemblyInfo.cs)
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }
}
