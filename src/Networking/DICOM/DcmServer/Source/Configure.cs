/*
 * Reads the server's XML configuration into static fields: a database connection string, a
 * name-to-value port table, and named host profiles that each hold their own name-to-value field
 * table. load must run before any of these fields is read, because until then the tables and
 * logger are null. Calling it again replaces both dictionaries with new ones.
 */
using NLog;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Xml;

namespace Dicom.Network.Server
{
    public static class Configure
    {
        public static string DBconnectionStr = "";
        public static IDictionary<string, string> ports; 
        public static IDictionary<string, HostProfile> profiles;
        public static Logger loger;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void load() {
            var xmlDoc = new XmlDocument();
            xmlDoc.Load(ResourceStrings.GetString(181098));
            // The XML text overwrites this value three lines later. If the first matching element
            // or its text child is missing, the indexing throws before that overwrite.
            DBconnectionStr = ResourceStrings.GetString(181130);
            ports = new Dictionary<string, string>();
            profiles = new Dictionary<string, HostProfile>();
            DBconnectionStr = xmlDoc.DocumentElement.GetElementsByTagName(ResourceStrings.GetString(181214))[0].ChildNodes[0].Value;
            loger = LogManager.GetCurrentClassLogger();
            var nodes = xmlDoc.DocumentElement.GetElementsByTagName(ResourceStrings.GetString(181250))[0].ChildNodes;
            for (int i = 0; i < nodes.Count; i++)
            {
                // Every child here must be an element that carries both attributes. A non-element
                // child or a missing attribute throws, and a repeated key makes Dictionary.Add
                // throw, leaving the tables partly filled.
                ports.Add(nodes[i].Attributes[ResourceStrings.GetString(181278)].Value, nodes[i].Attributes[ResourceStrings.GetString(181288)].Value);
            }
            var profileNodes = xmlDoc.DocumentElement.GetElementsByTagName(ResourceStrings.GetString(181302))[0].ChildNodes;
            for (int i = 0; i < profileNodes.Count; i++)
            {
                var profile = new HostProfile();
                profile.fields = new Dictionary<string, string>();
                for (int j = 0; j < profileNodes[i].ChildNodes.Count; j++)
                {
                    profile.fields.Add(profileNodes[i].ChildNodes[j].Attributes[ResourceStrings.GetString(181278)].Value, profileNodes[i].ChildNodes[j].Attributes[ResourceStrings.GetString(181288)].Value);

                }
                // Each profile is keyed by a different attribute on its own node. Two profiles
                // with the same name make Add throw.
                profiles.Add(profileNodes[i].Attributes[ResourceStrings.GetString(181332)].Value, profile);
            }
        }

    }
}
