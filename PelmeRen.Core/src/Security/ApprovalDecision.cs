namespace PelmeRen.Core.Security;

/// <summary>
/// Four answers to an approval prompt: deny or allow, once or always.
/// </summary>
public enum ApprovalDecision
{
    Deny,
    AllowOnce,
    AllowAlways,
    DenyAlways
}
