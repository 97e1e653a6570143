/*
 * Desfire file settings; the manager uses Length to size reads whose job gives no byte count.
 */
namespace FensaRix.CardReader.CardReading
{
    public class FileSettingsInfo
    {
        public FileSettingsInfo()
        {
        }

        public byte FileType;
        public byte CommunicationType;
        public int FileAttributes;
        public int Length;
    }
}
