/*
 * Tests of the server list, the registry helper and two dialog checks, each run against its own
 * registry key under the current user. The constructor first makes sure the client configuration
 * system is in place, so ServerManager reads tests/app.config. It then empties the test key and
 * points RegistryHelper.BaseKey at it, so saved servers and values land there. xUnit builds a new
 * instance for every test and disposes it afterwards, so each test starts and ends with the key
 * removed.
 */
using System;
using System.Linq;
using FensaRix.Utilities;
using Microsoft.Win32;
using Xunit;

namespace FensaRix.Selvovan.Reader.Tests
{
    /// <summary>
    /// The server list from app.config (tests/app.config here) and the registry, the registry
    /// helper under it, and the checks the server and error dialogs rest on.
    /// </summary>
    public class ServerSettingsTests : IDisposable
    {
        private const string TestKey = @"Software\FensaRix\SIR-Tests";

        public ServerSettingsTests()
        {
            // Keep() does nothing itself; calling it runs TestConfiguration's static constructor
            // once, before any ServerManager reads the configuration.
            TestConfiguration.Keep();
            // The false argument keeps a missing key from throwing; this removes anything left by
            // an earlier test or an interrupted run.
            Registry.CurrentUser.DeleteSubKeyTree(TestKey, false);
            RegistryHelper.BaseKey = Registry.CurrentUser.CreateSubKey(TestKey);
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(TestKey, false);
        }

        [Fact]
        public void DefaultServersAreReadInOrderUntilAMalformedEntry()
        {
            // The true argument sends ServerManager looking in the registry for a saved selection;
            // with the key empty it falls back to the first default.
            ServerManager manager = new ServerManager(true);

            // WebService1 has an unknown type and is skipped; WebService3 lacks its name and ends
            // the list before WebService4.
            Assert.Equal(new[] { StringResources.LoadString("FormWebServiceSelectorDefaultServerName"), "Second" }, manager.DefaultWebServices.Select(s => s.WebServiceName));
            Assert.Equal(new[] { SisServerType.Sis2, SisServerType.Sis2AD }, manager.DefaultWebServices.Select(s => s.ServerType).ToArray());
            Assert.Equal("http://127.0.0.1:8087/CardReaderService.asmx", manager.DefaultWebServices[1].WebServiceUrl);
            Assert.Same(manager.DefaultWebServices[0], manager.SelectedItem);
            Assert.Empty(manager.ExtraWebServices);
        }

        [Fact]
        public void AddedServersAndTheSelectionAreKeptInTheRegistry()
        {
            ServerManager manager = new ServerManager(true);
            manager.AddExtraService("http://10.0.0.1/CardReaderService.asmx", "Added", SisServerType.Sis2AD);
            manager.AddExtraService("http://10.0.0.2/CardReaderService.asmx", "Other", SisServerType.Sis2);
            manager.SaveExtraServers();
            manager.SelectedItem = manager.ExtraWebServices[0];
            manager.SaveSelectedServer();

            // A second manager reads the saved list and selection back from the registry, proving
            // they were persisted rather than kept in memory.
            ServerManager next = new ServerManager(true);
            Assert.Equal(new[] { "Added", "Other" }, next.ExtraWebServices.Select(s => s.WebServiceName));
            Assert.Equal(new[] { SisServerType.Sis2AD, SisServerType.Sis2 }, next.ExtraWebServices.Select(s => s.ServerType).ToArray());
            Assert.Same(next.ExtraWebServices[0], next.SelectedItem);

            // Without useLatestUsedServer (ShowSelectServer false) the first default is used.
            ServerManager withoutLatest = new ServerManager(false);
            Assert.Same(withoutLatest.DefaultWebServices[0], withoutLatest.SelectedItem);
        }

        [Fact]
        public void RegistryHelperGivesNullForUnsetValuesAndKeepsWhatItWrites()
        {
            Assert.Null(RegistryHelper.GetValue("AutoStart"));

            RegistryHelper.SetValue("AutoStart", true);
            RegistryHelper.SetValue(RegistryHelper.BaseKey, "Name", "value");
            // A bool written to the registry reads back as its text form, "True".
            Assert.Equal("True", RegistryHelper.GetValue("AutoStart"));
            Assert.Equal("value", RegistryHelper.GetValue(RegistryHelper.BaseKey, "Name"));

            RegistryHelper.DeleteValue(RegistryHelper.BaseKey, "Name");
            // Deleting the value a second time must not throw on a missing value.
            RegistryHelper.DeleteValue(RegistryHelper.BaseKey, "Name");
            Assert.Null(RegistryHelper.GetValue("Name"));
        }

        [Theory]
        [InlineData("Not supported Content-Type in the response\r\n--\r\n<HTML><head><title>Server Error</title></head><body>Error</body></HTML>", true)]
        [InlineData("Wrong user name or password <admin>.", false)]
        [InlineData(null, false)]
        public void HtmlIsFoundByItsPageTags(string text, bool isHtml)
        {
            // Null counts as not HTML, and angle-bracketed words such as <admin> in plain text do
            // not count either.
            Assert.Equal(isHtml, HtmlErrorWarning.ContainsHtmlCode(text));
        }

        [Theory]
        [InlineData("http://127.0.0.1:8085/CardReaderService.asmx", true)]
        [InlineData("cards.example.com", false)]
        public void ServerAddressesMustBeAbsoluteUrls(string url, bool valid)
        {
            // A bare host name without a scheme is rejected as an address.
            Assert.Equal(valid, WebServiceSelector.CheckUrlValidity(url));
        }
    }
}
