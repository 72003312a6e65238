using System.Collections.Generic;

namespace VRC.PackageManagement.Core
{
    public static class Extensions
    {
        /// <summary>
        /// The first key whose value equals the given one, or the key type's default when none does.
        /// </summary>
        public static TKey FindFirstKeyByValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TValue value)
        {
            foreach (var pair in dictionary)
            {
                if (EqualityComparer<TValue>.Default.Equals(pair.Value, value)) return pair.Key;
            }
            return default;
        }

        public static int countBits(this uint value)
        {
            int count = 0;
            for (; value != 0; value &= value - 1) count++;
            return count;
        }

        /// <summary>
        /// The index of the lowest set bit, or -1 when no bit is set.
        /// </summary>
        public static int IndexOfBit(this uint value)
        {
            for (int i = 0; i < 32; i++)
            {
                if ((value & (1u << i)) != 0) return i;
            }
            return -1;
        }
    }
}
