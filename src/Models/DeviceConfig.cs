/*
 * Device setting enums; three of them give their members explicit values, so casting Static to int
 * yields 0x55.
 */
namespace MX36App.Models;

public enum Channel34Mode
{
    NormalInUse,
    Ignore,
    CopyOf12,
    MonoSumOf12
}

public enum IpAddressMode
{
    Dhcp = 0,
    Static = 0x55
}

public enum AesSyncMode
{
    Internal = 0,
    External = 0x88
}

public enum DanteAuxMode
{
    Ignored = 0,
    RoutedToMainOutputs = 0x28,
    FollowRemoteControl = 0x48
}
