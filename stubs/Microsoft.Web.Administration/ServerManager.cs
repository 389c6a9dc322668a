// Stand-in for IIS's Microsoft.Web.Administration, which is not served and needs Windows.
// It reads the sites from the applicationhost.config file at the given path; nothing is written
// back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        public List<Site> Sites { get; }

        public ServerManager(string applicationHostConfigurationPath)
        {
            string path = Environment.ExpandEnvironmentVariables(applicationHostConfigurationPath).Replace('\\', Path.DirectorySeparatorChar);
            XDocument config = XDocument.Load(path);
            Sites = config.Descendants("sites").Elements("site")
                .Select(e => new Site
                {
                    Name = (string)e.Attribute("name"),
                    Bindings = e.Elements("bindings").Elements("binding").Select(Binding.Parse).ToList()
                }).ToList();
        }

        public void Dispose() { }
    }

    public class Site
    {
        public string Name { get; set; }
        public List<Binding> Bindings { get; set; }
    }

    public class Binding
    {
        public string Protocol { get; set; }
        public IPEndPoint EndPoint { get; set; }
        public string Host { get; set; }

        /// <summary>
        /// bindingInformation is "address:port:host"; the address may itself hold colons (IPv6 in
        /// brackets), so the port and host are taken from the right. "*" is any address.
        /// </summary>
        internal static Binding Parse(XElement element)
        {
            string information = (string)element.Attribute("bindingInformation") ?? "";
            int hostSeparator = information.LastIndexOf(':');
            int portSeparator = information.LastIndexOf(':', hostSeparator - 1);
            string address = information.Substring(0, portSeparator);
            return new Binding
            {
                Protocol = (string)element.Attribute("protocol"),
                Host = information.Substring(hostSeparator + 1),
                EndPoint = new IPEndPoint(address == "*" || address == "" ? IPAddress.Any : IPAddress.Parse(address.Trim('[', ']')),
                    int.Parse(information.Substring(portSeparator + 1, hostSeparator - portSeparator - 1)))
            };
        }
    }
}
