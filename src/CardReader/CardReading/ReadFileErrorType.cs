/*
 * Why reading a DESFire file failed, as passed to ICardDataReader.OnReadFileError.
 */
namespace FensaRix.CardReader.CardReading
{
    public enum ReadFileErrorType
    {
        ApplicationNotFound,
        AuthenticationFailed,
        ReadFailed,
    }
}
