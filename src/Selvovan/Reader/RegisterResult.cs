namespace FensaRix.Selvovan.Reader
{
    /// <summary>
    /// How a card registration ended.
    /// </summary>
    public enum RegisterResult
    {
        Ok,
        Failed,
        BadImages
    }
}
