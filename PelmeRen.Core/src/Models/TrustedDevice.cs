namespace PelmeRen.Core.Models;

/// <summary>A sender the user chose to always allow; the settings keep a list of them.</summary>
public sealed record TrustedDevice;
