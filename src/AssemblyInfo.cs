using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: NeutralResourcesLanguage("en-US")]
[assembly: AssemblyTitle("Bakugan: Battle Brawlers Uninstaller")]
[assembly: AssemblyDescription("Removes Bakugan Battle Brawlers installed files.")]
[assembly: AssemblyProduct("Bakugan Battle Brawlers")]
[assembly: AssemblyCompany("Zalrator Recompilation")]
[assembly: AssemblyCopyright("Copyright (C) 2026")]
[assembly: AssemblyVersion(ReleaseMetadata.Version)]
[assembly: AssemblyFileVersion(ReleaseMetadata.Version)]
[assembly: ComVisible(false)]
// The tests reach the internal Program, Loc and UninstallForm classes.
[assembly: InternalsVisibleTo("Uninstall.Tests")]
