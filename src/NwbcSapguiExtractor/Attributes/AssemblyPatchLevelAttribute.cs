/*
 * Defines an assembly-level attribute holding one patch level string, which reflection can read
 * back from the assembly.
 */
using System;
using System.Runtime.InteropServices;

namespace NwbcSapguiExtractor.Attributes
{
    [ComVisible(true)]
    [AttributeUsage(AttributeTargets.Assembly, Inherited = false)]
    public sealed class AssemblyPatchLevelAttribute : Attribute
    {
        public AssemblyPatchLevelAttribute(string patchLevel)
        {
            PatchLevel = patchLevel;
        }
        /// <summary>
        /// Get-only, so it is set once by the constructor; null is kept as given.
        /// </summary>
        public string PatchLevel { get; }
    }
}
