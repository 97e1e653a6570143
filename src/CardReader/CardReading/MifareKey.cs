/*
 * Holds a key's bytes and compares keys by content, so two instances with the same bytes are equal
 * and hash alike.
 */
using System;

namespace FensaRix.CardReader.CardReading
{
    /// <summary>
    /// A 6-byte Mifare Classic key A.
    /// </summary>
    public class MifareKey
    {
        /// <summary>
        /// The caller's array is stored, not copied: changing it afterwards changes this key's
        /// equality and hash.
        /// </summary>
        public readonly byte[] Key;

        public MifareKey(byte[] key)
        {
            Key = key;
        }

        public override bool Equals(object obj)
        {
            MifareKey other = obj as MifareKey;
            return other != null && BitConverter.ToString(other.Key) == BitConverter.ToString(Key);
        }

        public override int GetHashCode()
        {
            return BitConverter.ToString(Key).GetHashCode();
        }

        public override string ToString()
        {
            return BitConverter.ToString(Key);
        }
    }
}
