/*
 * Three security modes: Open, asking each time, or requiring a PIN.
 */
namespace PelmeRen.Core.Models;

public enum SecurityMode
{
    Open,
    AskEachTime,
    PinRequired
}
