namespace FensaRix.Selvovan.Reader
{
    /// <summary>
    /// Kind of card server. The names are stored as text in app.config and the registry, so they
    /// must not change.
    /// </summary>
    public enum SisServerType
    {
        Sis2,
        Sis2AD
    }
}
