/*
 * Each code is a fixed integer; zero is normal, and each nonzero value names a distinct fault.
 */
namespace dorlerex.Host;

/// <summary>Why the Host stopped.</summary>
public static class HostExitCodes
{
    public const int Normal = 0;
    public const int UsageFault = 1;
    public const int TestProfileFault = 2;
    public const int FolderHeld = 3;
    public const int EngineFault = 4;
}
