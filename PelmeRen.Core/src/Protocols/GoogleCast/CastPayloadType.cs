/*
 * Marks whether a Google Cast payload is string or binary.
 */
namespace PelmeRen.Core.Protocols.GoogleCast;

public enum CastPayloadType
{
    String,
    Binary
}
