/*
 * Finds the devices on one channel through the library, then for each one writes a tag, a fixed
 * descriptor and today's date with command 18 and reads them back with command 13. Only a result
 * of 1 counts as success: a failed command 18 is just reported, while a failed command 13 skips
 * printing for that device.
 */
using System;
using Pelsarix.HART;

namespace Example
{
    /// <summary>
    /// Finds the devices on module 0, serial port 0, writes a tag, descriptor and date to each by
    /// its unique address, and reads them back.
    /// </summary>
    class Program
    {
        static int Main( string[] args )
        {
            if ( args.Length < 2 || args[ 1 ].Length > 8 )
            {
                Console.WriteLine( "Usage: dotnet run --project example -- <controller address> <tag of up to 8 characters>" );
                return 1;
            }

            HART hart = new HART( args[ 0 ], 0, 0 );
            hart.FindDevices( 0, 3, out byte[] pollingAddresses, out byte[][] uniqueAddresses );

            for ( int n = 0; n < pollingAddresses.Length; n++ )
            {
                Console.WriteLine( "Polling address {0}, unique ID:", pollingAddresses[ n ] );
                hart.PrintBytes( uniqueAddresses[ n ] );

                // Command 18: tag (8 characters), descriptor (16 characters) and date.
                DateTime today = DateTime.Today;
                byte[] txHartData = new byte[ 0 ];
                // Offsets 0, 6 and 18 fit the 8-character tag into 6 bytes and the 16-character
                // descriptor into 12, so the date starts at 6 + 12 = 18.
                hart.PackPAsc( ref txHartData, args[ 1 ].PadRight( 8 ), 0 );
                hart.PackPAsc( ref txHartData, "EXAMPLE DEVICE  ", 6 );
                hart.PackDate( ref txHartData, (byte)today.Day, (byte)today.Month, (ushort)today.Year, 18 );
                int result = hart.SendReceive( uniqueAddresses[ n ], 18, ref txHartData, out byte[] rxHartData, out byte[] rxMessage, 2000 );
                if ( result != 1 )
                {
                    Console.WriteLine( "Command 18 returned {0}", result );
                }

                // Command 13 reads them back; the reply data starts with two status bytes.
                txHartData = new byte[ 0 ];
                result = hart.SendReceive( uniqueAddresses[ n ], 13, ref txHartData, out rxHartData, out rxMessage, 2000 );
                if ( result != 1 )
                {
                    Console.WriteLine( "Command 13 returned {0}", result );
                    continue;
                }
                // Every request offset moves up by the two status bytes: the date goes from 18 to
                // 20, the 6-byte tag from 0 to 2, and the 12-byte descriptor from 6 to 8.
                hart.UnpackDate( rxHartData, 20, out byte day, out byte month, out ushort year );
                Console.WriteLine( "Tag: '{0}', descriptor: '{1}', date: {2}/{3}/{4}", hart.UnpackPAsc( rxHartData, 6, 2 ), hart.UnpackPAsc( rxHartData, 12, 8 ), day, month, year );
            }

            hart.Dispose();
            return 0;
        }
    }
}
