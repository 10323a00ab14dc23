using System;
using System.Runtime.InteropServices;
using Xunit;

// Les tests partagent l'état statique de la bibliothèque et le dossier temporaire
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LibSCOR.Tests
{
    /// <summary>
    /// Buffer non managé, comme celui que fournit un appelant de la DLL
    /// </summary>
    public sealed class Buffer : IDisposable
    {
        public readonly IntPtr Ptr;
        public readonly int Taille;

        public Buffer(int taille)
        {
            Taille = taille;
            Ptr = Marshal.AllocHGlobal(taille);
        }

        public override string ToString()
        {
            return Marshal.PtrToStringAnsi(Ptr);
        }

        public void Dispose()
        {
            Marshal.FreeHGlobal(Ptr);
        }
    }
}
