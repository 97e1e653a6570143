/*
 * Outcome of IDesfireReader.SelectApplicationAndAuthenticate: Success is 0, and each failure has
 * two names sharing one value.
 */
namespace FensaRix.CardReader.CardReading
{
    public enum SelectApplicationAndAuthenticateResult
    {
        Success = 0,
        SelectApplicationFailed = 1,
        ApplicationNotFound = SelectApplicationFailed,
        AuthenticateFailed = 2,
        AutenticationFailed = AuthenticateFailed,
    }
}
