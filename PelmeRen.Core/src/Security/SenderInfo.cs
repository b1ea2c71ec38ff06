using PelmeRen.Core.Models;

namespace PelmeRen.Core.Security;

/// <summary>
/// A sender that has been identified, with its id, name, address and protocol.
/// </summary>
public sealed record SenderInfo(string Id, string Name, string Address, CastProtocolType Protocol);
