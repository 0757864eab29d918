// A stand-in for the controller and its field devices, not the device itself: it serves the
// channels' TCP ports and the memory-map writes on UDP 2001 on 127.0.0.1, so that the library can
// run where no controller is. Every channel has two devices, at polling addresses 0 and 2.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// Stand-in for the controller: HART over OT4H on TCP, memory-map writes on UDP 2001.
    /// </summary>
    public static class Controller
    {
        #region Variables

        private const uint memMapBase = 0xF03A_9400;
        private const byte delimiter = 0x7E;
        private const byte escape = 0x7D;

        /// <summary>
        /// Each 32-bit word written over UDP, by its memory-map address.
        /// </summary>
        public static readonly ConcurrentDictionary<uint, int> Memory = new ConcurrentDictionary<uint, int>();

        /// <summary>
        /// The devices of each channel, by channel number: 2 x module + serial port.
        /// </summary>
        private static readonly Dictionary<int, Device[]> channels = new Dictionary<int, Device[]>();

        #endregion Variables

        public static void Main( string[] args )
        {
            Start( Array.ConvertAll( args, int.Parse ) );
            Console.WriteLine( "Controller stand-in on 127.0.0.1: TCP 22500 to 22531 {0}, UDP 2001", string.Join( " ", args ) );
            Thread.Sleep( Timeout.Infinite );
        }

        /// <summary>
        /// Listens on UDP 2001, TCP 22500 to 22531 and each extra TCP port, in background threads.
        /// </summary>
        public static void Start( params int[] extraPorts )
        {
            UdpClient udp = new UdpClient( new IPEndPoint( IPAddress.Loopback, 2001 ) );
            Run( () => ServeMemMap( udp ) );
            for ( int port = 22500; port <= 22531; port++ )
            {
                Listen( port );
            }
            foreach ( int port in extraPorts )
            {
                Listen( port );
            }
        }

        private static void Run( ThreadStart work )
        {
            new Thread( work ) { IsBackground = true }.Start();
        }

        #region Memory map

        /// <summary>
        /// A 16-byte datagram holds one word at offset 12; a longer one holds words from offset 16.
        /// The address is at offset 8. All are big endian.
        /// </summary>
        private static void ServeMemMap( UdpClient udp )
        {
            while ( true )
            {
                IPEndPoint from = null;
                byte[] datagram = udp.Receive( ref from );
                uint address = (uint)ReadWord( datagram, 8 );
                int first = datagram.Length == 16 ? 12 : 16;
                List<string> words = new List<string>();
                for ( int i = first; i + 4 <= datagram.Length; i += 4 )
                {
                    int word = ReadWord( datagram, i );
                    Memory[ (uint)( address + i - first ) ] = word;
                    words.Add( word.ToString() );
                }
                Console.WriteLine( "Memory write at 0x{0:X8}: {1}", address, string.Join( ", ", words ) );
            }
        }

        private static int ReadWord( byte[] buff, int index )
        {
            return ( buff[ index ] << 24 ) | ( buff[ index + 1 ] << 16 ) | ( buff[ index + 2 ] << 8 ) | buff[ index + 3 ];
        }

        #endregion Memory map

        #region Serial channels

        private static void Listen( int port )
        {
            TcpListener listener = new TcpListener( IPAddress.Loopback, port );
            listener.Start();
            Run( () =>
            {
                while ( true )
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Run( () => Serve( client, port ) );
                }
            } );
        }

        /// <summary>
        /// Answers each request on one connection until the client closes it.
        /// </summary>
        private static void Serve( TcpClient client, int port )
        {
            using ( client )
            {
                NetworkStream stream = client.GetStream();
                try
                {
                    byte[] body;
                    while ( ( body = ReadMessage( stream ) ) != null )
                    {
                        Console.WriteLine( "Port {0} request: {1}", port, BitConverter.ToString( body ) );
                        byte[] reply = Answer( port, body );
                        if ( reply != null )
                        {
                            Console.WriteLine( "Port {0} reply:   {1}", port, BitConverter.ToString( reply ) );
                            stream.Write( reply, 0, reply.Length );
                        }
                    }
                }
                catch ( IOException )
                {
                }
            }
        }

        /// <summary>
        /// Reads one message and returns its unescaped bytes after the delimiter: version, type,
        /// sequence ID, length, PDU and checksum. Null at the end of the stream.
        /// </summary>
        private static byte[] ReadMessage( Stream stream )
        {
            int b;
            do
            {
                b = stream.ReadByte();
            } while ( b != delimiter && b >= 0 );

            List<byte> body = new List<byte>();
            int length = 7;
            while ( b >= 0 && body.Count < length )
            {
                b = stream.ReadByte();
                if ( b == escape )
                {
                    b = stream.ReadByte() ^ 0x20;
                }
                body.Add( (byte)b );
                if ( body.Count == 6 )
                {
                    length = 7 + ( ( body[ 4 ] << 8 ) | body[ 5 ] );
                }
            }
            return b < 0 ? null : body.ToArray();
        }

        /// <summary>
        /// The reply to one request, or null when the request is not a good version-1 message.
        /// </summary>
        private static byte[] Answer( int port, byte[] body )
        {
            if ( body[ 0 ] != 1 || CheckSum( body, body.Length - 1 ) != body[ body.Length - 1 ] )
            {
                Console.WriteLine( "Port {0}: bad version or checksum, dropped", port );
                return null;
            }

            ushort sequenceID = (ushort)( ( body[ 2 ] << 8 ) | body[ 3 ] );
            int addressLength = body[ 6 ] == 0x82 ? 5 : 1;
            byte[] address = new byte[ addressLength ];
            Array.Copy( body, 7, address, 0, addressLength );
            byte command = body[ 7 + addressLength ];
            byte[] data = new byte[ body[ 8 + addressLength ] ];
            Array.Copy( body, 9 + addressLength, data, 0, data.Length );

            Device device = Array.Find( DevicesOn( port ), d => d.Answers( address ) );
            if ( device == null )
            {
                return Frame( 15, sequenceID, new byte[ 0 ], 1 ); // no device answered
            }

            byte[] replyData = device.Reply( command, data );
            byte[] pdu = new byte[ addressLength + 3 + replyData.Length ];
            pdu[ 0 ] = (byte)( addressLength == 5 ? 0x86 : 0x06 );
            address.CopyTo( pdu, 1 );
            pdu[ addressLength + 1 ] = command;
            pdu[ addressLength + 2 ] = (byte)replyData.Length;
            replyData.CopyTo( pdu, addressLength + 3 );
            return Frame( 1, sequenceID, pdu, 0 );
        }

        /// <summary>
        /// A version-1 message as sent on the wire: delimiter, header, error code for type 15 only,
        /// PDU and additive checksum, with 0x7E and 0x7D escaped after the delimiter.
        /// </summary>
        public static byte[] Frame( byte messageType, ushort sequenceID, byte[] pdu, byte errorCode )
        {
            List<byte> body = new List<byte> { 1, messageType, (byte)( sequenceID >> 8 ), (byte)sequenceID, (byte)( pdu.Length >> 8 ), (byte)pdu.Length };
            if ( messageType == 15 )
            {
                body.Add( errorCode );
            }
            body.AddRange( pdu );
            body.Add( CheckSum( body, body.Count ) );

            List<byte> wire = new List<byte> { delimiter };
            foreach ( byte b in body )
            {
                if ( b == delimiter || b == escape )
                {
                    wire.Add( escape );
                    wire.Add( (byte)( b ^ 0x20 ) );
                }
                else
                {
                    wire.Add( b );
                }
            }
            return wire.ToArray();
        }

        /// <summary>
        /// The additive checksum of the first count bytes after the delimiter, seeded with it.
        /// </summary>
        private static byte CheckSum( IReadOnlyList<byte> body, int count )
        {
            byte sum = delimiter;
            for ( int i = 0; i < count; i++ )
            {
                sum += body[ i ];
            }
            return sum;
        }

        /// <summary>
        /// Ports 22500 to 22531 serve channels 0 to 31. Any other port serves the channel whose
        /// port word holds it, at 48 bytes a module and 24 a serial port; else no channel.
        /// </summary>
        private static Device[] DevicesOn( int port )
        {
            int channel = port - 22500;
            if ( channel < 0 || channel > 31 )
            {
                channel = -1;
                foreach ( KeyValuePair<uint, int> word in Memory )
                {
                    long offset = (long)word.Key - memMapBase;
                    if ( word.Value == port && offset >= 0 && offset < 32 * 24 && offset % 24 == 0 )
                    {
                        channel = (int)( offset / 24 );
                    }
                }
                if ( channel < 0 )
                {
                    return new Device[ 0 ];
                }
            }

            lock ( channels )
            {
                if ( !channels.TryGetValue( channel, out Device[] devices ) )
                {
                    devices = new Device[] { new Device( channel, 0 ), new Device( channel, 2 ) };
                    channels[ channel ] = devices;
                }
                return devices;
            }
        }

        #endregion Serial channels

        /// <summary>
        /// One field device: its unique ID is the expanded device type E2 5C, then module, serial
        /// port and polling address.
        /// </summary>
        private class Device
        {
            private readonly byte pollingAddress;
            private readonly byte[] uniqueID;
            private byte[] tagDescriptorDate = new byte[ 21 ];

            public Device( int channel, byte pollingAddress )
            {
                this.pollingAddress = pollingAddress;
                uniqueID = new byte[] { 0xE2, 0x5C, (byte)( channel / 2 ), (byte)( channel % 2 ), pollingAddress };
            }

            /// <summary>
            /// A long address is compared with the first byte on its low 6 bits only.
            /// </summary>
            public bool Answers( byte[] address )
            {
                if ( address.Length == 1 )
                {
                    return address[ 0 ] == pollingAddress;
                }
                for ( int i = 0; i < 5; i++ )
                {
                    int mask = i == 0 ? 0x3F : 0xFF;
                    if ( ( address[ i ] & mask ) != ( uniqueID[ i ] & mask ) )
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// The reply data: response code, device status, then the command's data.
            /// </summary>
            public byte[] Reply( byte command, byte[] data )
            {
                lock ( this )
                {
                    if ( command == 0 )
                    {
                        // 254, expanded device type, preambles, revisions, flags, device ID.
                        return new byte[] { 0, 0, 254, uniqueID[ 0 ], uniqueID[ 1 ], 5, 7, 1, 1, 8, 0, uniqueID[ 2 ], uniqueID[ 3 ], uniqueID[ 4 ] };
                    }
                    if ( command == 18 && data.Length < 21 )
                    {
                        return new byte[] { 5, 0 }; // too few data bytes
                    }
                    if ( command == 18 )
                    {
                        tagDescriptorDate = data[ 0..21 ];
                    }
                    if ( command == 13 || command == 18 )
                    {
                        byte[] reply = new byte[ 23 ];
                        tagDescriptorDate.CopyTo( reply, 2 );
                        return reply;
                    }
                    return new byte[] { 64, 0 }; // command not implemented
                }
            }
        }
    }
}
