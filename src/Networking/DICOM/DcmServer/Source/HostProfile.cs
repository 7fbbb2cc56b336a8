/*
 * Holds one profile's settings as field-name to value pairs.
 */
using System.Collections.Generic;

namespace Dicom.Network.Server
{
    public class HostProfile
    {
        public IDictionary<string, string> fields;
    }
}
