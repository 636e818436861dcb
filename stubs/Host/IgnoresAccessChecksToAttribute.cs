// Stand-in for the runtime's own IgnoresAccessChecksToAttribute, which .NET honours but does not
// ship: it lets the picked-file type that HostFilePicker builds override an Essentials internal.
namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
sealed class IgnoresAccessChecksToAttribute(string assemblyName) : Attribute
{
    public string AssemblyName => assemblyName;
}
