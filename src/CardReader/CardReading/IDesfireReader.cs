/*
 * DESFire commands on one card, obtained from IReader.CreateDesfireReader for a selected card
 * handle.
 */
using System.Collections.Generic;

namespace FensaRix.CardReader.CardReading
{
    /// <summary>
    /// DESFire commands on a selected card.
    /// </summary>
    public interface IDesfireReader
    {
        SelectApplicationAndAuthenticateResult SelectApplicationAndAuthenticate(uint application_id, byte key_number, byte[] key);
        FileSettingsInfo GetFileSettings(byte file_id);
        /// <summary>
        /// File bytes come back as a List&lt;byte&gt;, the form the CryptoHelper methods work on.
        /// </summary>
        List<byte> ReadFile(byte file_id, int file_length, bool encrypted);
        bool ClearAuthentication();
        long? ReadRandomUid(ReadRandomUidData data);
    }
}
