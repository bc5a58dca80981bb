using System;
using System.Collections.Generic;
using System.Linq;
using Prinetor.Windows.Shared.Models;

namespace Prinetor.Windows.Shared.Helpers
{
    public static class DnHelper
    {
        /// <summary>
        /// Drops every OU that is the same as, or lies under, another OU of the list, so subtree
        /// searches of what is left find each entry once. A null list gives null.
        /// </summary>
        public static List<OU> PruneSubDNsFromList(List<OU> ous)
        {
            if (ous == null) return null;

            var pruned = new List<OU>();
            foreach (var ou in ous)
            {
                if (pruned.Any(p => string.Equals(p.DistinguishedName, ou.DistinguishedName, StringComparison.OrdinalIgnoreCase))) continue;
                if (ous.Any(other => IsUnder(ou.DistinguishedName, other.DistinguishedName))) continue;
                pruned.Add(ou);
            }
            return pruned;
        }

        private static bool IsUnder(string dn, string parentDn)
        {
            return dn.Length > parentDn.Length
                && dn.EndsWith("," + parentDn, StringComparison.OrdinalIgnoreCase);
        }
    }
}
