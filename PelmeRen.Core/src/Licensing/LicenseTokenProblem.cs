/*
 * Names the problem found with a licence token; None means no problem, the other six each name one
 * failure.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelmeRen.Core.Models;

namespace PelmeRen.Core.Licensing;

public enum LicenseTokenProblem
{
    None,
    Malformed,
    UnknownKey,
    BadSignature,
    Expired,
    WrongDevice,
    VersionNotCovered
}
