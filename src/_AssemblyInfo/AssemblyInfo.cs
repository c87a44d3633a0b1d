using System;
using System.Reflection;

[assembly: AssemblyCompany(AssemblyVersionInformation.AssemblyCompany)]
[assembly: AssemblyCopyright(AssemblyVersionInformation.AssemblyCopyright)]
[assembly: AssemblyVersion(AssemblyVersionInformation.AssemblyVersion)]
[assembly: AssemblyFileVersion(AssemblyVersionInformation.AssemblyFileVersion)]
