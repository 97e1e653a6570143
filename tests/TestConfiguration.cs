using System.Configuration;
using System.Reflection;
using FensaRix.Selvovan.Reader.SisCardReaderService;

namespace FensaRix.Selvovan.Reader.Tests
{
    /// <summary>
    /// Under Mono the first SOAP client proxy puts System.Web's configuration system in place of
    /// the client one; in the test runner's app domain that one does not read tests/app.config.
    /// Keep() lets that happen once and puts the client configuration system back.
    /// </summary>
    internal static class TestConfiguration
    {
        static TestConfiguration()
        {
            FieldInfo system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            object client = system?.GetValue(null);
            new CardReaderService().Dispose();
            system?.SetValue(null, client);
        }

        public static void Keep()
        {
        }
    }
}
