/*
 * Checks CryptoHelper's CMAC subkey derivation and one-block CMAC against known AES-CMAC vectors,
 * and pins how its byte-list helpers behave on mismatched lengths and on rotation. Hex builds the
 * byte lists that both tests compare.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FensaRix.CardReader.CardReading.Utilities;
using Xunit;

namespace FensaRix.Selvovan.Reader.Tests
{
    public class CryptoHelperTests
    {
        /// <summary>
        /// Spaces are stripped, then each pair of characters is parsed as one base-16 byte; an odd
        /// trailing character is dropped because Length / 2 rounds down, e.g. "abc" gives [0xAB].
        /// </summary>
        internal static List<byte> Hex(string hex)
        {
            hex = hex.Replace(" ", "");
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToList();
        }

        // RFC 4493, AES-CMAC with the key 2b7e1516 28aed2a6 abf71588 09cf4f3c.
        [Fact]
        public void CmacGivesThePublishedTestVectors()
        {
            List<byte> key = Hex("2b7e151628aed2a6abf7158809cf4f3c");
            // Both subkeys start null and are filled by the call through the ref parameters.
            List<byte> k1 = null, k2 = null;
            CryptoHelper.GenerateCmacKey1CmacKey2(key, ref k1, ref k2);
            Assert.Equal(Hex("fbeed618357133667c85e08f7236a8de"), k1);
            Assert.Equal(Hex("f7ddac306ae266ccf90bc11ee46d513b"), k2);

            // A 16-byte zero vector; the last argument is the MAC length in bytes, so 8 keeps the
            // first half of the 16-byte tag, as the third assertion shows.
            List<byte> iv = new List<byte>(new byte[16]);
            Assert.Equal(Hex("bb1d6929e95937287fa37d129b756746"), CryptoHelper.CalculateCmacOneBlock(new List<byte>(), k1, k2, key, iv, 16));
            Assert.Equal(Hex("070a16b46b4d4144f79bdd9dd04a287c"),
                CryptoHelper.CalculateCmacOneBlock(Hex("6bc1bee22e409f96e93d7e117393172a"), k1, k2, key, iv, 16));
            Assert.Equal(Hex("070a16b46b4d4144"),
                CryptoHelper.CalculateCmacOneBlock(Hex("6bc1bee22e409f96e93d7e117393172a"), k1, k2, key, iv, 8));
        }

        [Fact]
        public void HelpersReturnNullOnMismatchedInput()
        {
            // Each mismatch yields null rather than an exception: XOR of 2 bytes with 1, a 2-byte
            // AES input that is no whole block, and an add into an empty list; a rotation moves
            // one byte, e.g. 010203 left is 020301.
            Assert.Null(CryptoHelper.XorArrayList(Hex("0102"), Hex("01")));
            Assert.Null(CryptoHelper.DoAesDecrypt(Hex("0102"), Hex("2b7e151628aed2a6abf7158809cf4f3c")));
            Assert.Null(CryptoHelper.AddToArrayList(new List<byte>(), Hex("0102"), 1, 2));
            Assert.Equal(Hex("020301"), CryptoHelper.RotateArrayListLeft(Hex("010203")));
            Assert.Equal(Hex("030102"), CryptoHelper.RotateArrayListRight(Hex("010203")));
        }
    }
}
