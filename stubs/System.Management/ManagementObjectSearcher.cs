// Stand-in for the framework's System.Management (WMI) where there is no Windows: only what
// RC_Routes calls. It serves the class Win32_IP4PersistedRouteTable from the store of persistent
// routes, a text file named by PERSISTENT_ROUTES (unset: "persistent-routes" in the working
// directory) holding one route a line as "destination,mask,gateway,metric". A missing file is an
// empty table.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string query;

        public ManagementObjectSearcher( string queryString )
        {
            query = queryString;
        }

        public IEnumerable<ManagementObject> Get()
        {
            if ( query.IndexOf( "Win32_IP4PersistedRouteTable", StringComparison.OrdinalIgnoreCase ) < 0 )
                throw new NotSupportedException( "Only Win32_IP4PersistedRouteTable is served: " + query );
            string store = Environment.GetEnvironmentVariable( "PERSISTENT_ROUTES" );
            List<ManagementObject> routes = new List<ManagementObject>();
            if ( string.IsNullOrEmpty( store ) )
                store = "persistent-routes";
            if ( !File.Exists( store ) )
                return routes;
            foreach ( string line in File.ReadAllLines( store ) )
            {
                string[] fields = line.Split( ',' );
                if ( fields.Length >= 3 )
                    routes.Add( new ManagementObject( fields[0].Trim(), fields[1].Trim(), fields[2].Trim() ) );
            }
            return routes;
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>( StringComparer.OrdinalIgnoreCase );

        internal ManagementObject( string destination, string mask, string nextHop )
        {
            properties["Destination"] = destination;
            properties["Mask"] = mask;
            properties["NextHop"] = nextHop;
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }
    }
}
