using System;
using System.IO;

namespace PelmeRen.Core.Utils;

/// <summary>
/// Per-user choices written by the installer to install-choice.txt.
/// </summary>
public static class InstallerChoices
{
    /// <summary>
    /// Matches only lines in name=yes form, trimmed and case-insensitive, for example " Reports =
    /// YES ". The value is split at the first '=' only. Any line that matches returns true, even if
    /// another line says no.
    /// </summary>
    public static bool IsYes(string appFolder, string name)
    {
        try
        {
            string p = Path.Combine(appFolder, "install-choice.txt");
            if (!File.Exists(p)) return false;
            foreach (string line in File.ReadAllLines(p))
            {
                string[] kv = line.Split('=', 2);
                if (kv.Length == 2 && kv[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase)
                    && kv[1].Trim().Equals("yes", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch { /* ignore: an unreadable file means "no" */ }
        return false;
    }
}
