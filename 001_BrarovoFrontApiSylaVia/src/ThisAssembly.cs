using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.7.115.8147")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    internal const string AssemblyConfiguration = "Release";
    internal const string AssemblyFileVersion = "1.0.2.34294";
    internal const string AssemblyInformationalVersion = "1.0.2+85f6e32427";
    internal const string AssemblyName = "Brarovo.Front.Api.SylaVia";
    internal const string AssemblyTitle = "Brarovo.Front.Api.SylaVia";
    internal const string AssemblyVersion = "1.0.0.0";
    internal const string GitCommitId = "85f6e32427553c675eca6f8cdb640599fefb17c8";
    internal static readonly System.DateTime GitCommitAuthorDate = new System.DateTime(639266300960000000L, System.DateTimeKind.Utc);
    internal static readonly System.DateTime GitCommitDate = new System.DateTime(639266300960000000L, System.DateTimeKind.Utc);
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = true;
    internal const string RootNamespace = "Brarovo.Front.Api.SylaVia";
}
