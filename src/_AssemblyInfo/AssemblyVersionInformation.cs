using System.Reflection;

namespace System
{
    /// <summary>
    /// Assembly metadata held as compile-time constants so that attributes can use them. Both
    /// version constants hold the same value.
    /// </summary>
    internal static class AssemblyVersionInformation
    {
        /// <summary>
        /// The assembly company.
        /// </summary>
        internal const string AssemblyCompany = "Northwind Labs";

        /// <summary>
        /// The assembly copyright.
        /// </summary>
        internal const string AssemblyCopyright = "Copyright © Northwind Labs 2018";

        /// <summary>
        /// The assembly version.
        /// </summary>
        internal const string AssemblyVersion = "1.0.0.13";

        /// <summary>
        /// The assembly file version
        /// </summary>
        internal const string AssemblyFileVersion = "1.0.0.13";
    }
}
