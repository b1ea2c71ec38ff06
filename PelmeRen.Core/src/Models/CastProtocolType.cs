/*
 * Bit flags, so a set of protocols combines with bitwise OR.
 */
namespace PelmeRen.Core.Models;

[Flags]
public enum CastProtocolType
{
    None        = 0,
    AirPlay     = 1 << 0,
    GoogleCast  = 1 << 1,
    Miracast    = 1 << 2,
    /// <summary>
    /// 1 | 2 | 4, so All has the value 7.
    /// </summary>
    All         = AirPlay | GoogleCast | Miracast
}
