/*
 * Holds the product flags and the set of licensed component ids of a key, and answers whether a
 * given component id is licensed.
 */
using System.Collections.Generic;

namespace AutoMate.Constructs.v11.Licensing
{
    /// <summary>A decoded licence key: product flags (1 = licensed) and the active component ids.</summary>
    public class LicenseKeyInfo
    {
        /// <summary>
        /// Duplicate ids collapse into one entry, and no ids gives an empty set. A null array makes
        /// the HashSet constructor throw ArgumentNullException.
        /// </summary>
        public LicenseKeyInfo(params int[] activeComponents)
        {
            ActiveComponents = new HashSet<int>(activeComponents);
        }

        public HashSet<int> ActiveComponents { get; private set; }
        public int AM_Premium { get; set; }
        public int AM_Professional { get; set; }
        public int AM_RunTime { get; set; }
        public int BPA_Standard_Execution { get; set; }
        public int BPA_Standard_Management { get; set; }
        public int BPA_Enterprise_Execution { get; set; }
        public int BPA_Enterprise_Management { get; set; }
        public int BPA_Agent { get; set; }

        public bool IsComponentActive(int licenseId) => ActiveComponents.Contains(licenseId);
    }
}
