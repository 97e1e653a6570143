/*
 * Runs card commands through the Windows smart card API. Each public method builds a native
 * command; SendCommandAndGetAllData gathers every chained answer frame, and
 * SendCommandAndGetAnswer wraps a single frame in an APDU and calls SCardTransmit. Authenticate
 * does an AES challenge-response with a caller key and fills SessionKey, the CMAC subkeys and
 * CurrentXorData, the chaining vector that this class and the card must advance in lockstep. After
 * that, every command and answer has to go through UpdateXorDataForPlainCommand and a MAC or CRC
 * check in the card's order, or later checks fail. Card removal comes out as CardRemovedException;
 * other failures are logged to LogString and returned as null, false or a negative code.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using FensaRix.CardReader.CardReading.Utilities;

namespace FensaRix.CardReader.CardReading.Reader.Omnikey
{
    public class DesFireDriver : IDesfireReader
    {
        const byte FileCommunicationTypePlain = 0x00;
        const byte FileCommunicationTypeMaced = 0x01;
        const byte FileCommunicationTypeAes = 0x03;

        const byte TransparentData_AuthenticateLegacy = 0x0a;
        const byte TransparentData_AuthenticateIso = 0x1a;
        const byte TransparentData_AuthenticateAes = 0xaa;
        const byte TransparentData_GetKeySettings = 0x45;
        const byte TransparentData_GetCardUid = 0x51;
        const byte TransparentData_SelectApplication = 0x5a;
        const byte TransparentData_GetVersion = 0x60;
        const byte TransparentData_GetKeyVersion = 0x64;
        const byte TransparentData_GetApplicationIds = 0x6a;
        const byte TransparentData_GetFileIds = 0x6f;
        const byte TransparentData_GetSendAdditionalData = 0xaf;
        const byte TransparentData_ReadData = 0xbd;
        const byte TransparentData_GetFileSettings = 0xf5;

        const byte TransparentData_StatusOk = 0x00;
        const byte TransparentData_Answer1_Ok = 0x91;
        const byte TransparentData_Answer2_Ok = 0x00;
        const byte TransparentData_Answer2_NoChanges = 0x0c;
        const byte TransparentData_Answer2_OutOfEeprom = 0x0e;
        const byte TransparentData_Answer2_IllegalCommandCode = 0x1c;
        const byte TransparentData_Answer2_IntegrityError = 0x1e;
        const byte TransparentData_Answer2_NoSuchKey = 0x40;
        const byte TransparentData_Answer2_LengthError = 0x7e;
        const byte TransparentData_Answer2_PermissionDenied = 0x9d;
        const byte TransparentData_Answer2_ParameterError = 0x9e;
        const byte TransparentData_Answer2_ApplicationNotFound = 0xa0;
        const byte TransparentData_Answer2_ApplicationIntegrityError = 0xa1;
        const byte TransparentData_Answer2_AuthenticationError = 0xae;
        const byte TransparentData_Answer2_AdditionalFrame = 0xaf;
        const byte TransparentData_Answer2_BoundaryError = 0xbe;
        const byte TransparentData_Answer2_PiccIntegrityError = 0xc1;
        const byte TransparentData_Answer2_CommandAborted = 0xca;
        const byte TransparentData_Answer2_PiccDisabledError = 0xcd;
        const byte TransparentData_Answer2_CountError = 0xce;
        const byte TransparentData_Answer2_DuplicateError = 0xde;
        const byte TransparentData_Answer2_EepromError = 0xee;
        const byte TransparentData_Answer2_FileNotFound = 0xf0;
        const byte TransparentData_Answer2_FileIntegrityError = 0xf1;

        /// <summary>
        /// Size of the CRC-32 that follows the data inside a decrypted answer.
        /// </summary>
        const int DesFireCrcLength = 4;
        
        /// <summary>
        /// Native card handle given to SCardTransmit for every frame.
        /// </summary>
        nint Handle;
        /// <summary>
        /// In-memory log filled by Log and emptied by GetAndClearLog.
        /// </summary>
        string LogString = "";
        /// <summary>
        /// Null until Authenticate derives a key. While it is null, UpdateXorDataForPlainCommand
        /// and CheckAndRemoveAnswerMac do nothing.
        /// </summary>
        List<byte> SessionKey;
        List<byte> CmacKey1;
        List<byte> CmacKey2;
        /// <summary>
        /// The 16-byte chaining vector. It is zeros right after Authenticate, then each CMAC or
        /// last ciphertext block replaces it so it stays equal to the card's.
        /// </summary>
        List<byte> CurrentXorData;

        public DesFireDriver(nint handle)
        {
            Handle = handle;
        }

        public class VersionInfo
        {
            public string HwVer = "";
            public string SwVer = "";
            public string Remainder = "";
        }

        public class KeySettingsInfo
        {
            public byte KeyStatus;
            public byte KeyCount;
        }

        /// <summary>
        /// Needs at least 12 data bytes from all frames combined. Bytes 3 and 4 make HwVer and
        /// bytes 10 and 11 make SwVer, in decimal: the bytes 1 and 0 give "1.0". Each byte from
        /// index 12 on goes into Remainder as two hex digits and a space.
        /// </summary>
        public VersionInfo GetVersion()
        {
            try
            {
                List<byte> answer = SendCommandAndGetAllData(TransparentData_GetVersion, null);
                if (answer == null)
                    return null;

                if (answer.Count < 12)
                    return null;

                VersionInfo version = new VersionInfo();

                version.HwVer = answer[3].ToString() + "." + answer[4].ToString();
                version.SwVer = answer[10].ToString() + "." + answer[11].ToString();
                version.Remainder = "";

                for (int i = 12; i < answer.Count; i++)
                {
                    version.Remainder += answer[i].ToString("X2") + " ";
                }

                return version;
            }
            catch (CardRemovedException e)
            {
                // Card removal goes on to the caller, while every other exception is logged and
                // becomes a failure result. The same split is used in each public method.
                throw e;
            }
            catch (System.Exception e)
            {
                Log("Exception in GetVersion: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Each id is 3 bytes, least significant first, so 0x01 0x02 0x03 becomes 0x030201.
        /// </summary>
        public List<uint> GetApplicationIds()
        {
            try
            {
                List<byte> answer = SendCommandAndGetAllData(TransparentData_GetApplicationIds, null);
                if (answer == null)
                    return null;

                // A data length that is not a multiple of 3 gives null. An empty answer gives an
                // empty list.
                if (answer.Count % 3 != 0)
                    return null;

                List<uint> list = new List<uint>();
                for (int i = 0; i < answer.Count; i += 3)
                {
                    uint dword = 0;
                    dword |= answer[i + 2];
                    dword <<= 8;
                    dword |= answer[i + 1];
                    dword <<= 8;
                    dword |= answer[i + 0];

                    list.Add(dword);
                }

                return list;
            }
            catch (CardRemovedException e)
            {
                throw e;
            }
            catch (System.Exception e)
            {
                Log("Exception in GetApplicationIds: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Sends the low 24 bits of appl_id, least significant byte first, and drops any higher
        /// bits. Success needs an OK status with no data at all.
        /// </summary>
        public bool SelectApplication(uint appl_id)
        {
            try
            {
                byte[] parameters = new byte[3];
                parameters[0] = (byte)((appl_id >> 0) & 0xff);
                parameters[1] = (byte)((appl_id >> 8) & 0xff);
                parameters[2] = (byte)((appl_id >> 16) & 0xff);

                List<byte> answer = SendCommandAndGetAllData(TransparentData_SelectApplication, parameters);
                if (answer == null)
                    return false;

                if (answer.Count != 0)
                    return false;

                return true;
            }
            catch (CardRemovedException e)
            {
                throw e;
            }
            catch (System.Exception e)
            {
                Log("Exception in SelectApplication: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the first two data bytes, KeyStatus then KeyCount, once the MAC has been checked
        /// and removed. Fewer than two bytes left gives null.
        /// </summary>
        public KeySettingsInfo GetKeySettings()
        {
            try
            {
                List<byte> answer = SendCommandAndGetAllData(TransparentData_GetKeySettings, null);
                if (answer == null)
                    return null;

                // The card advances its chaining vector over this plain command and its MACed
                // answer, so the local copy is updated to match. Without this, the next MAC check
                // would fail.
                UpdateXorDataForPlainCommand(TransparentData_GetKeySettings, null);
                if (!CheckAndRemoveAnswerMac(answer))
                    return null;

                if (answer.Count < 2)
                    return null;

                KeySettingsInfo info = new KeySettingsInfo();
                info.KeyStatus = answer[0];
                info.KeyCount = answer[1];
                return info;
            }
            catch (CardRemovedException e)
            {
                throw e;
            }
            catch (System.Exception e)
            {
                Log("Exception in GetKeySettings: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the version byte, 0 to 255, on success. It returns -1 for no answer or a MAC
        /// mismatch, -2 when the answer after MAC removal is not exactly one byte, and -3 for any
        /// other exception.
        /// </summary>
        public int GetKeyVersion(byte key_number)
        {
            try
            {
                byte[] parameters = new byte[1];
                parameters[0] = key_number;

                List<byte> answer = SendCommandAndGetAllData(TransparentData_GetKeyVersion, parameters);
                if (answer == null)
                    return -1;

                // The key number is chained together with the command byte, because the card MACs
                // over the whole command.
                UpdateXorDataForPlainCommand(TransparentData_GetKeyVersion, new List<byte>(parameters));
                if (!CheckAndRemoveAnswerMac(answer))
                    return -1;

                if (answer.Count != 1)
                    return -2;

                return (int)answer[0];
            }
            catch (CardRemovedException e)
            {
                throw e;
            }
            catch (System.Exception e)
            {
                Log("Exception in GetKeyVersion: " + e.Message);
                return -3;
            }
        }

        /// <summary>
        /// Returns the remaining data bytes as file ids once the MAC is removed. Before
        /// authentication the answer is returned as received.
        /// </summary>
        public List<byte> GetFileIds()
        {
            try
            {
                List<byte> answer = SendCommandAndGetAllData(TransparentData_GetFileIds, null);
                if (answer == null)
                    return null;

                UpdateXorDataForPlainCommand(TransparentData_GetFileIds, null);
                if (!CheckAndRemoveAnswerMac(answer))
                    return null;

                return answer;
            }
            catch (CardRemovedException e)
            {
                throw e;
            }
            catch (System.Exception e)
            {
                Log("Exception in GetFileIds: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Parses the settings and then checks the 8-byte MAC at the end of the answer itself.
        /// Unlike CheckAndRemoveAnswerMac, it does this without first testing for a session key.
        /// </summary>
        public FileSettingsInfo GetFileSettings(byte file_id)
        {
            try
            {
                List<byte> parameters = new List<byte>();
                parameters.Add(file_id);

                List<byte> answer = SendCommandAndGetAllData(TransparentData_GetFileSettings, parameters.ToArray());
                // The vector moves forward for the command before the null check, so it also
                // advances when no answer arrives.
                UpdateXorDataForPlainCommand(TransparentData_GetFileSettings, parameters);

                if (answer == null)
                    return null;
                
                // Seven bytes are the least the parser reads: type, communication type, two
                // attribute bytes and three length bytes.
                if (answer.Count < 7)
                    return null;

                FileSettingsInfo info = new FileSettingsInfo();
                // The multi-byte fields are little-endian. Attributes come from bytes 2 and 3, and
                // the length from bytes 4 to 6, so 0x20 0x00 0x00 gives 32.
                info.FileType = answer[0];
                info.CommunicationType = answer[1];
                int attributes = answer[3];
                attributes <<= 8;
                attributes |= answer[2];
                info.FileAttributes = attributes;
                int length = answer[6];
                length <<= 8;
                length |= answer[5];
                length <<= 8;
                length |= answer[4];
                info.Length = length;

                // The last 8 bytes are the MAC. The bytes before it, plus a 0 status byte, are the
                // data it covers.
                int mac_start = answer.Count - 8;

                List<byte> mac_data = new List<byte>();
                for (int i = 0; i < mac_start; i++)
                {
                    mac_data.Add(answer[i]);
                }
                mac_data.Add(0);

                // The 8-byte CMAC must match the received MAC. Only after a match does the full
                // 16-byte CMAC over the same data become the new vector.
                List<byte> mac = Utilities.CryptoHelper.CalculateCmacOneBlock(mac_data, CmacKey1, CmacKey2, SessionKey, CurrentXorData, 8);
                for (int i = 0; i < mac.Count; i++)
                {
                    if (mac[i] != answer[mac_start + i])
                    {
                        return null;
                    }
                }

                CurrentXorData = Utilities.CryptoHelper.CalculateCmacOneBlock(mac_data, CmacKey1, CmacKey2, SessionKey, CurrentXorData, 16);

                return info;

            }
            catch (CardRemovedException e)
            {
                throw e;
            }
            catch (System.Exception e)
            {
                Log("Exception in GetFileSettings: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Stops at the first step that fails and reports which one. If the select fails, no
        /// authentication is tried.
        /// </summary>
        public SelectApplicationAndAuthenticateResult SelectApplicationAndAuthenticate(uint application_id, byte key_number, byte[] key)
        {
            if (!SelectApplication(application_id))
                return SelectApplicationAndAuthenticateResult.SelectApplicationFailed;

            if (!Authenticate(key_number, new List<byte>(key)))
                return SelectApplicationAndAuthenticateResult.AuthenticateFailed;

            return SelectApplicationAndAuthenticateResult.Success;
        }
        
        /// <summary>
        /// Runs a three-pass AES exchange with a 16-byte key, chaining blocks as in CBC with
        /// CurrentXorData as the vector. On success SessionKey, CmacKey1 and CmacKey2 are set, and
        /// the vector is back to zeros.
        /// </summary>
        public bool Authenticate(byte key_number, List<byte> key)
        {
            try
            {
                // Clearing the old session first means a run that fails before the key is derived
                // leaves no session key, so later commands skip MAC handling.
                SessionKey = null;
                CmacKey1 = null;
                CmacKey2 = null;
                CurrentXorData = null;

                // 16 is both the AES block size and the key size. The vector for the exchange
                // starts as 16 zeros.
                int key_length = 16;

                CurrentXorData = new List<byte>();
                for (int i = 0; i < key_length; i++)
                {
                    CurrentXorData.Add(0);       
                }


                List<byte> answer = new List<byte>();
                byte[] parameters = new byte[1];
                parameters[0] = key_number;
                answer = SendCommandAndGetAnswer(TransparentData_AuthenticateAes, parameters);

                if (answer == null)
                    return false;

                // The first answer must be one 16-byte encrypted nonce followed by
                // TransparentData_Answer1_Ok and the additional-frame code.
                if (answer.Count != key_length + 2)
                    return false;

                if (answer[answer.Count - 2] != TransparentData_Answer1_Ok || answer[answer.Count - 1] != TransparentData_Answer2_AdditionalFrame)
                    return false;

                answer.RemoveAt(answer.Count - 1);
                answer.RemoveAt(answer.Count - 1);

                List<byte> answer1 = new List<byte>();
                List<byte> answer2 = new List<byte>();


                // Decrypting and XORing with the current vector gives the card's nonce. The
                // received ciphertext then becomes the next vector.
                answer1 = Utilities.CryptoHelper.DoAesDecrypt(answer, key);
                answer1 = Utilities.CryptoHelper.XorArrayList(answer1, CurrentXorData);
                if (answer1 == null)
                    return false;

                if (answer1.Count != key_length)
                    return false;

                CurrentXorData = Utilities.CryptoHelper.CopyArrayList(answer);
                if (CurrentXorData == null)
                    return false;

                // Keeps the card's nonce unrotated for the session key, because answer1 is rotated
                // next.
                List<byte> answer_a = Utilities.CryptoHelper.CopyArrayList(answer1);

                answer1 = Utilities.CryptoHelper.RotateArrayListLeft(answer1);

                List<byte> command_b = new List<byte>();
                List<byte> random_b = new List<byte>();
                // Our own 16-byte nonce comes from a cryptographic random source. random_b keeps a
                // copy for the final check.
                byte[] random_bytes = new byte[key_length];
                using (RandomNumberGenerator rand = RandomNumberGenerator.Create())
                {
                    rand.GetBytes(random_bytes);
                }
                for (int i = 0; i < key_length; i++)
                {
                    byte rnd = random_bytes[i];
                    command_b.Add(rnd);
                    random_b.Add(rnd);
                }

                // Our nonce and the rotated card nonce are encrypted as two chained blocks. Each
                // is XORed with the previous ciphertext before encryption, and the 32 bytes go out
                // in one additional-frame command.
                command_b = Utilities.CryptoHelper.XorArrayList(command_b, CurrentXorData);
                List<byte> answer1_1 = Utilities.CryptoHelper.DoAesEncrypt(command_b, key);
                if (answer1_1 == null)
                    return false;

                CurrentXorData = Utilities.CryptoHelper.CopyArrayList(answer1_1);
                
                answer1 = Utilities.CryptoHelper.XorArrayList(answer1, CurrentXorData);
                List<byte> answer1_2 = Utilities.CryptoHelper.DoAesEncrypt(answer1, key);
                if (answer1_2 == null)
                    return false;

                CurrentXorData = Utilities.CryptoHelper.CopyArrayList(answer1_2);

                answer2.Clear();
                for (int i = 0; i < answer1_1.Count; i++)
                {
                    answer2.Add(answer1_1[i]);
                }
                for (int i = 0; i < answer1_2.Count; i++)
                {
                    answer2.Add(answer1_2[i]);
                }

                answer = SendCommandAndGetAnswer(TransparentData_GetSendAdditionalData, answer2.ToArray());

                if (answer == null)
                    return false;

                // The card must now send one 16-byte block and a plain OK status, not another
                // frame.
                if (answer.Count != key_length + 2)
                    return false;

                if (answer[answer.Count - 2] != TransparentData_Answer1_Ok || answer[answer.Count - 1] != TransparentData_StatusOk)
                    return false;

                answer.RemoveAt(answer.Count - 1);
                answer.RemoveAt(answer.Count - 1);

                // The card's block decrypts to our nonce rotated. Rotating it right must give
                // random_b byte for byte, which shows the card holds the same key.
                answer1 = Utilities.CryptoHelper.DoAesDecrypt(answer, key);
                answer1 = Utilities.CryptoHelper.XorArrayList(answer1, CurrentXorData);
                if (answer1 == null)
                    return false;

                if (answer1.Count != random_b.Count)
                    return false;

                CurrentXorData = Utilities.CryptoHelper.CopyArrayList(answer);

                answer1 = Utilities.CryptoHelper.RotateArrayListRight(answer1);

                for (int i = 0; i < answer1.Count; i++)
                {
                    if (answer1[i] != random_b[i])
                        return false;
                }

                // Our nonce is passed as random_a and the card's as random_b.
                if (!GenerateSessionKey(random_b, answer_a))
                    return false;

                GenerateSubKeys(SessionKey);

                // MAC chaining for the new session restarts from 16 zero bytes.
                CurrentXorData.Clear();
                for (int i = 0; i < key_length; i++)
                {
                    CurrentXorData.Add(0);
                }
                
                return true;
            }
            catch (CardRemovedException e)
            {
                throw e;
            }
            catch (System.Exception e)
            {
                Log("Exception in Authenticate: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Selecting application 0 on the card drops its authentication. This catch takes every
        /// exception, so card removal also ends as false here.
        /// </summary>
        public bool ClearAuthentication()
        {
            try
            {
                return SelectApplication(0);
            }
            catch (System.Exception e)
            {
                Log("Exception in ClearAuthentication: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads file_length bytes in chunks, each a separate ReadData command with its own
        /// integrity check. A failed chunk discards everything read and returns null. A file_length
        /// of 0 or less returns an empty list.
        /// </summary>
        public List<byte> ReadFile(byte file_id, int file_length, bool encrypted)
        {
            try
            {

                List<byte> file_data = new List<byte>();
                
                int chunk_size = 0;
                if (encrypted)
                {
                    // Twelve data bytes plus the 4-byte CRC fill one 16-byte AES block. A MACed
                    // chunk is 8 data bytes followed by an 8-byte MAC. A 30-byte encrypted file is
                    // read as chunks of 12, 12 and 6.
                    chunk_size = 12;
                }
                else
                {
                    chunk_size = 8;
                }

                int tot_length = chunk_size;
                int offset = 0;
                while (offset < file_length)
                {
                    uint toffset = (uint)(0x007fffff & offset);
                    tot_length = file_length - offset;
                    if (tot_length > chunk_size)
                        tot_length = chunk_size;

                    // Parameters are the file id, then a 3-byte offset and a 3-byte length, each
                    // least significant byte first.
                    List<byte> parameters = new List<byte>();
                    parameters.Add(file_id);
                    parameters.Add((byte)((toffset >> 0) & 0xff));
                    parameters.Add((byte)((toffset >> 8) & 0xff));
                    parameters.Add((byte)((toffset >> 16) & 0xff));
                    parameters.Add((byte)(tot_length & 0xff));
                    parameters.Add((byte)((tot_length >> 8) & 0xff));
                    parameters.Add((byte)((tot_length >> 16) & 0xff));

                    // The command is chained before its answer is checked, so the CRC or MAC is
                    // verified against the same vector the card used.
                    UpdateXorDataForPlainCommand(TransparentData_ReadData, parameters);

                    List<byte> answer = SendCommandAndGetAllData(TransparentData_ReadData, parameters.ToArray());
                    if (answer == null)
                        return null;

                    // An empty data answer counts as failure, because every chunk must carry its
                    // check bytes.
                    if (answer.Count <= 0)
                        return null;                    

                    if (encrypted)
                    {
                        List<byte> answer_decrypted = new List<byte>();

                        // Decrypting and XORing with the vector recovers the block. The received
                        // ciphertext becomes the next vector.
                        answer_decrypted = Utilities.CryptoHelper.DoAesDecrypt(answer, SessionKey);
                        answer_decrypted = Utilities.CryptoHelper.XorArrayList(answer_decrypted, CurrentXorData);
                        CurrentXorData = Utilities.CryptoHelper.CopyArrayList(answer);

                        List<byte> answer_crc_data = new List<byte>();
                        for (int i = 0; i < tot_length; i++)
                        {
                            answer_crc_data.Add(answer_decrypted[i]);
                        }
                        // The CRC covers this chunk's data plus a 0 status byte. It must equal the
                        // 4 bytes right after the data, so a 6-byte last chunk is checked against
                        // bytes 6 to 9.
                        answer_crc_data.Add(0);

                        List<byte> crc = DesFireCrc32(answer_crc_data, answer_crc_data.Count);
                        for (int i = 0; i < DesFireCrcLength; i++)
                        {
                            if (answer_decrypted[tot_length + i] != crc[i])
                            {
                                file_data.Clear();
                                return null;
                            }
                        }

                        for (int i = 0; i < tot_length; i++)
                        {
                            file_data.Add(answer_decrypted[i]);
                        }

                    }
                    else
                    {
                        List<byte> answer_data = new List<byte>();                        
                        for (int i = 0; i < tot_length; i++)
                        {
                            answer_data.Add(answer[i]);
                        }
                        // The MAC covers the data plus a 0 status byte. The 8-byte CMAC must match
                        // the 8 bytes after the data, and the full 16-byte CMAC then becomes the
                        // vector.
                        answer_data.Add(0);

                        List<byte> mac = Utilities.CryptoHelper.CalculateCmacOneBlock(answer_data, CmacKey1, CmacKey2, SessionKey, CurrentXorData, 8);
                        for (int i = 0; i < mac.Count; i++)
                        {
                            if (mac[i] != answer[tot_length + i])
                            {
                                file_data.Clear();
                                return null;
                            }
                        }                        
                        for (int i = 0; i < tot_length; i++)
                        {
                            file_data.Add(answer[i]);
                        }

                        CurrentXorData = Utilities.CryptoHelper.CalculateCmacOneBlock(answer_data, CmacKey1, CmacKey2, SessionKey, CurrentXorData, 16);
                    }
                    
                    offset += tot_length;
                }

                return file_data;
            }
            catch (CardRemovedException e)
            {
                throw e;
            }
            catch (System.Exception e)
            {
                Log("Exception in ReadFile: " + e.Message);
                return null;
            }
        }


        /// <summary>
        /// Sends cmd once, then keeps sending the additional-frame command without data while more
        /// frames follow. Each frame's data is appended without its 2 status bytes. If any frame
        /// fails, the whole result is null and the collected data is lost.
        /// </summary>
        private List<byte> SendCommandAndGetAllData(byte cmd, byte[] data)
        {            
            try
            {
                List<byte> real_data = new List<byte>();

                List<byte> answer = null;
                bool isready = false;
                do
                {
                    answer = SendCommandAndGetAnswer(cmd, data);
                    if (answer == null)
                        return null;

                    if (answer.Count < 1)
                        return null;


                    for (int i = 0; i < answer.Count - 2; i++)
                    {
                        real_data.Add(answer[i]);
                    }
                    
                    // Only the last status byte decides whether another frame is requested.
                    isready = (answer[answer.Count - 1] != TransparentData_Answer2_AdditionalFrame);

                    cmd = TransparentData_GetSendAdditionalData;
                    data = null;
                }
                while (!isready);
                
                return real_data;
            }
            catch (CardRemovedException e)
            {
                throw e;
            }
            catch (System.Exception e)
            {
                Log("Exception in SendCommandAndGetAllData: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the raw answer with both status bytes. It does so only when the first is
        /// TransparentData_Answer1_Ok and the second is OK or additional frame; any other status
        /// gives null.
        /// </summary>
        private List<byte> SendCommandAndGetAnswer(byte cmd, byte[] data)
        {            
            try
            {            
                List<byte> answer = new List<byte>();

                int cmd_length = 0;
                if (data != null)
                {
                    cmd_length = data.Length + 1;
                }
                // cmd_length counts the data plus the trailing byte, so data can hold at most 254
                // bytes.
                if (cmd_length > 0xff)
                    return null;


                // One frame can bring back at most 100 bytes. Longer data arrives as further
                // frames through SendCommandAndGetAllData.
                byte[] receive_buffer = new byte[100];
                // The APDU is a fixed class byte, cmd as the instruction, two zero parameter
                // bytes, the data length, the data, and a trailing 0. With no data, only the 5
                // header bytes are sent, the last being 0.
                byte[] send_buffer = new byte[5 + cmd_length];
                send_buffer[0] = 0x90;
                send_buffer[1] = cmd;
                send_buffer[2] = 0x00;
                send_buffer[3] = 0x00;
                send_buffer[4] = 0x00;

                if (cmd_length > 0)
                {
                    send_buffer[4] = (byte)(cmd_length - 1);
                    for (byte i = 0; i < (cmd_length - 1); i++)
                    {
                        send_buffer[5 + i] = data[i];
                    }
                    send_buffer[5 + cmd_length - 1] = 0;
                }

                uint receive_buffer_length = (uint)receive_buffer.Length;

                IntPtr t1_pci = CardMan.GetPciT1(); 

                int ret = NativeWin32Functions.SCardTransmit(Handle, t1_pci, send_buffer, (uint)send_buffer.Length, null, receive_buffer, ref receive_buffer_length);

                // Card removal is the only transmit error turned into an exception. Every other
                // non-zero code gives null.
                if (ret == NativeWin32Functions.SCARD_W_REMOVED_CARD)
                {
                    throw new CardRemovedException();
                }

                if (ret != 0)
                    return null;

                if (receive_buffer_length < 2)
                    return null;

                if (receive_buffer == null)
                    return null;

                if (receive_buffer_length > receive_buffer.Length)
                    return null;

                if (receive_buffer[receive_buffer_length - 2] != TransparentData_Answer1_Ok)
                    return null;

                if (receive_buffer[receive_buffer_length - 1] == TransparentData_Answer2_PermissionDenied)
                    return null;

                if (receive_buffer[receive_buffer_length - 1] != TransparentData_Answer2_Ok && receive_buffer[receive_buffer_length - 1] != TransparentData_Answer2_AdditionalFrame)
                    return null;

                for (int i = 0; i < receive_buffer_length; i++)
                {
                    answer.Add(receive_buffer[i]);
                }


                return answer;
            }
            catch (CardRemovedException e)
            {
                throw e;
            }
            catch (System.Exception e)
            {
                Log("Exception in SendCommandAndGetAnswer: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Both nonces must be exactly 16 bytes. The four AddToArrayList calls take 4 bytes at
        /// offset 0 from random_a, then from random_b, then at offset 12 from each in the same
        /// order, giving a 16-byte key.
        /// </summary>
        private bool GenerateSessionKey(List<byte> random_a, List<byte> random_b)
        {
            try
            {
                if (random_a == null || random_b == null)
                    return false;

                if (random_a.Count != 16 || random_b.Count != 16)
                    return false;

                List<byte> session_key = new List<byte>();

                session_key = Utilities.CryptoHelper.AddToArrayList(session_key, random_a, 0, 4);
                if (session_key == null)
                    return false;

                session_key = Utilities.CryptoHelper.AddToArrayList(session_key, random_b, 0, 4);
                if (session_key == null)
                    return false;

                session_key = Utilities.CryptoHelper.AddToArrayList(session_key, random_a, 12, 4);
                if (session_key == null)
                    return false;

                session_key = Utilities.CryptoHelper.AddToArrayList(session_key, random_b, 12, 4);
                if (session_key == null)
                    return false;

                SessionKey = Utilities.CryptoHelper.CopyArrayList(session_key);

                return true;
            }
            catch (System.Exception e)
            {
                Log("Exception in GenerateSessionKey: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Derives the two CMAC subkeys from the key into the fields by reference. A failure is
        /// only logged, and the subkeys stay null.
        /// </summary>
        private void GenerateSubKeys(List<byte> key)
        {
            Utilities.CryptoHelper.GenerateCmacKey1CmacKey2(key, ref CmacKey1, ref CmacKey2);
            if (CmacKey1 == null || CmacKey2 == null)
            {
                Log("Failed to generate CmacKey1 and CmacKey2");
            }
        }

        /// <summary>
        /// Puts the command byte in front of its parameters, because chaining covers the whole
        /// command.
        /// </summary>
        private void UpdateXorDataForPlainCommand(byte cmd, List<byte> data)
        {
            List<byte> cmd_data = new List<byte>();
            cmd_data.Add(cmd);
            if (data != null)
            {
                cmd_data.AddRange(data);
            }

            UpdateXorDataForPlainCommand(cmd_data);
        }

        /// <summary>
        /// Advances the vector over a command sent in plain form, using the CMAC last-block rule.
        /// Data that is empty or not block-aligned is padded with 0x80 and zeros and XORed with
        /// CmacKey2; an aligned block is XORed with CmacKey1. The result is XORed with the vector
        /// and AES-encrypted under the session key. The 1-byte GetFileIds command becomes its byte,
        /// 0x80 and 14 zeros.
        /// </summary>
        private void UpdateXorDataForPlainCommand(List<byte> data)
        {
            if (SessionKey == null)
                return;

            if (data == null)
                return;

            int key_size = SessionKey.Count;

            List<byte> t = new List<byte>();
            t.AddRange(data);

            if (t.Count == 0 || (t.Count % key_size) != 0)
            {
                t.Add(0x80);
                while ((t.Count % key_size) != 0)
                {
                    t.Add(0x00);
                }

                int diff = t.Count - key_size;
                if (diff > 0)
                {
                    t.RemoveRange(0, diff - 1);
                }

                t = Utilities.CryptoHelper.XorArrayList(t, 0, key_size, CmacKey2);                
                
            }
            else
            {                
                int diff = t.Count - key_size;
                if (diff > 0)
                {
                    t.RemoveRange(0, diff - 1);
                }

                t = Utilities.CryptoHelper.XorArrayList(t, 0, key_size, CmacKey1);                
            }

            t = Utilities.CryptoHelper.XorArrayList(t, CurrentXorData);
            List<byte> crypted = Utilities.CryptoHelper.DoAesEncrypt(t, SessionKey);
            CurrentXorData = Utilities.CryptoHelper.CopyArrayList(crypted);
        }

        /// <summary>
        /// Once authenticated, the card ends a plain answer with the first 8 bytes of the CMAC over
        /// its data plus a 0 status byte, and that CMAC is the next chaining vector. Checks the MAC,
        /// advances the vector and removes the MAC from the answer; false if it does not match.
        /// Before authentication the answer has no MAC and stays as it is.
        /// </summary>
        private bool CheckAndRemoveAnswerMac(List<byte> answer)
        {
            if (SessionKey == null)
                return true;

            // An answer shorter than 8 bytes gives a negative start. GetRange then throws, and the
            // caller's catch turns it into a failure result.
            int mac_start = answer.Count - 8;
            List<byte> mac_data = answer.GetRange(0, mac_start);
            mac_data.Add(0);

            List<byte> mac = Utilities.CryptoHelper.CalculateCmacOneBlock(mac_data, CmacKey1, CmacKey2, SessionKey, CurrentXorData, 16);
            for (int i = 0; i < 8; i++)
            {
                if (mac[i] != answer[mac_start + i])
                    return false;
            }

            CurrentXorData = mac;
            answer.RemoveRange(mac_start, 8);
            return true;
        }

        /// <summary>
        /// Bitwise reflected CRC-32 over the first length bytes. It starts from all ones, has no
        /// final inversion, and is returned least significant byte first.
        /// </summary>
        private List<byte> DesFireCrc32(List<byte> data, int length)
        {
            List<byte> result = new List<byte>();

            const uint generator = 0xedb88320;
            uint crc32 = 0xffffffff;

            for (int i = 0; i < length; i++)
            {
                crc32 = crc32 ^ data[i];

                for (int j = 8; j > 0; j--)
                {
                    byte tst = (byte)(crc32 & 1);
                    crc32 >>= 1;
                    if (tst != 0)
                    {
                        crc32 = crc32 ^ generator;
                    }
                }
            }


            result.Add((byte)((crc32 >> 0) & 0xff));
            result.Add((byte)((crc32 >> 8) & 0xff));
            result.Add((byte)((crc32 >> 16) & 0xff));
            result.Add((byte)((crc32 >> 24) & 0xff));

            return result;
        }

        /// <summary>
        /// Returns everything logged since the last call and empties the buffer.
        /// </summary>
        public string GetAndClearLog()
        {
            string log = LogString;
            LogString = "";
            return log;
        }

        /// <summary>
        /// Each line gets a local date and time stamp. The text only grows until GetAndClearLog is
        /// called.
        /// </summary>
        private void Log(string text)
        {
            System.DateTime now = DateTime.Now;
            string logtext = now.ToShortDateString() + " " + now.ToLongTimeString();
            LogString += logtext + ": " + text + System.Environment.NewLine;
        }
        

        /// <summary>
        /// Authenticates against the given application and key, then reads the card's UID over the
        /// encrypted channel. Any failure in select, authentication, transfer or checksum yields
        /// null.
        /// </summary>
        public long? ReadRandomUid(ReadRandomUidData data)
        {
            SelectApplicationAndAuthenticateResult select_and_authenticate_result = SelectApplicationAndAuthenticate(data.ApplicationId, data.KeyNumber, data.Key);
            if (select_and_authenticate_result == SelectApplicationAndAuthenticateResult.Success)
            {
                try
                {
                    return GeCardRealId();
                }
                catch (Exception)
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Throws on failure instead of returning a code, and ReadRandomUid turns that into null.
        /// The decrypted answer holds a 7-byte UID, then its CRC in bytes 7 to 10.
        /// </summary>
        private long GeCardRealId()
        {            
            List<byte> answer = SendCommandAndGetAllData(TransparentData_GetCardUid, null);
            // The command must be chained before the answer is decrypted, or the vector would not
            // match the card's.
            UpdateXorDataForPlainCommand(TransparentData_GetCardUid, null);

            List<byte> answer1 = Utilities.CryptoHelper.DoAesDecrypt(answer, SessionKey);
            answer1 = Utilities.CryptoHelper.XorArrayList(answer1, CurrentXorData);
            CurrentXorData = Utilities.CryptoHelper.CopyArrayList(answer);

            if (answer == null)
            {
                throw new Exception("Answer is null.");
            }

            List<byte> crc_data = new List<byte>();
            for (int i = 0; i < 7; i++)
            {
                crc_data.Add(answer1[i]);
            }
            // As with file data, the CRC covers the UID plus a 0 status byte.
            crc_data.Add(0);

            List<byte> crc = DesFireCrc32(crc_data, crc_data.Count);

            for (int i = 0; i < DesFireCrcLength; i++)
            {
                if (crc[i] != answer1[7 + i])
                {
                    throw new Exception("Invalid checksum.");
                }
            }


            // The UID is read least significant byte first, so the bytes 01 02 03 04 05 06 07 give
            // 0x07060504030201.
            long id = 0;
            for (int i = 0; i < 7; i++)
            {
                id <<= 8;
                id |= (answer1[7 - i - 1]);
            }
            return id;
        }
    }
}
