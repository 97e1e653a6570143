using System;
using System.Collections.Generic;
using FensaRix.Utilities;

namespace FensaRix.Selvovan.Reader
{
    /// <summary>
    /// Helper-class for holding available web services, name of them, if the web service should use authenticated or anonymous access, and allow 
    /// selection of default web service to use.
    /// </summary>
    public class ServerManager
    {
        // Register Name of last used server.
        protected const string RegisterNameWebServiceUrl = "WebServiceUrl";

        // Extra saved entries in register.
        protected const string RegisterNameExtraWebServiceUrls = "ExtraWebServices";

        // Name of config in AppConfig for default server type
        protected const string AppConfigDefaultServerType = "DefaultServerType";

        /// <summary>
        /// The constructor always sets this to an entry, and EnsureSelectedServerExists resets it
        /// to the first default entry when it is in neither list.
        /// </summary>
        public ServerManagerItem SelectedItem { get; set; }

        protected List<ServerManagerItem> _DefaultWebServices = new List<ServerManagerItem>();

        protected List<ServerManagerItem> _ExtraWebServices = new List<ServerManagerItem>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="useLatestUsedServer"></param>
        public ServerManager(bool useLatestUsedServer)
        {
            // App settings keys are read in order as WebService0, WebService1 and so on, and
            // reading stops at the first missing key, so a gap in the numbering hides all later
            // entries.
            int count = 0;

            //// Read in web services from AppSettings
            try
            {
                while (true)
                {
                    string value = System.Configuration.ConfigurationManager.AppSettings["WebService" + count.ToString()];

                    if (value == null)
                        break;

                    string[] values = value.Split("|".ToCharArray(), 3);

                    if (values.Length != 3)
                    {
                        // The outer catch swallows this throw, so a malformed entry ends the
                        // reading, and entries read before it are kept.
                        throw new Exception("Malformed web-service data: " + value);
                    }

                    // If the first default entry is empty. Then set the text to the default server name.
                    if (count == 0 && values[2].Length == 0)
                        values[2] = StringResources.LoadString("FormWebServiceSelectorDefaultServerName");

                    // An unknown server type skips only this entry. The count still advances, so
                    // reading goes on with the next key.
                    try
                    {
                        SisServerType serverType = (SisServerType)(Enum.Parse(typeof(SisServerType), values[1]));
                        _DefaultWebServices.Add(new ServerManagerItem(values[0], values[2], serverType));
                    }
                    catch (Exception)
                    {
                        // Ignore if serverType is malformed in config file.
                    }

                    count++;
                }
            }
            catch (Exception)
            {
            }

            // This throw is outside any catch and reaches the caller. Other code relies on index 0
            // existing.
            if (_DefaultWebServices.Count < 1)
                throw new Exception("No web services was supplied.");

            // Select first entry as default web-service
            SelectedItem = _DefaultWebServices[0];

            //// Read in web services from Registry.
            try
            {
                object regResult = RegistryHelper.GetValue(RegisterNameExtraWebServiceUrls);

                if (regResult != null)
                {
                    // The stored value repeats name, url and type, each followed by "\n", so it
                    // ends with an empty element. Two entries give 7 elements, and the loop reads
                    // i = 0 and 3.
                    string[] tmpUrlList = regResult.ToString().Split("\n".ToCharArray());

                    for (int i = 0; i < tmpUrlList.Length - 1; i = i + 3)
                    {
                        SisServerType serverType;

                        // Any type text other than exactly "Sis2" is read as Sis2AD.
                        if (tmpUrlList[i + 2].Equals(SisServerType.Sis2.ToString()))
                            serverType = SisServerType.Sis2;
                        else
                            serverType = SisServerType.Sis2AD;

                        // The stored order is name and then url, while AddExtraService takes the
                        // url first.
                        AddExtraService(tmpUrlList[i + 1], tmpUrlList[i], serverType);
                    }
                }
            }
            catch (Exception)
            {
                // Ignore malformed data in registry
            }

            //// Read latest used web service from Registry.
            try
            {
                // Extra servers are loaded before this point so a remembered extra URL can match.
                // Both loops run, so a match among the extra servers wins over a default match
                // with the same URL. The comparison is exact and case-sensitive.
                if (useLatestUsedServer)
                {
                    object regResult = RegistryHelper.GetValue(RegisterNameWebServiceUrl);

                    // If null the value has not yet been set
                    if (regResult != null)
                    {
                        string latestUsedServer = regResult.ToString();

                        // Compare with default servers.
                        for (int i = 0; i < _DefaultWebServices.Count; i++)
                        {
                            if (_DefaultWebServices[i].WebServiceUrl.Equals(latestUsedServer))
                            {
                                // We allready had a default web-service selected above, 
                                // set this once to override that value
                                SelectedItem = _DefaultWebServices[i];
                                break;
                            }
                        }

                        // Compare with extra servers
                        for (int i = 0; i < _ExtraWebServices.Count; i++)
                        {
                            if (_ExtraWebServices[i].WebServiceUrl.Equals(latestUsedServer))
                            {
                                // We allready had a default web-service selected above, 
                                // set this once to override that value
                                SelectedItem = _ExtraWebServices[i];
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore. Error was reported when we tried using the service.
            }

        }

        public void AddExtraService(string url, string name, SisServerType serverType)
        {
            _ExtraWebServices.Add(new ServerManagerItem(url, name, serverType));
        }

        public void AddExtraService(ServerManagerItem item)
        {
            _ExtraWebServices.Add(item);
        }

        public void RemoveAllExtraServices()
        {
            _ExtraWebServices.Clear();
        }

        /// <summary>
        /// This must stay in step with the parsing in the constructor. Fields must not contain
        /// "\n", since the reader splits on it.
        /// </summary>
        protected string ExtraWebServicesToSeparatedString()
        {
            string urls = "";

            for (int i = 0; i < _ExtraWebServices.Count; i++)
            {
                urls += _ExtraWebServices[i].WebServiceName;
                urls += "\n";
                urls += _ExtraWebServices[i].WebServiceUrl;
                urls += "\n";
                urls += _ExtraWebServices[i].ServerType.ToString();
                urls += "\n";
            }

            return urls;
        }

        /// <summary>
        /// This returns a copy, so changing the array does not change the manager.
        /// </summary>
        public ServerManagerItem[] DefaultWebServices
        {
            get { return _DefaultWebServices.ToArray(); }
        }

        public ServerManagerItem[] ExtraWebServices
        {
            get { return _ExtraWebServices.ToArray(); }
        }

        public void SaveSelectedServer()
        {
            RegistryHelper.SetValue(RegisterNameWebServiceUrl, SelectedItem.WebServiceUrl);
        }

        public void SaveExtraServers()
        {
            RegistryHelper.SetValue(RegisterNameExtraWebServiceUrls, ExtraWebServicesToSeparatedString());
        }

        /// <summary>
        /// Use this after RemoveAllExtraServices or a rebuild of the extra list, so the selection
        /// never points to a removed entry.
        /// </summary>
        public void EnsureSelectedServerExists()
        {
            if (!_DefaultWebServices.Contains(SelectedItem) && !_ExtraWebServices.Contains(SelectedItem))
                SelectedItem = _DefaultWebServices[0];
        }

    }
}
