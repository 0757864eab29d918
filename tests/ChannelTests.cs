using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Stubs;
using Xunit;

// The channel tests share the controller stand-in's ports, and PrintBytes' test the console.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace Pelsarix.HART.Tests
{
    /// <summary>
    /// Starts the controller stand-in once, on 127.0.0.1.
    /// </summary>
    public class ControllerFixture
    {
        /// <summary>
        /// Controller.Start binds fixed ports, which a second call could not bind again, so xUnit's
        /// class fixture runs it once and shares it across the tests.
        /// </summary>
        public ControllerFixture()
        {
            Controller.Start();
        }
    }

    /// <summary>
    /// A channel through HART: against the controller stand-in, and against a bare listener that
    /// sends given replies.
    /// </summary>
    public class ChannelTests : IClassFixture<ControllerFixture>
    {
        /// <summary>
        /// A channel's config words start past this base at 96 bytes a module plus 48 a serial
        /// port, and its port word sits at 48 bytes a module plus 24 a serial port.
        /// </summary>
        private const uint memMapBase = 0xF03A_9400;
        private const string address = "127.0.0.1";

        // Command 0 reply: 06, address 0, command 0, 14 bytes: status, 254, type, ..., device ID.
        private static readonly byte[] identity = Convert.FromHexString( "0600000E0000FEE25C0507010108000A0B0C" );

        // Reply with response code 32, busy.
        private static readonly byte[] busy = Convert.FromHexString( "060000022000" );

        #region Helpers

        /// <summary>
        /// Waits up to 2 s for the words to land in the stand-in's memory map.
        /// </summary>
        private static void AssertLands( uint wordAddress, params int[] expected )
        {
            int[] words = new int[ expected.Length ];
            for ( int tries = 0; tries < 100 && !words.SequenceEqual( expected ); tries++ )
            {
                Thread.Sleep( 20 );
                for ( int i = 0; i < words.Length; i++ )
                {
                    Controller.Memory.TryGetValue( (uint)( wordAddress + 4 * i ), out words[ i ] );
                }
            }
            Assert.Equal( expected, words );
        }

        /// <summary>
        /// Runs a test on HART opened on a bare listener's port as module 15, serial port 1, with
        /// the listener's end of the connection and its port.
        /// </summary>
        private static void OnListener( Action<HART, NetworkStream, int> test )
        {
            TcpListener listener = new TcpListener( IPAddress.Loopback, 0 );
            listener.Start();
            int port = ( (IPEndPoint)listener.LocalEndpoint ).Port;
            HART hart = new HART( address, 15, 1, port );
            try
            {
                // The connection must already be queued when the constructor returns; otherwise
                // AcceptTcpClient would block.
                Assert.True( listener.Pending() );
                using ( TcpClient peer = listener.AcceptTcpClient() )
                {
                    test( hart, peer.GetStream(), port );
                }
            }
            finally
            {
                // Dispose_ClosesTheConnection has already disposed hart by now, so a second
                // Dispose has to be harmless.
                hart.Dispose();
                listener.Stop();
            }
        }

        private static void Send( NetworkStream peer, params byte[][] messages )
        {
            foreach ( byte[] message in messages )
            {
                peer.Write( message, 0, message.Length );
            }
        }

        #endregion Helpers

        #region Against the controller stand-in

        [Fact]
        public void OpenByModuleAndSerialPort_ConnectsToItsPortAndWritesDefaults()
        {
            HART hart = new HART( address, 3, 1 );
            // Module 3, serial port 1 is 96 * 3 + 48 = 336 past the base, and the five words from
            // 340 must be the HartConfig defaults.
            AssertLands( memMapBase + 96 * 3 + 48 * 1 + 4, 1, 3, 1, 0, 5 );
            hart.FindOneDevice( 0, out byte[] uniqueID );
            Assert.Equal( new byte[] { 0xE2, 0x5C, 3, 1, 0 }, uniqueID );
            hart.Dispose();

            Assert.Throws<ArgumentException>( () => new HART( address, 16, 0 ) );
            Assert.Throws<ArgumentException>( () => new HART( address, 0, 2 ) );
        }

        [Fact]
        public void OpenOnChosenPort_ConnectsThereAndWritesThePortWord()
        {
            OnListener( ( hart, peer, port ) => AssertLands( memMapBase + 48 * 15 + 24 * 1, port ) );
        }

        [Fact]
        public void PointConfig_WritesTheClampedSettings()
        {
            HART hart = new HART( address, 4, 0 );
            // The setters clamp on assignment, so 9, 7 and 25 arrive as 5, 1 and 20.
            hart.Config.masterType = 0;
            hart.Config.retryLimit = 9;
            hart.Config.burstMode = 0;
            hart.Config.promiscuousMode = 7;
            hart.Config.numberOfPreambles = 25;
            hart.PointConfig();
            AssertLands( memMapBase + 96 * 4 + 4, 0, 5, 0, 1, 20 );
            hart.Dispose();
        }

        [Fact]
        public void SendReceive_WritesAndReadsByUniqueAndPollingAddress()
        {
            HART hart = new HART( address, 5, 0 );
            hart.FindOneDevice( 2, out byte[] uniqueID );

            // Command 18 takes 21 data bytes: 8 packed characters in 6 bytes, 16 characters in 12
            // bytes at index 6, and a 3-byte date at 18.
            byte[] tx = new byte[ 0 ];
            hart.PackPAsc( ref tx, "PUMP01  ", 0 );
            hart.PackPAsc( ref tx, "FEED WATER PUMP ", 6 );
            hart.PackDate( ref tx, 13, 12, 2026, 18 );
            // SendReceive swaps tx for the framed request, hence the 0x7E check and the reset of
            // tx before each later call.
            Assert.Equal( 1, hart.SendReceive( uniqueID, 18, ref tx, out byte[] rx, out byte[] rxMessage, 2000 ) );
            Assert.Equal( 0x7E, tx[ 0 ] );

            tx = new byte[ 0 ];
            Assert.Equal( 1, hart.SendReceive( uniqueID, 13, ref tx, out rx, out rxMessage, 2000 ) );
            // rx begins with the response code and device status, so each stored field sits 2
            // bytes later, at 2, 8 and 20.
            Assert.Equal( "PUMP01  ", hart.UnpackPAsc( rx, 6, 2 ) );
            Assert.Equal( "FEED WATER PUMP ", hart.UnpackPAsc( rx, 12, 8 ) );
            hart.UnpackDate( rx, 20, out byte day, out byte month, out ushort year );
            Assert.Equal( new[] { 13, 12, 2026 }, new int[] { day, month, year } );

            tx = new byte[ 0 ];
            Assert.Equal( 1, hart.SendReceive( new byte[] { 2 }, 13, ref tx, out byte[] rxByPolling, out rxMessage, 2000 ) );
            Assert.Equal( rx, rxByPolling );

            tx = new byte[ 0 ];
            // Two address bytes are neither a polling address nor a 5-byte unique ID.
            Assert.Equal( -3, hart.SendReceive( new byte[ 2 ], 0, ref tx, out rx, out rxMessage, 2000 ) );
            Assert.Equal( -43, hart.SendReceive( new byte[] { 1 }, 0, ref tx, out rx, out rxMessage, 2000 ) );
            Assert.Equal( 15, rxMessage[ 2 ] );
            Assert.NotEqual( 0, rxMessage[ 7 ] );
            hart.Dispose();
        }

        [Fact]
        public void FindDevices_FindsTheDevicesInRange()
        {
            HART hart = new HART( address, 7, 1 );
            hart.FindDevices( 0, 3, out byte[] pollingAddresses, out byte[][] uniqueAddresses );
            Assert.Equal( new byte[] { 0, 2 }, pollingAddresses );
            Assert.Equal( new byte[] { 0xE2, 0x5C, 7, 1, 0 }, uniqueAddresses[ 0 ] );
            Assert.Equal( new byte[] { 0xE2, 0x5C, 7, 1, 2 }, uniqueAddresses[ 1 ] );
            // Found devices fill the arrays in order, so entry 1 holds polling address 2 and entry
            // 2 stays null.
            Assert.Null( uniqueAddresses[ 2 ] );

            hart.FindOneDevice( 1, out byte[] none );
            Assert.Empty( none );
            hart.Dispose();
        }

        #endregion Against the controller stand-in

        #region Against a bare listener

        [Fact]
        public void Dispose_ClosesTheConnection()
        {
            OnListener( ( hart, peer, port ) =>
            {
                hart.Dispose();
                peer.ReadTimeout = 2000;
                // The timeout turns a connection left open into an IOException instead of a hang;
                // reading 0 bytes means the peer closed.
                Assert.Equal( 0, peer.Read( new byte[ 1 ], 0, 1 ) );
            } );
        }

        [Fact]
        public void Receive_ReturnsBusySequenceAndTimeoutCodes()
        {
            OnListener( ( hart, peer, port ) =>
            {
                Send( peer, Controller.Frame( 2, 0, busy, 0 ) );
                Assert.Equal( 2, hart.Receive( out byte[] rx, out byte[] rxMessage, 2000 ) );
                Send( peer, Controller.Frame( 2, 0, new byte[ 0 ], 0 ) );
                Assert.Equal( 2, hart.Receive( out rx, out rxMessage, 2000 ) );

                // FindDevices sends sequence ID 1 and waits past the busy reply for the next one.
                Send( peer, Controller.Frame( 2, 1, busy, 0 ), Controller.Frame( 1, 1, identity, 0 ) );
                hart.FindDevices( 0, 0, out byte[] pollingAddresses, out byte[][] uniqueAddresses );
                Assert.Equal( new byte[] { 0 }, pollingAddresses );
                Assert.Equal( new byte[] { 0xE2, 0x5C, 0x0A, 0x0B, 0x0C }, uniqueAddresses[ 0 ] );

                Send( peer, Controller.Frame( 1, 99, identity, 0 ) );
                byte[] tx = new byte[ 0 ];
                // The stale reply with sequence ID 99 is what SendReceive meets first. The next
                // call finds nothing and times out after 100 ms.
                Assert.Equal( -8612, hart.SendReceive( new byte[] { 0 }, 0, ref tx, out rx, out rxMessage, 2000 ) );
                tx = new byte[ 0 ];
                Assert.Equal( -20, hart.SendReceive( new byte[] { 0 }, 0, ref tx, out rx, out rxMessage, 100 ) );
            } );
        }

        [Fact]
        public void ClearRxBacklog_PassesOverBusyAndErrorRepliesToTheGoodOne()
        {
            OnListener( ( hart, peer, port ) =>
            {
                Send( peer, Controller.Frame( 2, 0, busy, 0 ), Controller.Frame( 15, 0, new byte[ 0 ], 3 ), Controller.Frame( 1, 0, identity, 0 ) );
                Assert.Equal( 1, hart.ClearRxBacklog( out byte[] rx, out byte[] rxMessage, 2000 ) );
                // rx is the reply PDU without its delimiter, address, command and byte count,
                // which leaves the status bytes and data.
                Assert.Equal( identity[ 4.. ], rx );
                Assert.Equal( -20, hart.ClearRxBacklog( out rx, out rxMessage, 100 ) );
            } );
        }

        [Fact]
        public void MalformedReply_ThrowsAndTheNextReplyIsReadRight()
        {
            OnListener( ( hart, peer, port ) =>
            {
                byte[] bad = Controller.Frame( 1, 0, Convert.FromHexString( "06000002AABB" ), 0 );
                bad[ bad.Length - 1 ]++;
                Send( peer, bad, Controller.Frame( 1, 0, identity, 0 ) );
                // The receiver drops the bad message and restarts at the good one's delimiter.
                Assert.Throws<InvalidOT4HMessageException>( () => hart.Receive( out byte[] rx, out byte[] rxMessage, 2000 ) );
                Assert.Equal( 1, hart.Receive( out byte[] rxGood, out byte[] rxMessageGood, 2000 ) );
                Assert.Equal( identity[ 4.. ], rxGood );
            } );
        }

        #endregion Against a bare listener
    }
}
