using System;
using System.Collections;
using System.Management;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace RC_Routes
{
    [StandardModule()]
    internal sealed class Module1
    {
        /// <summary>
        /// Process exit codes passed to Environment.Exit; Main starts from Failure and moves to
        /// Success only after SetRoutes returns true.
        /// </summary>
        private enum EXIT_CODE
        {
            Success = 0,
            /// <summary>
            /// Returned when no 10.176.0.0 route (/13 or /12) supplied a gateway.
            /// </summary>
            GatewayNotDerived = 10,
            ExistingRoutes = 30,
            /// <summary>
            /// Shares the value 30 with ExistingRoutes; the two are told apart only by context,
            /// since ExistingRoutes is returned solely when no argument was passed.
            /// </summary>
            InvalidRoutes = 30,
            InvalidArguments = 40,
            Failure = 50
        }

        /// <summary>
        /// Diagnostic messages gathered by DetectConflict, SetRoutes and Main; they reach the
        /// console only under /v.
        /// </summary>
        public static ArrayList vOutput = new ArrayList();
        /// <summary>
        /// Persisted routes as "Destination Mask NextHop" strings, filled by GetRoutes and split on
        /// spaces by DetectConflict.
        /// </summary>
        public static ArrayList vRoutes = new ArrayList();
        public static string Gateway = "";
        /// <summary>
        /// Name of the Ethernet adapter found by Get_Nic; it is used only in the netsh commands and
        /// stays empty if no adapter matched.
        /// </summary>
        public static string strNIC_Name = "";
        public static bool isNew = false;
        public static bool is13 = true;

        [STAThread()]
        public static void Main(string[] Args)
        {
            bool conflict = true;
            // Stays Failure when SetRoutes returns false, for example when netsh or route exits
            // non-zero.
            int returnOut = ( int ) EXIT_CODE.Failure;

            // Order matters: Get_Nic must set strNIC_Name and GetRoutes must fill vRoutes before
            // DetectConflict and SetRoutes read them; both run even when the program only lists
            // routes.
            Get_Nic();
            GetRoutes();

            if (Args.Length == 0)
            {
                // We don't want to do anything at all except
                // display the routes.
                Console.WriteLine("Existing Persistent Routes:");
                Console.WriteLine();
                foreach ( string route in vRoutes )
                    Console.WriteLine( route );
                // Environment.Exit ends the process here, so every later Args[0] access has
                // exactly one argument.
                Environment.Exit( ( int ) EXIT_CODE.ExistingRoutes );
            }

            // Validate arguments
            if ( Args.Length > 1 )
            {
                Console.WriteLine( "Only one argument can be used. Options are:" );
                Console.WriteLine( "     /u Display general output" );
                Console.WriteLine( "     /f Force update" );
                Console.WriteLine( "     /v Display Verbose output" );
                Console.WriteLine( "     /a Automation mode (apply changes if no conflict)" );
                Environment.Exit( ( int ) EXIT_CODE.InvalidArguments );
            }

            // The comparison is ordinal and case-sensitive, so /U or /F is rejected. /a has no
            // branch of its own: it behaves like /u without console messages and does not override
            // a conflict.
            if ( Args.Length > 0 && Args[0] != "/u" && Args[0] != "/f" && Args[0] != "/v" && Args[0] != "/a" )
            {
                Console.WriteLine( "Invalid argument used. Options are:" );
                Console.WriteLine( "     /u Display general output" );
                Console.WriteLine( "     /f Force update" );
                Console.WriteLine( "     /v Display Verbose output" );
                Console.WriteLine( "     /a Automation mode (apply changes if no conflict)" );
                Environment.Exit( ( int ) EXIT_CODE.InvalidArguments );
            }

            // Sets Gateway, is13 and isNew as a side effect, so it must run before the branches
            // below that read them.
            conflict = DetectConflict();
            bool success = false;

            // /f overrides a detected conflict, but the route change still needs a derived
            // Gateway.
            if ( !conflict || Args[0].ToString() == "/f" )
            {
                if ( Gateway != "" && ( isNew || !is13 ) )
                {
                    if ( !is13 )
                        Console.WriteLine( "Route 10.176.0.0/12 already in place." );
                    if ( isNew )
                        Console.WriteLine( "Route 10.208.0.0/12 already in place." );
                    success = SetRoutes();
                }
                else if ( Gateway != "" && is13 )
                {
                    success = SetRoutes();
                }
                else
                {
                    if ( Args[0].ToString() == "/u" )
                        Console.WriteLine( "Error, Gateway was not derived." );
                    vOutput.Add( "Error, Gateway was not derived." );
                    returnOut = ( int ) EXIT_CODE.GatewayNotDerived;
                }
            }
            else if ( conflict )
            {
                if ( Args[0].ToString() == "/u" )
                    Console.WriteLine( "Route Conflict Detected" );
                vOutput.Add( "Route conflict detected" );
                // Without /f, a conflict skips SetRoutes entirely and the process exits with 30.
                returnOut = ( int ) EXIT_CODE.InvalidRoutes;
            }

            // Verbose mode dumps the route list and every gathered message, including conflict
            // findings and command results.
            if ( Args[0].ToString() == "/v" )
            {
                Console.WriteLine( "Routes:" );
                foreach ( string route in vRoutes )
                    Console.WriteLine( route );
                Console.WriteLine( "Output:" );
                foreach ( string output in vOutput )
                    Console.WriteLine( output );
            }

            if ( success )
            {
                if ( Args[0].ToString() == "/u" || Args[0].ToString() == "/v" )
                {
                    // Both routes were present before the run, so SetRoutes added nothing yet
                    // still returned true.
                    if ( isNew && !is13 )
                    {
                        Console.WriteLine( "Routes already in place." );
                        Console.WriteLine( "Nothing to be done." );
                    }
                    else
                    {
                        Console.WriteLine( "Routes added successfully" );
                    }
                }
                returnOut = ( int ) EXIT_CODE.Success;
            }
            else
            {
                if ( Args[0].ToString() == "/u" || Args[0].ToString() == "/v" )
                    Console.WriteLine( "Routes not added. Use the /v switch to receive verbose output." );
            }

            // returnOut stays Failure, GatewayNotDerived or InvalidRoutes unless the routes were set.
            Environment.Exit( returnOut );
        }

        private static void GetRoutes()
        {
            // Use WMI to get all of the persisted entries in the routing table.
            ManagementObjectSearcher objSearcher = new ManagementObjectSearcher(
                "Select * From Win32_IP4PersistedRouteTable" );
            foreach ( ManagementObject objRoute in objSearcher.Get() )
            {
                if ( ( string ) objRoute["NextHop"] != "0.0.0.0" )
                    vRoutes.Add( objRoute["Destination"] + " " + objRoute["Mask"] + " " + objRoute["NextHop"] );
            }
        }

        private static bool DetectConflict()
        {
            // Check for routes that would conflict. The whole table is read even after a conflict,
            // so that /f still finds the gateway and the routes already in place.
            bool conflict = false;
            foreach ( string route in vRoutes )
            {
                // Field 0 is the destination, field 1 the mask and field 2 the next hop, in the
                // order GetRoutes joined them.
                Array vRoute = Strings.Split( route, " ", -1, CompareMethod.Binary );
                Array vIpAddr, vSubnet;

                vIpAddr = Strings.Split( Conversions.ToString( vRoute.GetValue( 0 ) ), ".", -1, CompareMethod.Binary );
                vSubnet = Strings.Split( Conversions.ToString( vRoute.GetValue( 1 ) ), ".", -1, CompareMethod.Binary );

                if ( Conversions.ToInteger( vIpAddr.GetValue( 0 ) ) == 10 && Conversions.ToInteger( vSubnet.GetValue( 1 ) ) == 248 &&
                    ( Conversions.ToInteger( vIpAddr.GetValue( 1 ) ) == 184 || Conversions.ToInteger( vIpAddr.GetValue( 1 ) ) == 216 ) )
                {
                    // These will trigger a failure.
                    // 10.184.0.0/13 and 10.216.0.0/13
                    vOutput.Add( "Found a possible conflicting route: " + route );
                    conflict = true;
                }
                if ( Conversions.ToInteger( vIpAddr.GetValue( 0 ) ) == 10 && Conversions.ToInteger( vSubnet.GetValue( 1 ) ) == 240 &&
                    Conversions.ToInteger( vIpAddr.GetValue( 1 ) ) == 208 )
                {
                    // Route exists already
                    isNew = true;
                }
                if ( Conversions.ToInteger( vIpAddr.GetValue( 0 ) ) == 10 && Conversions.ToInteger( vSubnet.GetValue( 1 ) ) == 224 &&
                    ( Conversions.ToInteger( vIpAddr.GetValue( 1 ) ) == 160 || Conversions.ToInteger( vIpAddr.GetValue( 1 ) ) == 192 ) )
                {
                    // These will trigger a failure also.
                    // 10.160.0.0/11 and 10.192.0.0/11
                    vOutput.Add( "Found a possible conflicting route: " + route );
                    conflict = true;
                }
                if ( Conversions.ToInteger( vIpAddr.GetValue( 0 ) ) == 10 && Conversions.ToInteger( vSubnet.GetValue( 1 ) ) == 192 &&
                   ( Conversions.ToInteger( vIpAddr.GetValue( 1 ) ) == 128 || Conversions.ToInteger( vIpAddr.GetValue( 1 ) ) == 192 ) )
                {
                    // These will trigger a failure because they contain the 10.176.0.0/12 or 10.208.0.0/12 block.
                    // 10.128.0.0/10 and 10.192.0.0/10
                    vOutput.Add( "Found a possible conflicting route: " + route );
                    conflict = true;
                }
                if ( Conversions.ToInteger( vIpAddr.GetValue( 0 ) ) == 10 && Conversions.ToInteger( vSubnet.GetValue( 1 ) ) == 128 &&
                   Conversions.ToInteger( vIpAddr.GetValue( 1 ) ) == 128 )
                {
                    // This will trigger a failure because 10.128.0.0/9 contains both blocks.
                    vOutput.Add( "Found a possible conflicting route: " + route );
                    conflict = true;
                }
                if ( Conversions.ToInteger( vIpAddr.GetValue( 0 ) ) == 10 && Conversions.ToInteger( vSubnet.GetValue( 1 ) ) == 0 )
                {
                    // This will trigger a failure because they are part of the 10.0.0.0/8 CIDR block.
                    vOutput.Add( "Found a possible conflicting route: " + route );
                    conflict = true;
                }
                if ( Conversions.ToInteger( vIpAddr.GetValue( 0 ) ) == 10 && Conversions.ToInteger( vIpAddr.GetValue( 1 ) ) == 176 &&
                    Conversions.ToInteger( vSubnet.GetValue( 1 ) ) == 248 )
                {
                    // Since these routes don't conflict with anything, use a gateway address that currently exists on an interface
                    // and is part of 10.176.0.0/12 or 10.208.0.0/12 to be set as the next hop.
                    Gateway = Conversions.ToString( vRoute.GetValue( 2 ) );
                    is13 = true;
                }
                if ( Conversions.ToInteger( vIpAddr.GetValue( 0 ) ) == 10 && Conversions.ToInteger( vIpAddr.GetValue( 1 ) ) == 176 &&
                    Conversions.ToInteger( vSubnet.GetValue( 1 ) ) == 240 )
                {
                    // Since these routes don't conflict with anything, use a gateway address that currently exists on an interface
                    // and is part of 10.176.0.0/12 or 10.208.0.0/12 to be set as the next hop.
                    Gateway = Conversions.ToString( vRoute.GetValue( 2 ) );
                    is13 = false;
                }
            }
            // Gateway, is13 and isNew are set whatever this result is, which lets Main use them
            // under /f.
            return conflict;
        }

        /// <summary>
        /// Returns true only when every add command it runs exits 0. The first failing command
        /// returns false at once, so the second route is not attempted. When is13 is false and
        /// isNew is true, no add command runs and it still returns true.
        /// </summary>
        private static bool SetRoutes()
        {
            // Add routes to the route table.
            System.Net.IPAddress gatewayAddress;
            // A Gateway that is not an IP address is refused before any command runs, since the
            // value is placed straight into the command lines.
            if ( !System.Net.IPAddress.TryParse( Gateway, out gatewayAddress ) )
            {
                vOutput.Add( "Invalid gateway address: " + Gateway );
                return false;
            }
            // Quotes are removed because the name is wrapped in quotes inside the netsh argument.
            string nicName = strNIC_Name.Replace( "\"", "" );

            // The following code is dependent on whether the system we are patching is Vista/2008/7 or prior versions.

            if ( Environment.OSVersion.Version.Major >= 6 )
            {
                // Use netsh to add the routes on Vista/2008/7 and later.
                // Add route for 10.176.0.0/12
                if ( is13 )
                {
#pragma warning disable CA1416
                    // On OS major version 6 or higher, netsh adds the route on the interface named
                    // by Get_Nic through Gateway; WaitForExit makes ExitCode readable below.
                    System.Diagnostics.ProcessStartInfo proc = new System.Diagnostics.ProcessStartInfo( "netsh" );
                    proc.Arguments = " int ipv4 add route 10.176.0.0/12 \"" + nicName + "\" " + Gateway;
                    proc.CreateNoWindow = true;
                    proc.UseShellExecute = false;
                    System.Diagnostics.Process exec = System.Diagnostics.Process.Start( proc );
                    exec.WaitForExit();
                    if ( exec.ExitCode != 0 )
                    {
                        vOutput.Add( "There was a problem adding the 10.176.0.0 route, command exited with " + exec.ExitCode.ToString() );
                        return false;
                    }
                    else
                    {
                        vOutput.Add( "Successfully added route for 10.176.0.0/12" );
                    }
                    proc = null;
                    System.Threading.Thread.Sleep( 1000 );
#pragma warning restore CA1416
                }
                if ( !isNew )
                {
                    // Add route for 10.208.0.0/12
#pragma warning disable CA1416
                    System.Diagnostics.ProcessStartInfo proc = new System.Diagnostics.ProcessStartInfo( "netsh" );
                    proc.Arguments = " int ipv4 add route 10.208.0.0/12 \"" + nicName + "\" " + Gateway;
                    proc.CreateNoWindow = true;
                    proc.UseShellExecute = false;
                    System.Diagnostics.Process exec = System.Diagnostics.Process.Start( proc );
                    exec.WaitForExit();
                    if ( exec.ExitCode != 0 )
                    {
                        vOutput.Add( "There was a problem adding the 10.208.0.0 route, command exited with " + exec.ExitCode.ToString() );
                        return false;
                    }
                    else
                    {
                        vOutput.Add( "Successfully added route for 10.208.0.0/12" );
                    }
                    exec = null;
#pragma warning restore CA1416
                }
            }
            else
            {
                // Use the route command for older systems.
                // Add route for 10.176.0.0/12.
                if ( is13 )
                {
#pragma warning disable CA1416
                    System.Diagnostics.ProcessStartInfo proc = new System.Diagnostics.ProcessStartInfo( "route" );
                    proc.Arguments = " add -p 10.176.0.0 MASK 255.240.0.0 " + Gateway;
                    proc.CreateNoWindow = true;
                    proc.UseShellExecute = false;
                    System.Diagnostics.Process exec = System.Diagnostics.Process.Start( proc );
                    exec.WaitForExit();
                    if ( exec.ExitCode != 0 )
                    {
                        vOutput.Add( "There was a problem adding the 10.176.0.0 route, command exited with " + exec.ExitCode.ToString() );
                        return false;
                    }
                    else
                    {
                        vOutput.Add( "Successfully added route for 10.176.0.0/12" );
                    }
                    proc = null;
#pragma warning restore CA1416
                }
                if ( !isNew )
                {
                    // Add route for 10.208.0.0/12
#pragma warning disable CA1416
                    System.Diagnostics.ProcessStartInfo proc = new System.Diagnostics.ProcessStartInfo( "route" );
                    proc.Arguments = " add -p 10.208.0.0 MASK 255.240.0.0 " + Gateway;
                    proc.CreateNoWindow = true;
                    proc.UseShellExecute = false;
                    System.Diagnostics.Process exec = System.Diagnostics.Process.Start( proc );
                    exec.WaitForExit();
                    if ( exec.ExitCode != 0 )
                    {
                        vOutput.Add( "There was a problem adding the 10.208.0.0 route, command exited with " + exec.ExitCode.ToString() );
                        return false;
                    }
                    else
                    {
                        vOutput.Add( "Successfully added route for 10.208.0.0/12" );
                    }
                    exec = null;
#pragma warning restore CA1416
                }
            }

            System.Threading.Thread.Sleep( 1000 );

            // Delete any routes that are 10.176.0.0/13, since they are older and will confuse route print output parsing.
            ManagementObjectSearcher objSearcher = new ManagementObjectSearcher(
                "Select * From Win32_IP4PersistedRouteTable" );
            foreach ( ManagementObject objRoute in objSearcher.Get() )
            {
                if ( Strings.Trim( objRoute["Destination"].ToString() ) == "10.176.0.0" & Strings.Trim( objRoute["Mask"].ToString() ) == "255.248.0.0" )
                {
#pragma warning disable CA1416
                    System.Diagnostics.ProcessStartInfo proc = new System.Diagnostics.ProcessStartInfo( "cmd.exe" );
                    proc.Arguments = " /c route delete " + Strings.Trim( objRoute["Destination"].ToString() ) + " MASK 255.248.0.0";
                    proc.CreateNoWindow = true;
                    proc.UseShellExecute = false;
                    // The delete is started without waiting or checking its exit code, so its
                    // outcome does not change the true result.
                    System.Diagnostics.Process.Start( proc );
#pragma warning restore CA1416
                }
            }
            return true;
        }

        /// <summary>
        /// Finds the adapter name for the interface address listed on the first route print line
        /// containing "10.176."; that text may appear in any column of the line.
        /// </summary>
        private static void Get_Nic()
        {
            // Unfortunately route print is the only reliable way to tie IP's to interface names.
            // We'll use a function to get us the Wired interface name to add a route.
            Array vWordList = default;
            bool match;

            // Create the process to run route print.
            System.Diagnostics.ProcessStartInfo proc = new System.Diagnostics.ProcessStartInfo( "cmd.exe" );
            proc.Arguments = " /c route print";
            proc.CreateNoWindow = true;
            proc.UseShellExecute = false;
            // Output is redirected so it can be read into a string below; ReadToEnd returns once
            // cmd.exe closes the stream.
            proc.RedirectStandardOutput = true;
            System.Diagnostics.Process exec = System.Diagnostics.Process.Start( proc );

            // Get the output from route print and parse it for relevant information
            string outRoutePrint = exec.StandardOutput.ReadToEnd();
            exec = null;
            // Splitting on CRLF gives one entry per printed line.
            Array vPrintList = Strings.Split( outRoutePrint, "\r\n", -1, CompareMethod.Binary );

            string strIPAddress = "";
            match = false;
            foreach ( string strTest in vPrintList )
            {
                if ( Strings.InStr(strTest, "10.176." , CompareMethod.Binary) != 0 )
                {
                    // Splitting on single spaces yields empty strings for runs of spaces, which
                    // the word count below skips.
                    vWordList = Strings.Split( strTest, " ", -1, CompareMethod.Binary );
                    match = true;
                    break;
                }
            }


            int indx = 0;
            if ( match )
            {
                foreach (string word in vWordList )
                {
                    if ( word != "" )
                    {
                        indx = checked( indx + 1 );
                        // Array of words from the matching line, 4th item is the IP address.
                        if ( indx == 4 )
                        {
                            strIPAddress = word;
                        }
                    }
                }
            }


            // Takes the first Ethernet adapter that is up and has a unicast address matching
            // strIPAddress; strNIC_Name stays empty when none does, or when no line matched.
            foreach ( System.Net.NetworkInformation.NetworkInterface adapter in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces() )
            {
                System.Net.NetworkInformation.IPInterfaceProperties properties = adapter.GetIPProperties();

                if ( adapter.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet & adapter.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up )
                {
                    foreach ( System.Net.NetworkInformation.UnicastIPAddressInformation ip in properties.UnicastAddresses )
                    {
                        // LikeString treats strIPAddress as a Like pattern in which dots and
                        // digits are literal, so a dotted address matches only itself and an empty
                        // pattern matches no address.
                        if ( LikeOperator.LikeString( ip.Address.ToString(), strIPAddress, CompareMethod.Binary ) )
                        {
                            strNIC_Name = adapter.Name;
                            break;
                        }
                    }
                }

                // The inner break leaves only the address loop, so this check is what ends the
                // adapter loop once a name is found.
                if ( strNIC_Name != "" )
                {
                    break;
                }
            }
        }
    }
}
