using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace FensaRix.CardReader.CardReading.Utilities
{
    /// <summary>
    /// AES-128 block operations and byte list helpers for the DESFire driver. The AES calls work
    /// block by block (ECB, no padding): the caller does the CBC chaining. Every helper returns
    /// null on bad input instead of throwing.
    /// </summary>
    public static class CryptoHelper
    {
        private const int BlockSize = 16;

        public static List<byte> DoAesEncrypt(List<byte> data, List<byte> key)
        {
            return DoAes(data, key, true);
        }

        public static List<byte> DoAesDecrypt(List<byte> data, List<byte> key)
        {
            return DoAes(data, key, false);
        }

        private static List<byte> DoAes(List<byte> data, List<byte> key, bool encrypt)
        {
            if (data == null || key == null || data.Count == 0 || (data.Count % BlockSize) != 0)
            {
                return null;
            }

            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Mode = CipherMode.ECB;
                    aes.Padding = PaddingMode.None;
                    aes.Key = key.ToArray();
                    using (ICryptoTransform transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                    {
                        byte[] input = data.ToArray();
                        return new List<byte>(transform.TransformFinalBlock(input, 0, input.Length));
                    }
                }
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        /// <summary>
        /// Byte-wise XOR of two lists of the same length.
        /// </summary>
        public static List<byte> XorArrayList(List<byte> a, List<byte> b)
        {
            if (a == null || b == null || a.Count != b.Count)
            {
                return null;
            }

            return XorArrayList(a, 0, a.Count, b);
        }

        /// <summary>
        /// XOR of key into data[offset .. offset + length).
        /// </summary>
        public static List<byte> XorArrayList(List<byte> data, int offset, int length, List<byte> key)
        {
            if (data == null || key == null || offset < 0 || length > key.Count || offset + length > data.Count)
            {
                return null;
            }

            List<byte> result = new List<byte>(data);
            for (int i = 0; i < length; i++)
            {
                result[offset + i] = (byte)(data[offset + i] ^ key[i]);
            }
            return result;
        }

        public static List<byte> CopyArrayList(List<byte> source)
        {
            return source == null ? null : new List<byte>(source);
        }

        public static List<byte> RotateArrayListLeft(List<byte> data)
        {
            if (data == null || data.Count == 0)
            {
                return data;
            }

            List<byte> result = new List<byte>(data);
            result.RemoveAt(0);
            result.Add(data[0]);
            return result;
        }

        public static List<byte> RotateArrayListRight(List<byte> data)
        {
            if (data == null || data.Count == 0)
            {
                return data;
            }

            List<byte> result = new List<byte>(data);
            result.RemoveAt(result.Count - 1);
            result.Insert(0, data[data.Count - 1]);
            return result;
        }

        /// <summary>
        /// Appends source[offset .. offset + count) to destination.
        /// </summary>
        public static List<byte> AddToArrayList(List<byte> destination, List<byte> source, int offset, int count)
        {
            if (destination == null || source == null || offset < 0 || count < 0 || offset + count > source.Count)
            {
                return null;
            }

            List<byte> result = new List<byte>(destination);
            result.AddRange(source.GetRange(offset, count));
            return result;
        }

        /// <summary>
        /// CMAC subkeys (NIST SP 800-38B): L = AES(key, 0), K1 = L &lt;&lt; 1, K2 = K1 &lt;&lt; 1,
        /// each shift followed by XOR 0x87 into the last byte when the top bit falls out.
        /// </summary>
        public static void GenerateCmacKey1CmacKey2(List<byte> key, ref List<byte> cmacKey1, ref List<byte> cmacKey2)
        {
            List<byte> l = DoAesEncrypt(new List<byte>(new byte[BlockSize]), key);
            cmacKey1 = l == null ? null : ShiftLeftOneBit(l);
            cmacKey2 = cmacKey1 == null ? null : ShiftLeftOneBit(cmacKey1);
        }

        private static List<byte> ShiftLeftOneBit(List<byte> data)
        {
            List<byte> result = new List<byte>(data.Count);
            for (int i = 0; i < data.Count; i++)
            {
                int next = i + 1 < data.Count ? data[i + 1] >> 7 : 0;
                result.Add((byte)((data[i] << 1) | next));
            }
            if ((data[0] & 0x80) != 0)
            {
                result[result.Count - 1] ^= 0x87;
            }
            return result;
        }

        /// <summary>
        /// CMAC of at most one block, chained from iv: a whole block is XORed with subkey 1,
        /// a shorter one is padded with 0x80 and zeros and XORed with subkey 2. Returns the first
        /// macLength bytes of the result.
        /// </summary>
        public static List<byte> CalculateCmacOneBlock(List<byte> data, List<byte> cmacKey1, List<byte> cmacKey2, List<byte> sessionKey, List<byte> iv, int macLength)
        {
            if (data == null || data.Count > BlockSize || cmacKey1 == null || cmacKey2 == null)
            {
                return null;
            }

            List<byte> block = new List<byte>(data);
            List<byte> subKey = cmacKey1;
            if (block.Count < BlockSize)
            {
                block.Add(0x80);
                while (block.Count < BlockSize)
                {
                    block.Add(0x00);
                }
                subKey = cmacKey2;
            }

            List<byte> mac = DoAesEncrypt(XorArrayList(XorArrayList(block, subKey), iv), sessionKey);
            return mac == null ? null : mac.GetRange(0, Math.Min(macLength, mac.Count));
        }
    }
}
