/*
 * Parses a dotted version string into non-negative integer parts and an optional suffix taken
 * after the first '-', and orders versions by those parts, then by suffix. The constructor does
 * all validation, so each built instance holds at least one part. Comparisons pad the shorter part
 * list with zeros through Part. The operators go through Compare so that a null left operand
 * orders below any version and two nulls are equal. ToString drops the suffix unless asked for it.
 */
using System;
using System.Linq;

namespace DaltaDor.Models
{
    /// <summary>
    /// A dotted version such as "2.18.0.9", compared numerically part by part (missing parts count
    /// as 0), with an optional pre-release suffix after '-' that orders before the plain version.
    /// </summary>
    public class SamVer : IComparable<SamVer>
    {
        private readonly int[] parts;
        private readonly string suffix;

        /// <param name="lenient">Accepts what installed software reports, such as "v14.40.33810.00" or
        /// "8.0.11 (x64)": a leading 'v' and anything after the first blank are dropped.</param>
        public SamVer(string version, bool lenient)
        {
            // A null version throws before anything else. Surrounding whitespace is removed in
            // both modes.
            string text = (version ?? throw new ArgumentNullException(nameof(version))).Trim();
            if (lenient)
            {
                // Without lenient, "v1.2" keeps its 'v' and fails parsing below with a
                // FormatException.
                text = text.TrimStart('v', 'V').Split(' ')[0];
            }
            // Only the first '-' splits. "1.0-beta-2" gives suffix "beta-2". "1.0-" gives an empty
            // but non-null suffix, which still orders before "1.0".
            int dash = text.IndexOf('-');
            if (dash >= 0)
            {
                this.suffix = text.Substring(dash + 1);
                text = text.Substring(0, dash);
            }
            var numbers = text.Split('.');
            this.parts = new int[numbers.Length];
            for (int i = 0; i < numbers.Length; i++)
            {
                if (!int.TryParse(numbers[i], out this.parts[i]) || this.parts[i] < 0)
                {
                    throw new FormatException("'" + version + "' is not a dotted version");
                }
            }
        }

        public int CompareTo(SamVer other)
        {
            if (other is null)
            {
                return 1;
            }
            for (int i = 0; i < Math.Max(this.parts.Length, other.parts.Length); i++)
            {
                int result = this.Part(i).CompareTo(other.Part(i));
                if (result != 0)
                {
                    return result;
                }
            }
            // When either side has no suffix, a plain version orders above a suffixed one: 2.0
            // against 2.0-rc1 gives 1. Two plain versions give 0.
            if (this.suffix == null || other.suffix == null)
            {
                return (this.suffix == null ? 1 : 0) - (other.suffix == null ? 1 : 0);
            }
            // Suffixes compare ordinally, character by character, so "rc10" orders before "rc2".
            return string.CompareOrdinal(this.suffix, other.suffix);
        }

        private int Part(int index) => index < this.parts.Length ? this.parts[index] : 0;

        /// <summary>
        /// The suffix is left out and each part is rewritten as a plain integer, so
        /// "14.40.33810.00-rc" prints "14.40.33810.0".
        /// </summary>
        public override string ToString() => this.ToString(false);

        /// <param name="withSuffix">Whether the pre-release suffix is written.</param>
        public string ToString(bool withSuffix)
        {
            string text = string.Join(".", this.parts.Select(p => p.ToString()));
            return withSuffix && this.suffix != null ? text + "-" + this.suffix : text;
        }

        /// <summary>
        /// A null left operand gives -1 against any version and 0 against null. A non-null left
        /// operand defers to CompareTo, which handles a null right operand.
        /// </summary>
        private static int Compare(SamVer left, SamVer right) => left is null ? (right is null ? 0 : -1) : left.CompareTo(right);

        public static bool operator <(SamVer left, SamVer right) => Compare(left, right) < 0;

        public static bool operator >(SamVer left, SamVer right) => Compare(left, right) > 0;

        public static bool operator <=(SamVer left, SamVer right) => Compare(left, right) <= 0;

        public static bool operator >=(SamVer left, SamVer right) => Compare(left, right) >= 0;
    }
}
