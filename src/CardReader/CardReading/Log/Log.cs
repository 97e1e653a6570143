using FensaRix.Selvovan.Reader;

namespace FensaRix.CardReader.CardReading.Log
{
    /// <summary>
    /// Reader-layer log: one line in the session log, named by the sender's type.
    /// </summary>
    public static class Log
    {
        public static void Write(object sender, string text)
        {
            StoredLogManager.Write((sender == null ? "" : sender.GetType().Name + ": ") + text);
        }
    }
}
