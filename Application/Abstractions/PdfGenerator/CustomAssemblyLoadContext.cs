/*
 * Loads a native library from a file path through a custom load context, with a public method that
 * reaches the protected override.
 */
using System.Runtime.Loader;

namespace Application.Abstractions.PdfGenerator
{
    internal class CustomAssemblyLoadContext : AssemblyLoadContext
    {
        public IntPtr LoadUnmanagedLibrary(string absolutePath)
        {
            return LoadUnmanagedDll(absolutePath);
        }
        protected override IntPtr LoadUnmanagedDll(String unmanagedDllName)
        {
            // The argument is used as a file path rather than a library name to probe for, so it
            // must be absolute.
            return LoadUnmanagedDllFromPath(unmanagedDllName);
        }
    }
}
