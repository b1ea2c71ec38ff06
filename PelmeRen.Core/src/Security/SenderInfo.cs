using PelmeRen.Core.Models;

namespace PelmeRen.Core.Security;

/// <summary>
/// Avsändare som identifierats, med id, namn, adress och protokoll.
/// </summary>
public sealed record SenderInfo(string Id, string Name, string Address, CastProtocolType Protocol);
