/*
 * Builds a tab-separated header from an enum's member names in the order Enum.GetNames returns
 * them, snake-casing each, and counts those members.
 */
using System;
using System.Linq;
using System.Text;

namespace DiagLayer;

internal static class TsvColumns
{
    internal static string Header<TColumn>() where TColumn : struct, Enum
    {
        return string.Join("\t", Enum.GetNames(typeof(TColumn)).Select(SnakeCase));
    }

    internal static int Count<TColumn>() where TColumn : struct, Enum
    {
        return Enum.GetNames(typeof(TColumn)).Length;
    }

    private static string SnakeCase(string name)
    {
        var b = new StringBuilder(name.Length + 4);
        foreach (char c in name)
        {
            // Each uppercase letter after the first character gets an underscore, so RowCount
            // becomes row_count, and consecutive capitals split apart: IPAddr becomes i_p_addr.
            if (char.IsUpper(c) && b.Length > 0)
            {
                b.Append('_');
            }
            b.Append(char.ToLowerInvariant(c));
        }
        return b.ToString();
    }
}
