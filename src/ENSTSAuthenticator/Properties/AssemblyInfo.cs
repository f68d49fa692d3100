using System.Reflection;
using LanveTec.ENFramework;

[assembly: AssemblyTitle("ENSTSAuthenticator")]
[assembly: AssemblyDescription(AssemblyVersion.AssemblyDescription)]
[assembly: AssemblyConfiguration(AssemblyVersion.AssemblyConfiguration)]
[assembly: AssemblyCompany(AssemblyVersion.AssemblyCompany)]
[assembly: AssemblyProduct(AssemblyVersion.AssemblyProduct)]
[assembly: AssemblyCopyright(AssemblyVersion.AssemblyCopyright)]
[assembly: AssemblyTrademark(AssemblyVersion.AssemblyTrademark)]
[assembly: AssemblyCulture(AssemblyVersion.AssemblyCulture)]

[assembly: AssemblyVersion(AssemblyVersion.Version)]
[assembly: AssemblyFileVersion(AssemblyVersion.FileVersion)]
