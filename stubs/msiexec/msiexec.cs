// Stand-in for Windows Installer's msiexec.exe, for "/x {ProductCode}" alone (other switches are
// ignored): it removes the product's registration that the custom actions read, the Uninstall key
// under HKLM and the per-user Products key under HKCU, and exits 0; a product it does not find
// gives 1605 (ERROR_UNKNOWN_PRODUCT).
using System;
using System.Linq;
using Microsoft.Win32;

static class Msiexec
{
    static int Main(string[] args)
    {
        int x = Array.IndexOf(args, "/x");
        if (x < 0 || x + 1 >= args.Length) return 1639; // ERROR_INVALID_COMMAND_LINE
        string code = args[x + 1];
        bool found = Remove(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + code);
        found |= Remove(Registry.CurrentUser, @"Software\Microsoft\Installer\Products\" + Packed(code));
        return found ? 0 : 1605;
    }

    static bool Remove(RegistryKey root, string path)
    {
        using (RegistryKey key = root.OpenSubKey(path))
            if (key == null) return false;
        root.DeleteSubKeyTree(path);
        return true;
    }

    // Windows Installer packs a product code by reversing the characters of its first three groups
    // and each pair of the last two: {DD1C473C-B6A1-4F4E-BD83-14AA90AC6CB9} gives
    // C374C1DD1A6BE4F4DB3841AA09CAC69B.
    static string Packed(string code)
    {
        string[] g = code.Trim('{', '}').Split('-');
        string pairs = g[3] + g[4];
        return string.Concat(g.Take(3).Select(s => new string(s.Reverse().ToArray())))
            + string.Concat(Enumerable.Range(0, pairs.Length / 2).Select(i => pairs.Substring(2 * i + 1, 1) + pairs.Substring(2 * i, 1)));
    }
}
