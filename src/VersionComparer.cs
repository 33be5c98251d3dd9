/*
 * Orders dotted versions numerically part by part, so "1.10" follows "1.9"; missing or non-numeric
 * parts count as 0, making "1.0" equal "1" and null equal "".
 */
using System;
using System.Collections.Generic;

namespace ZenvaLix
{
    internal sealed class VersionComparer : IComparer<string>
    {
        internal static readonly VersionComparer Instance = new VersionComparer();

        public int Compare(string a, string b)
        {
            string[] x = (a ?? "").Split('.');
            string[] y = (b ?? "").Split('.');
            int n = Math.Max(x.Length, y.Length);
            for (int i = 0; i < n; i++)
            {
                long xi = 0, yi = 0;
                if (i < x.Length) { long.TryParse(x[i], out xi); }
                if (i < y.Length) { long.TryParse(y[i], out yi); }
                if (xi != yi) { return xi < yi ? -1 : 1; }
            }
            return 0;
        }
    }
}
