/*
 * Declares an empty Visual Studio package class that registers with managed resources only, takes
 * its COM identity from the PackageGuid constant, and holds constants for a custom project type.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;

namespace BelraTor
{
    [Description("A custom project type based on CPS")]
    [Guid(PackageGuid)]
    [PackageRegistration(UseManagedResourcesOnly = true)]
    public sealed class VsPackage : Package
    {
        /// <summary>
        /// The Guid attribute above reads this value, so it must remain a valid GUID string.
        /// </summary>
        public const string PackageGuid = "124af878-fcd5-4146-b899-84e26ee993d8";
        public const string ProjectTypeGuid = "65576d61-0244-4eee-95d6-8f8cfacd78e6";
        public const string ProjectExtension = "c1proj";
        internal const string DefaultNamespace = "C1";

        public VsPackage() { }
    }
}
