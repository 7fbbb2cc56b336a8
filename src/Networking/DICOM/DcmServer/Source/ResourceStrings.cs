/*
 * Maps fixed integer ids to literal texts: file and XML element names, log messages, yyyyMMdd
 * format patterns and a SQL query template.
 */
using System.Collections.Generic;

namespace Dicom.Network.Server
{
    public static class ResourceStrings
    {
        private static Dictionary<int, string> strings = new Dictionary<int, string>
        {
            { 780, "ISO_IR 100" },
            { 177454, "CT" },
            { 181098, "config.xml" },
            { 181130, "" },
            { 181214, "connectionString" },
            { 181250, "ports" },
            { 181278, "name" },
            { 181288, "value" },
            { 181302, "profiles" },
            { 181332, "aeTitle" },
            { 181578, "MPPS: association accepted" },
            { 181604, "MPPS: C-ECHO" },
            { 181638, "MWL: association accepted" },
            { 181662, "MWL: C-ECHO" },
            { 181694, "MWL: C-FIND patient name '{0}', date range '{1}'" },
            { 181756, "{0:yyyyMMdd}" },
            { 181784, "O" },
            { 181790, "MWL: C-FIND done" },
            { 181832, "SELECT * FROM WorkList WHERE AETitle = '{0}'" }
        };

        /// <summary>
        /// Uses the dictionary indexer, so an id missing from the table throws KeyNotFoundException
        /// rather than returning null.
        /// </summary>
        public static string GetString(int id)
        {
            return strings[id];
        }
    }
}
