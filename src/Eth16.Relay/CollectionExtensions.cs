using System;
using System.Collections.Generic;

namespace Eth16.Relay
{
    public static class CollectionExtensions
    {
        public static string ToPrintableString(this List<int> list)
        {
            string output = string.Empty;
            foreach (var val in list)
            {
                output += "," + val;
            }
            // Each value is prefixed with a comma, so {1, 2} builds ",1,2" and trims to "1,2"; an
            // empty list gives an empty string.
            output = output.TrimStart(',');
            return output;
        }
    }
}
