// STAND-IN for System.Security.Principal.WindowsIdentity, compiled only where the build is not on
// Windows: GetCurrent().User.Value names the current OS user, as a SID names a Windows account.
namespace System.Security.Principal;

public sealed class WindowsIdentity
{
    public static WindowsIdentity GetCurrent() => new();
    public SecurityIdentifier? User { get; } = new("S-1-22-" + Environment.UserName);
}

public sealed class SecurityIdentifier(string value)
{
    public string Value { get; } = value;
}
