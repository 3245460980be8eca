namespace SelvoMex.App.Resources;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
internal static class Errors
{
    internal static global::System.Resources.ResourceManager ResourceManager { get; } = new global::System.Resources.ResourceManager("SelvoMex.App.Resources.Errors", typeof(Errors).Assembly);
}
