/*
 * Sends HART commands to a controller port over TCP and configures that port through UDP
 * memory-map writes. A request goes from SendReceive into HartMasterPDU, which adds delimiter,
 * address, command and byte count. OT4H then wraps it with a sequenced header, checksum and byte
 * escaping before the TCP write. The reply is fed byte by byte back through OT4H's state machine
 * and then HartMasterPDU's header parser. Both helpers keep state between calls, so each reply
 * should be read before the next request is framed, since the sequence check compares against the
 * last request sent. The rest of the class packs and unpacks big-endian HART data types in byte
 * buffers.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace Pelsarix.HART
{
    /// <summary>
    /// Owns one TCP connection and one UDP client for the life of the object; Dispose or the
    /// finalizer releases both.
    /// </summary>
    public class HART
    {
        #region Variables

        /// <summary>
        /// Gates the start and end timing prints in Receive.
        /// </summary>
        private bool debugPrint;

        /// <summary>
        /// Holds the address used to frame the next command and the header of the last parsed
        /// reply; shared by SendReceive and GetIncomingData.
        /// </summary>
        private HartMasterPDU myPDU;
        /// <summary>
        /// Keeps the transmit sequence counter and the receive state machine, so a reply must be
        /// decoded by the same instance that framed its request.
        /// </summary>
        private OT4H myOT4H;
        private TCPRemoteClient myTCPport;

        /// <summary>
        /// Memory-map writes go as UDP datagrams to port 2001 of the host given to the constructor.
        /// </summary>
        private UdpClient udp;
        private IPEndPoint udpEndPoint;
        private string IPaddress;
        private int _moduleNumber = 0;
        private int _channelNumber = 0;
        /// <summary>
        /// Stays int.MaxValue under the module/channel constructor; only the explicit-port
        /// constructor writes a port value to the memory map.
        /// </summary>
        private int _port = int.MaxValue;
        
        public HartConfig Config;
        #endregion variables

        #region Constructor/Destructor
        //the constructor
        public HART( string address, int moduleNumber, int channelNumber )
        {
            // TCPRemoteClient derives the TCP port from module and channel and throws
            // ArgumentException unless module is 0 to 15 and channel 0 or 1; the connection opens
            // before any memory-map write.
            _moduleNumber = moduleNumber;
            _channelNumber = channelNumber;
            _port = int.MaxValue;

            myPDU = new HartMasterPDU();
            myOT4H = new OT4H();

            this.IPaddress = address;
            myTCPport = new TCPRemoteClient( IPaddress, this._moduleNumber, this._channelNumber );

            // IPAddress.Parse needs a numeric address string, and it runs after the TCP connection
            // above has already opened.
            udpEndPoint = new IPEndPoint( IPAddress.Parse( address ), 2001 );
            udp = new UdpClient();

            // These calls set Config's defaults and then write them to the controller before any
            // traffic.
            Config.DefaultHartConfig();
            PointConfig();
        }

        //the constructor
        public HART( string address, int moduleNumber, int channelNumber, int port )
        {
            _moduleNumber = moduleNumber;
            _channelNumber = channelNumber;
            _port = port;

            myPDU = new HartMasterPDU();
            myOT4H = new OT4H();

            this.IPaddress = address;
            // Connects straight to the given TCP port, with none of the module and channel range
            // checks of the other constructor.
            myTCPport = new TCPRemoteClient( this.IPaddress, this._port );

            udpEndPoint = new IPEndPoint( IPAddress.Parse( address ), 2001 );
            udp = new UdpClient();

            Config.DefaultHartConfig();
            PointConfig();

            // The port slot sits 48 bytes per module and 24 per channel past 0xF03A_9400, so
            // module 1, channel 1 gives 0xF03A_9448.
            uint portIndex = Convert.ToUInt32( 0xF03A_9400 + ( this._moduleNumber * (3 * 16)) + ( this._channelNumber * (3 * 8)));
            // Sent after PointConfig as a single-word UDP write; no reply is read.
            WriteMemMap( portIndex, this._port);
        }

        /// <summary>
        /// Errors are printed and swallowed; if the UDP dispose throws, the two TCP release steps
        /// after it are skipped.
        /// </summary>
        public void Dispose()
        {
            try
            {
                udp.Dispose();
                myTCPport.CloseStreams();
                myTCPport.Dispose();
            }
            catch ( Exception e )
            {
                Console.WriteLine( "Exception: {0} occurred", e.Message );
            }
        }

        //the destructor
        ~HART()
        {
            // HART.Dispose does not suppress finalization, so this runs the release steps again
            // when the object is collected.
            Dispose();
        }


        #endregion constructor/destructor

        #region Send Recieve Public Methods
        /// <summary>
        /// Result codes come from Receive: 1 reply ok, 2 device busy, -43 error frame, -8612
        /// sequence mismatch, -20 timeout. The -3 return happens here, before anything is sent,
        /// when the address is neither 1 nor 5 bytes. On return txHartData holds the whole escaped
        /// frame that was written, not the caller's payload.
        /// </summary>
        public int SendReceive( byte[] deviceAddress, byte commandNumber, ref byte[] txHartData, out byte[] rxHartData, out byte[] rxMessage, int timeoutMS )
        {
            // Stays 0 for a 1-byte address; CreateCommand reads it to pick delimiter 0x02 or 0x82.
            byte addressType = 0;
            rxHartData = new byte[0];
            rxMessage = new byte[0];

            //set the address
            if ( deviceAddress.Length == 1 )
            {
                myPDU.SetShortAddress( deviceAddress );
            }
            else if ( deviceAddress.Length == 5 )
            {
                addressType = 1;
                // SetLongAddress keeps only the low 6 bits of the first byte and forces bit 7.
                myPDU.SetLongAddress( deviceAddress );
            }
            else
            {
                return -3; //wrong length
            }
            //contruct command
            txHartData = myPDU.CreateCommand( commandNumber, addressType, txHartData );
            txHartData = myOT4H.CreateMessage( txHartData );

            // Bytes still unread from an earlier exchange stay queued and are parsed ahead of this
            // reply.
            myTCPport.Write( txHartData );

            return Receive( out rxHartData, out rxMessage, timeoutMS );
        }

        /// <summary>
        /// Polls GetIncomingData without sleeping until a frame with a good checksum arrives or
        /// timeoutMS passes. Checks run in order: nonzero OT4H error code (rxMessage becomes the
        /// error frame), busy frame (type 2, version 1), sequence ID mismatch against the last
        /// request, then success.
        /// </summary>
        public int Receive( out byte[] rxHartData, out byte[] rxMessage, int timeoutMS )
        {
            DateTime Start = DateTime.Now;
            DateTime End = DateTime.Now;
            // TimeSpan ticks are 100 ns, 10,000 per millisecond, so timeoutMS 500 gives 5,000,000
            // ticks.
            TimeSpan timeoutSpan = new TimeSpan( timeoutMS * 10_000 );

            rxHartData = new byte[0];
            rxMessage = new byte[0];

            do
            {
                if ( GetIncomingData( ref rxHartData ) )
                {
                    if ( this.debugPrint )
                    {
                        Console.WriteLine( "Start seconds: {0}.{1}", Start.Second, Start.Millisecond.ToString( "D3" ) );
                        Console.WriteLine( "End seconds: {0}.{1}", End.Second, End.Millisecond.ToString( "D3" ) );
                    }

                    // Unescaped copy of the reply frame; empty when the reply carried no PDU
                    // bytes.
                    rxMessage = myOT4H.GetPDU();

                    // Nonzero only for message type 15, the one type whose header carries an error
                    // byte; OT4H forces it to 0 for every other type.
                    if ( myOT4H.GetRxError() != 0 )
                    {
                        rxMessage = myOT4H.GetErrorPDU();
                        return -43; //device error
                    }

                    //if was busy
                    if ( myOT4H.GetRxMessageType() == 2 && myOT4H.GetRxVersion() == 1 )
                    {
                        return 2;
                    }

                    // Both IDs are read from the same OT4H, so a late reply to an earlier request
                    // lands here.
                    if( myOT4H.GetTxSequenceID() != myOT4H.GetRxSequenceID() )
                    {
                        return -8612;
                    }

                    return 1;
                }

                // The loop goes on while Start is later than End minus the timeout, that is, while
                // less than timeoutMS has passed since Start.
                End = DateTime.Now;
            } while ( Start.CompareTo( End.Subtract( timeoutSpan ) ) > 0 );

            if ( this.debugPrint )
            {
                Console.WriteLine( "Start seconds: {0}.{1}", Start.Second, Start.Millisecond.ToString( "D3" ) );
                Console.WriteLine( "End seconds: {0}.{1}", End.Second, End.Millisecond.ToString( "D3" ) );
            }

            return -20; // timed out
        }

        /// <summary>
        /// Drains only bytes already buffered on the socket, feeding each to the OT4H state
        /// machine; it never waits for more. Once the PDU is complete, rxHartData becomes the
        /// payload after the HART header, because ParsePDU pops delimiter, address, command and
        /// byte count off the front. It returns true as soon as the checksum flag is set, leaving
        /// any later bytes for the next call.
        /// </summary>
        private bool GetIncomingData( ref byte[] rxHartData  )
        {
            while ( myTCPport.networkStream.DataAvailable  )
            {
                myOT4H.OT4HStateMachine( (byte)myTCPport.ReadByte() );
                if( myOT4H.Hart_PDU_complete )
                {

                    // GetHartPDU hands back the parser's own array; ParsePDU rebinds rxHartData to
                    // new arrays rather than altering it, so the parser's copy stays whole.
                    rxHartData = myOT4H.GetHartPDU();
                    myPDU.ParsePDU( ref rxHartData );
                }

                if( myOT4H.correct_check_sum )
                {
                    return true;
                }
            }
            return false;
        }

        #endregion Send Recieve

        #region Get and Set Hart PointConfig

        /// <summary>
        /// Writes five config words starting 4 bytes into this channel's slot, at 96 bytes per
        /// module and 48 per channel: module 1, channel 0 gives 0xF03A_9400 + 96 + 4 = 0xF03A_9464.
        /// Values are read from Config as it stands at the call.
        /// </summary>
        public void PointConfig()
        {
            uint rxConfigIndex = Convert.ToUInt32( 0xF03A_9400 + (this._moduleNumber * ( 6 * 16 )) + ( this._channelNumber * ( 6 * 8 )) + 4 );
            WriteMemMap( rxConfigIndex, Config.masterType, Config.retryLimit, Config.burstMode, Config.promiscuousMode, Config.numberOfPreambles);
        }

        #endregion Reset Hart Option Card
        
        #region Device Discovery
        /// <summary>
        /// Sends command 0 to each short address from startAddress to stopAddress inclusive,
        /// waiting up to 5 s per reply and reading up to 10 more times while the device answers
        /// busy. Found addresses are packed in order, so UniqueAddresses[k] belongs to
        /// PollingAddresses[k] and slots past the found count stay null. Exceptions from OT4H, such
        /// as a bad checksum, end the scan.
        /// </summary>
        public void FindDevices( byte startAddress, byte stopAddress, out byte[] PollingAddresses, out byte[][] UniqueAddresses )
        {
            UniqueAddresses = new byte[stopAddress-startAddress+1][];
            PollingAddresses = new byte[0];

            int result = 0;
            int timeout_ms = 5000;
            int retries = 10;

            byte[] rx, txHartData;
            byte[] address = new byte[1];
            for ( int add = startAddress; add <= stopAddress; add++ )
            {
                txHartData = new byte[0];
                address[ 0 ] = Convert.ToByte( add );
                // A fresh empty payload on each pass, because SendReceive replaces txHartData with
                // the framed message.
                result = SendReceive( address, 0, ref txHartData, out rx, out _, timeout_ms );
                int i = 0;
                while( result == 2 && i++ < retries)
                {
                    result = Receive( out rx, out _, timeout_ms );
                }
                if ( result == 1 )
                {
                    PollingAddresses = Append( PollingAddresses, address[ 0 ] );
                    // The five bytes are taken at offsets 3, 4, 11, 12 and 13 of the reply data; a
                    // reply shorter than 14 bytes throws IndexOutOfRangeException.
                    UniqueAddresses[ PollingAddresses.Length - 1 ] = new byte[] {rx[3], rx[4], rx[11], rx[12], rx[13] };
                }
            }
        }

        /// <summary>
        /// UniqueAddress stays empty when nothing answers at PollingAddress.
        /// </summary>
        public void FindOneDevice( byte PollingAddress, out byte[] UniqueAddress )
        {
            UniqueAddress = new byte[0];
            FindDevices( PollingAddress, PollingAddress, out byte[] pollingAddresses, out byte[][] uniqueAddresses );
            if( pollingAddresses.Length > 0 && pollingAddresses[0] == PollingAddress )
            {
                UniqueAddress = uniqueAddresses[0];
            }
        }

        #endregion Device Discovery

        #region OT4H

        /// <summary>
        /// Calls Receive until a good reply (1) or a timeout (-20); busy, error and
        /// sequence-mismatch replies are read and dropped, so a steady run of those keeps it
        /// looping. The outputs hold whatever the last Receive produced.
        /// </summary>
        public int ClearRxBacklog( out byte[] rxHartData, out byte[] rxMessage, int timeoutMS )
        {
            int result = 0;

            do
            {
                result = Receive( out rxHartData, out rxMessage, timeoutMS );
            } while ( result != 1 && result != -20 );

            return result;
        }

        #endregion OT4H

        #region HARTDataTypes

        /// <summary>
        /// Writes bytesToPack into txBuffer from startIndex, overwriting bytes already there and
        /// growing the buffer as needed; txBuffer is replaced by a new array whenever it grows.
        /// </summary>
        public void PackBytes( ref byte[] txBuffer, byte[] bytesToPack, int startIndex )
        {
            int packIndex = startIndex;
            foreach ( byte packByte in bytesToPack )
            {
                txBuffer = AppendToIndex( txBuffer, packByte, packIndex );
                packIndex++;
            }
        }

        public void Packi08( ref byte[] txBuffer, byte byteToPack, int index )
        {
            txBuffer = AppendToIndex( txBuffer, byteToPack, index );
        }

        public void Packi08( ref byte[] txBuffer, sbyte byteToPack, int index )
        {
            txBuffer = AppendToIndex( txBuffer, (byte)byteToPack, index );
        }

        /// <summary>
        /// Two bytes, high byte first: 0x1234 packs as 12 34.
        /// </summary>
        public void Packi16( ref byte[] txBuffer, UInt16 i16ToPack, int index )
        {
            //need to call convert to bytes to turn ushirt into byte[]
            //need to flip the byte[] for little endian systems
            byte[] i16_bytes = BitConverter.GetBytes( i16ToPack );
            if ( BitConverter.IsLittleEndian == true )
            {
                Array.Reverse( i16_bytes ); //flip to big endian
            }
            PackBytes( ref txBuffer, i16_bytes, index );
        }

        /// <summary>
        /// Same layout for a signed value: -2 packs as FF FE.
        /// </summary>
        public void Packi16( ref byte[] txBuffer, Int16 i16ToPack, int index )
        {
            //need to call convert to bytes to turn ushirt into byte[]
            //need to flip the byte[] for little endian systems
            byte[] i16_bytes = BitConverter.GetBytes( i16ToPack );
            if ( BitConverter.IsLittleEndian == true )
            {
                Array.Reverse( i16_bytes ); //flip to big endian
            }
            PackBytes( ref txBuffer, i16_bytes, index );
        }

        /// <summary>
        /// Keeps the low 24 bits, high byte first: 0x01ABCDEF packs as AB CD EF, dropping the 0x01.
        /// </summary>
        public void Packi24( ref byte[] txBuffer, UInt32 i24ToPack, int index )
        {
            byte[] i24_bytes = BitConverter.GetBytes( i24ToPack );
            if ( BitConverter.IsLittleEndian == true )
            {
                Array.Reverse( i24_bytes ); //flip to big endian
            }
            //get rid of first byte
            byte[] chopped_24 = new byte[] { i24_bytes[ 1 ], i24_bytes[ 2 ], i24_bytes[ 3 ] };

            PackBytes( ref txBuffer, chopped_24, index );
        }


        /// <summary>
        /// Same three-byte layout for a signed value; -2 packs as FF FF FE because the dropped top
        /// byte is only sign extension.
        /// </summary>
        public void Packi24( ref byte[] txBuffer, int i24ToPack, int index )
        {
            byte[] i24_bytes = BitConverter.GetBytes( i24ToPack );
            if ( BitConverter.IsLittleEndian == true )
            {
                Array.Reverse( i24_bytes ); //flip to big endian
            }
            //get rid of first byte
            byte[] chopped_24 = new byte[] { i24_bytes[ 1 ], i24_bytes[ 2 ], i24_bytes[ 3 ] };
            PackBytes( ref txBuffer, chopped_24, index );
        }

        public void Packi32( ref byte[] txBuffer, UInt32 i32ToPack, int index )
        {
            byte[] i32_bytes = BitConverter.GetBytes( i32ToPack );
            if ( BitConverter.IsLittleEndian == true )
            {
                Array.Reverse( i32_bytes ); //flip to big endian
            }
            PackBytes( ref txBuffer, i32_bytes, index );
        }

        public void Packi32( ref byte[] txBuffer, Int32 i32ToPack, int index )
        {
            byte[] i32_bytes = BitConverter.GetBytes( i32ToPack );
            if ( BitConverter.IsLittleEndian == true )
            {
                Array.Reverse( i32_bytes ); //flip to big endian
            }
            PackBytes( ref txBuffer, i32_bytes, index );
        }

        /// <summary>
        /// IEEE 754 single precision, high byte first: 1.0f packs as 3F 80 00 00.
        /// </summary>
        public void Packf32( ref byte[] txBuffer, float floatToPack, int index )
        {
            byte[] f32_bytes = BitConverter.GetBytes( floatToPack );
            if ( BitConverter.IsLittleEndian == true )
            {
                Array.Reverse( f32_bytes ); //flip to big endian
            }
            PackBytes( ref txBuffer, f32_bytes, index );
        }

        /// <summary>
        /// Eight bytes of IEEE 754 double precision, high byte first: 1.0 packs as 3F F0 00 00 00
        /// 00 00 00.
        /// </summary>
        public void Packd64( ref byte[] txBuffer, Double doubleToPack, int index )
        {
            byte[] d64_bytes = BitConverter.GetBytes( doubleToPack );
            if ( BitConverter.IsLittleEndian == true )
            {
                Array.Reverse( d64_bytes ); //flip to big endian
            }
            PackBytes( ref txBuffer, d64_bytes, index );
        }

        /// <summary>
        /// Counts time in 1/32 ms units: seconds weigh 32,000, minutes 1,920,000 and hours
        /// 115,200,000. 1 h 2 m 3 s 4 ms and 5/32 gives 119,136,133, written as four big-endian
        /// bytes. Parts are not range-checked, so an out-of-range part just adds into the total.
        /// </summary>
        public void PackTime( ref byte[] txBuffer, byte hours, byte minutes, byte seconds, UInt16 milliseconds, byte millisecond32nds, int index )
        {
            UInt32 timeCode = 0;
            timeCode += millisecond32nds;
            timeCode += milliseconds * (UInt32)32;
            timeCode += seconds * (UInt32)32000;
            timeCode += minutes * (UInt32)1920000;
            timeCode += hours * (UInt32)115200000;

            byte[] timeCodeBytes = BitConverter.GetBytes( timeCode );
            if ( BitConverter.IsLittleEndian == true )
            {
                Array.Reverse( timeCodeBytes ); //flip to big endian
            }

            PackBytes( ref txBuffer, timeCodeBytes, index );
        }

        /// <summary>
        /// Writes day, month, then year minus 1900 as three bytes; years outside 1900 to 2155 make
        /// Convert.ToByte throw OverflowException.
        /// </summary>
        public void PackDate( ref byte[] txBuffer, byte day, byte month, UInt16 year, int index )
        {
            byte yearb = Convert.ToByte( ( year - 1900 ) );

            byte[] packedDate = new byte[] { day, month, yearb };

            PackBytes( ref txBuffer, packedDate, index );
        }

        /// <summary>
        /// One byte per character; characters outside ISO-8859-1 are replaced by the encoding's
        /// fallback character.
        /// </summary>
        public void PackLatin1( ref byte[] txBuffer, string stringToPack, int index )
        {
            Encoding latin1 = Encoding.GetEncoding( "ISO-8859-1" );

            byte[] latin1Bytes = latin1.GetBytes( stringToPack );

            PackBytes( ref txBuffer, latin1Bytes, index );
        }

        /// <summary>
        /// The text is upper-cased and padded with spaces to a multiple of 4 characters, then each 4
        /// characters become 3 bytes of 6-bit codes. "ABCDE" pads to 8 characters and gives 6 bytes.
        /// </summary>
        public void PackPAsc( ref byte[] txBuffer, string stringToPack, int index )
        {
            byte[] bytesToPack = Encoding.ASCII.GetBytes( stringToPack.ToUpperInvariant() );

            // A length already a multiple of 4 gives 4, meaning no padding; length 5 gives 3
            // spaces.
            int remainder = 4 - bytesToPack.Length % 4;
            if ( remainder != 4 )
            {
                byte[] pad = Encoding.ASCII.GetBytes( " " );
                for ( int i = 0; i < remainder; i++ )
                {
                    bytesToPack = Combine( bytesToPack, pad );
                }
            }

            int numFours = bytesToPack.Length / 4;

            byte[] packedData = new byte[0];
            for ( int i = 0; i < numFours; i++ )
            {
                int pos = i * 4;
                packedData = Combine( packedData, pack4( bytesToPack[ pos ], bytesToPack[ pos + 1 ], bytesToPack[ pos + 2 ], bytesToPack[ pos + 3 ] ) );
            }

            PackBytes( ref txBuffer, packedData, index );
        }

        /// <summary>
        /// Inside the buffer the byte overwrites in place and the same array comes back; at the end
        /// one byte is appended; past the end the gap is first filled with 0x00. Length 2 and index
        /// 5 give zeros at 2, 3 and 4 and the byte at 5.
        /// </summary>
        private byte[] AppendToIndex( byte[] appendTo, byte toAppend, int index )
        {
            if ( index < appendTo.Length )
            {
                appendTo[ index ] = toAppend;
            }
            else if ( index == appendTo.Length )
            {
                appendTo = Append( appendTo, toAppend );
            }
            else
            {
                while ( index != appendTo.Length )
                {
                    appendTo = Append( appendTo, 0x00 );
                }
                appendTo = Append( appendTo, toAppend );
            }
            return appendTo;
        }

        /// <summary>
        /// Always copies into a new array one byte longer, so every append costs a full copy.
        /// </summary>
        private byte[] Append( byte[] appendTo, byte toAppend )
        {
            byte[] appended = new byte[ appendTo.Length + 1 ];
            Buffer.BlockCopy( appendTo, 0, appended, 0, appendTo.Length );
            appended[ appendTo.Length ] = toAppend;

            return appended;
        }

        /// <summary>
        /// Joins the low 6 bits of four characters into 24 bits, first character in the top bits.
        /// "ABCD" has codes 01, 02, 03, 04 and packs to 04 20 C4.
        /// </summary>
        private byte[] pack4( byte b0, byte b1, byte b2, byte b3 )
        {
            byte[] packedBytes = new byte[ 3 ];

            packedBytes[ 0 ] = Convert.ToByte( ( ( ( b0 & 0x3F ) << 2 ) + ( ( b1 >> 4 ) & 0x3 ) ) );
            packedBytes[ 1 ] = Convert.ToByte( ( ( ( b1 & 0x0F ) << 4 ) + ( ( b2 >> 2 ) & 0x0F ) ) );
            packedBytes[ 2 ] = Convert.ToByte( ( ( ( b2 & 0x03 ) << 6 ) + ( b3 & 0x3F ) ) );
            return packedBytes;
        }

        /// <summary>
        /// Returns a new array of frontByte followed by backByte; neither input changes.
        /// </summary>
        private byte[] Combine( byte[] frontByte, byte[] backByte )
        {
            byte[] combinedByte = new byte[ frontByte.Length + backByte.Length ];
            Buffer.BlockCopy( frontByte, 0, combinedByte, 0, frontByte.Length );
            Buffer.BlockCopy( backByte, 0, combinedByte, frontByte.Length, backByte.Length );
            return combinedByte;
        }

        /// <summary>
        /// Copies numberToUnpack bytes from startIndex and throws ArgumentOutOfRangeException when
        /// that range runs past the buffer end.
        /// </summary>
        public byte[] UnpackBytes( byte[] rxBuffer, int numberToUnpack, int startIndex )
        {
            if ( rxBuffer.Length < numberToUnpack + startIndex )
            {
                throw new ArgumentOutOfRangeException( "numberToUnpack, startIndex", "Number of bytes requested was out of range for given rxBuffer" );
            }

            byte[] unpacked = new byte[ numberToUnpack ];

            int readIndex = startIndex;
            for ( int unpackIndex = 0; unpackIndex < numberToUnpack; unpackIndex++ )
            {
                unpacked[ unpackIndex ] = rxBuffer[ readIndex ];
                readIndex++;
            }

            return unpacked;
        }

        public byte UnpackU08( byte[] rxBuffer, int index )
        {
            return UnpackBytes( rxBuffer, 1, index )[ 0 ];
        }

        public sbyte UnpackS08( byte[] rxBuffer, int index )
        {
            // Reinterprets the bits, so 0xFF gives -1.
            return unchecked( (sbyte)UnpackBytes( rxBuffer, 1, index )[ 0 ] );
        }

        /// <summary>
        /// Reads two bytes high first: 12 34 gives 0x1234.
        /// </summary>
        public UInt16 UnpackU16( byte[] rxBuffer, int index )
        {
            byte[] temp_bytes = UnpackBytes( rxBuffer, 2, index );
            //fix Endendness
            if ( BitConverter.IsLittleEndian == true )
            {
                Array.Reverse( temp_bytes ); //flip to little endian
            }
            return BitConverter.ToUInt16( temp_bytes, 0 );
        }

        public Int16 UnpackS16( byte[] rxBuffer, int index )
        {
            byte[] temp_bytes = UnpackBytes( rxBuffer, 2, index );
            //fix Endendness
            if ( BitConverter.IsLittleEndian == true )
            {
                Array.Reverse( temp_bytes ); //flip to little endian
            }
            return BitConverter.ToInt16( temp_bytes, 0 );
        }

        /// <summary>
        /// Prepends a zero byte to make four, so AB CD EF gives 0x00ABCDEF.
        /// </summary>
        public UInt32 UnpackU24( byte[] rxBuffer, int index )
        {
            byte[] temp_bytes = UnpackBytes( rxBuffer, 3, index );
            byte[] front = { 0x00 };
            temp_bytes = Combine( front, temp_bytes );
            //fix Endendness
            if ( BitConverter.IsLittleEndian == true )
            {
                Array.Reverse( temp_bytes ); //flip to little endian
            }
            return BitConverter.ToUInt32( temp_bytes, 0 );
        }

        /// <summary>
        /// Sign-extends from bit 23 by prepending 0xFF when the first byte is 0x80 or more: FF FF
        /// FE gives -2, 7F FF FF gives 8,388,607.
        /// </summary>
        public Int32 UnpackS24( byte[] rxBuffer, int index )
        {
            byte[] temp_bytes = UnpackBytes( rxBuffer, 3, index );

            byte front = 0x00;
            if ( temp_bytes[ 0 ] >= 0x80 )
            {
                front = 0xFF;
            }
            temp_bytes = Combine( new byte[] { front }, temp_bytes );

            //fix Endendness
            if ( BitConverter.IsLittleEndian == true )
            {
                Array.Reverse( temp_bytes ); //flip to little endian
            }

            return BitConverter.ToInt32( temp_bytes, 0 );
        }

        public UInt32 UnpackU32( byte[] rxBuffer, int index )
        {
            byte[] temp_bytes = UnpackBytes( rxBuffer, 4, index );
            //fix Endendness
            if ( BitConverter.IsLittleEndian == true )
            {
                Array.Reverse( temp_bytes ); //flip to little endian
            }
            return BitConverter.ToUInt32( temp_bytes, 0 );
        }

        public Int32 UnpackS32( byte[] rxBuffer, int index )
        {
            byte[] temp_bytes = UnpackBytes( rxBuffer, 4, index );
            //fix Endendness
            if ( BitConverter.IsLittleEndian == true )
            {
                Array.Reverse( temp_bytes ); //flip to little endian
            }
            return BitConverter.ToInt32( temp_bytes, 0 );
        }


        public float Unpackf32( byte[] rxBuffer, int index )
        {
            byte[] temp_bytes = UnpackBytes( rxBuffer, 4, index );
            //fix Endendness
            if ( BitConverter.IsLittleEndian == true )
            {
                Array.Reverse( temp_bytes ); //flip to little endian
            }
            return BitConverter.ToSingle( temp_bytes, 0 );
        }

        public Double Unpackd64( byte[] rxBuffer, int index )
        {
            byte[] temp_bytes = UnpackBytes( rxBuffer, 8, index );
            //fix Endendness
            if ( BitConverter.IsLittleEndian == true )
            {
                Array.Reverse( temp_bytes ); //flip to little endian
            }
            return BitConverter.ToDouble( temp_bytes, 0 );
        }

        /// <summary>
        /// Reverses PackTime by peeling off 32nds, milliseconds, seconds and minutes in turn with
        /// remainder and division; 119,136,133 comes back as 1 h 2 m 3 s 4 ms and 5/32. Hours take
        /// what remains, at most 37 for a 32-bit value.
        /// </summary>
        public void UnpackTime( byte[] rxBuffer, int index, out byte hours, out byte minutes, out byte seconds, out UInt16 milliseconds, out byte millisecond32nds )
        {
            UInt32 data = UnpackU32( rxBuffer, index );
            //0.03125 ms per bit so add back all the bits in that smallest resolution
            millisecond32nds = Convert.ToByte( data % 32 );
            data = ( data - millisecond32nds ) / 32;
            //1 ms per bit down to 0.03125 ms 
            milliseconds = Convert.ToUInt16( data % 1000 );
            data = ( data - milliseconds ) / 1000;
            //1 seconds per bit down to 1 ms per bit
            seconds = Convert.ToByte( data % 60 );
            data = ( data - seconds ) / 60;
            //1 minute per bit down to 1 second per bit
            minutes = Convert.ToByte( data % 60 );
            data = ( data - minutes ) / 60;
            //1 hour per bit down to 1 minute per bit
            hours = Convert.ToByte( data );
        }

        /// <summary>
        /// Three bytes: day, month, then an offset added to 1900, so the year always falls between
        /// 1900 and 2155.
        /// </summary>
        public void UnpackDate( byte[] rxBuffer, int index, out byte day, out byte month, out UInt16 year )
        {
            day = UnpackU08( rxBuffer, index );
            index = index + 1;
            month = UnpackU08( rxBuffer, index );
            index = index + 1;
            byte yearb = UnpackU08( rxBuffer, index );
            year = Convert.ToUInt16( 1900 + yearb ); // 1900 is the bias year for packed date
        }

        /// <summary>
        /// Each byte becomes the Unicode character of the same value under ISO-8859-1.
        /// </summary>
        public string UnpackLatin1( byte[] rxBuffer, int numberOfChars, int index )
        {
            byte[] temp_bytes = UnpackBytes( rxBuffer, numberOfChars, index );
            Encoding latin1 = Encoding.GetEncoding( "ISO-8859-1" );
            return latin1.GetString( temp_bytes );
        }

        /// <summary>
        /// Every 3 bytes expand to 4 characters, so 6 bytes give 8; spaces padded on by PackPAsc
        /// come back as trailing spaces and are not trimmed.
        /// </summary>
        public string UnpackPAsc( byte[] rxBuffer, int numberOfBytes, int index )
        {
            if ( numberOfBytes % 3 != 0 )
            {
                throw new ArgumentException( "numberOfBytes must be multiple of 3 or Packed ASCII cannot be unpacked.", "numberOfBytes" );
            }

            byte[] temp_bytes = UnpackBytes( rxBuffer, numberOfBytes, index );
            byte[] unpacked_bytes = new byte[ 0 ];

            int i = numberOfBytes / 3;
            for ( int j = 0; j < i; j++ )
            {
                byte[] to_unpack = { temp_bytes[ j * 3 ], temp_bytes[ j * 3 + 1 ], temp_bytes[ j * 3 + 2 ] };
                unpacked_bytes = Combine( unpacked_bytes, Unpack3( to_unpack ) );
            }

            return Encoding.ASCII.GetString( unpacked_bytes );
        }

        /// <summary>
        /// Splits 24 bits into four 6-bit codes, top first, and maps each to ASCII: 04 20 C4 gives
        /// 01 02 03 04, which become "ABCD".
        /// </summary>
        private byte[] Unpack3( byte[] toUnpack )
        {
            byte[] unpacked = new byte[ 4 ];

            unpacked[ 0 ] = CalcComplement( Convert.ToByte( toUnpack[ 0 ] >> 2 ) );
            unpacked[ 1 ] = CalcComplement( Convert.ToByte( ( ( toUnpack[ 0 ] & 0x03 ) << 4 ) | ( toUnpack[ 1 ] >> 4 ) ) );
            unpacked[ 2 ] = CalcComplement( Convert.ToByte( ( ( toUnpack[ 1 ] & 0x0F ) << 2 ) | ( toUnpack[ 2 ] >> 6 ) ) );
            unpacked[ 3 ] = CalcComplement( Convert.ToByte( ( toUnpack[ 2 ] & 0x3F ) ) );

            return unpacked;
        }

        /// <summary>
        /// Codes with bit 5 set (0x20 to 0x3F) stay as they are, space through '?'; codes 0x00 to
        /// 0x1F gain bit 6, giving '@' through '_'. 0x01 becomes 0x41, 'A'.
        /// </summary>
        private byte CalcComplement( byte toCalc )
        {
            int bit5 = toCalc & 0x20;

            if ( bit5 > 0 )
            {
                return toCalc;
            }
            return Convert.ToByte( toCalc | 0x40 );
        }

        /// <summary>
        /// Prints the length and comma-separated hex values; an empty array prints nothing.
        /// </summary>
        public void PrintBytes( byte[] arrayToPrint )
        {
            if ( arrayToPrint.Length > 0 )
            {
                Console.WriteLine( "Array Length: {0}", arrayToPrint.Length );
                Console.Write( "Array Values: {0}", arrayToPrint[ 0 ].ToString( "X2" ) ); // no comma prelent on first value

                for ( int i = 1; i < arrayToPrint.Length; i++ )
                {
                    Console.Write( ", {0}", arrayToPrint[ i ].ToString( "X2" ) );
                }
                Console.WriteLine();
            }
        }

        #endregion HARTDataTypes

        /// <summary>
        /// Sends one UDP datagram that writes five consecutive words at address: 8 fixed header
        /// bytes, the address big-endian at offset 8, then 00 14 00 00 at offset 12, where 0x14 is
        /// 20, the size of the five words. No reply is read.
        /// </summary>
        private void WriteMemMap( uint address, int data0, int data1, int data2, int data3, int data4 )
        {
            byte[] txUdpBuff = new byte[ 16 ];
            byte[] addressBytes = BitConverter.GetBytes( address );
            if ( BitConverter.IsLittleEndian == true )
            {
                Array.Reverse( addressBytes ); //flip to big endian
            }

            byte[] dataBytes = BitConverter.GetBytes( data0 );
            byte[] dataBuff = new byte[ 0 ];

            if ( BitConverter.IsLittleEndian == true )
            {
                Array.Reverse( dataBytes ); //flip to big endian
            }
            // dataBuff starts empty, so each PackBytes call appends at its offset, building a
            // 20-byte block of big-endian words.
            PackBytes( ref dataBuff, dataBytes, 0 );

            dataBytes = BitConverter.GetBytes( data1 );
            if ( BitConverter.IsLittleEndian == true )
            {
                Array.Reverse( dataBytes ); //flip to big endian
            }
            PackBytes( ref dataBuff, dataBytes, 4 );

            dataBytes = BitConverter.GetBytes( data2 );
            if ( BitConverter.IsLittleEndian == true )
            {
                Array.Reverse( dataBytes ); //flip to big endian
            }
            PackBytes( ref dataBuff, dataBytes, 8 );

            dataBytes = BitConverter.GetBytes( data3 );
            if ( BitConverter.IsLittleEndian == true )
            {
                Array.Reverse( dataBytes ); //flip to big endian
            }
            PackBytes( ref dataBuff, dataBytes, 12 );

            dataBytes = BitConverter.GetBytes( data4 );
            if ( BitConverter.IsLittleEndian == true )
            {
                Array.Reverse( dataBytes ); //flip to big endian
            }
            PackBytes( ref dataBuff, dataBytes, 16 );

            txUdpBuff[ 0 ] = 0x00;
            txUdpBuff[ 1 ] = 0x00;
            txUdpBuff[ 2 ] = 0x00;
            txUdpBuff[ 3 ] = 0x10;
            txUdpBuff[ 4 ] = 0x00;
            txUdpBuff[ 5 ] = 0x00;
            txUdpBuff[ 6 ] = 0xFF;
            txUdpBuff[ 7 ] = 0xFF;

            PackBytes( ref txUdpBuff, addressBytes, 8 );

            txUdpBuff[ 12 ] = 0x00;
            txUdpBuff[ 13 ] = 0x14;
            txUdpBuff[ 14 ] = 0x00;
            txUdpBuff[ 15 ] = 0x00;

            // Index 16 equals the buffer length, so the 20 data bytes are appended and the
            // datagram grows to 36 bytes.
            PackBytes( ref txUdpBuff, dataBuff, 16 );

            udp.Send( txUdpBuff, txUdpBuff.Length, udpEndPoint );
        }

        /// <summary>
        /// Writes one big-endian 32-bit word at the given memory-map address. Byte 3 is 0x00, not the
        /// block write's 0x10, and the word takes offset 12 in place of a length, so the datagram
        /// stays 16 bytes.
        /// </summary>
        private void WriteMemMap( uint address, int data )
        {
            byte[] txUdpBuff = new byte[ 16 ];

            byte[] addressBytes = BitConverter.GetBytes( address );
            if ( BitConverter.IsLittleEndian == true )
            {
                Array.Reverse( addressBytes ); //flip to big endian
            }

            byte[] dataBytes = BitConverter.GetBytes( data );
            if ( BitConverter.IsLittleEndian == true )
            {
                Array.Reverse( dataBytes ); //flip to big endian
            }

            txUdpBuff[ 0 ] = 0x00;
            txUdpBuff[ 1 ] = 0x00;
            txUdpBuff[ 2 ] = 0x00;
            txUdpBuff[ 3 ] = 0x00;
            txUdpBuff[ 4 ] = 0x00;
            txUdpBuff[ 5 ] = 0x00;
            txUdpBuff[ 6 ] = 0xFF;
            txUdpBuff[ 7 ] = 0xFF;

            PackBytes( ref txUdpBuff, addressBytes, 8 );
            PackBytes( ref txUdpBuff, dataBytes, 12 );

            udp.Send( txUdpBuff, txUdpBuff.Length, udpEndPoint );
        }
    }
}
