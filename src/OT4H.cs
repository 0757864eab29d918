/*
 * Frames HART PDUs in a delimited, byte-stuffed envelope and decodes replies one byte at a time.
 * An outgoing frame is 0x7E, then an escaped block of version, message type, 16-bit sequence ID,
 * 16-bit PDU length, PDU and an 8-bit additive checksum. Incoming bytes drive a four-state machine
 * (idle, header, PDU, checksum) whose public flags and rxHeader report progress, and the getters
 * rebuild frames from that state. The transmit sequence ID lives in txHeader so a reply can be
 * matched against the last message built.
 */
using System;
using System.Linq;
using System.Text;

namespace Pelsarix.HART
{
    class OT4H
    {
        private const byte delimiter = 0x7E; // %7E
        private const byte escape    = 0x7D; // %7D
        /// <summary>
        /// An escaped byte is sent as 0x7D followed by the byte XOR 0x20, so 0x7E becomes 7D 5E and
        /// 0x7D becomes 7D 5D.
        /// </summary>
        private const byte xor       = 0x20;

        public struct OT4H_Header
        {
            public byte delimiter;
            public byte version;
            public byte message_type;
            public ushort sequenceID;
            public ushort HART_len;
            public byte error_code;
            public byte check_sum;
            
        }

        public OT4H_Header txHeader;
        public OT4H_Header rxHeader;
        /// <summary>
        /// Holds one of the STATE_ values; starts at STATE_IDLE.
        /// </summary>
        public byte current_state;
        /// <summary>
        /// Set by an escape byte so the next data byte is XORed back before use.
        /// </summary>
        public bool decode_next;
        /// <summary>
        /// These flags are only cleared by resetReceive, which runs whenever a delimiter arrives;
        /// callers poll them after each byte.
        /// </summary>
        public bool Hart_PDU_complete;
        public bool unsupported_version;
        public bool correct_check_sum;

        public byte[] Hart_PDU;
        /// <summary>
        /// While in the header, the byte's position counted from the delimiter at 0; while in the
        /// PDU, how many PDU bytes are stored so far.
        /// </summary>
        public ushort current_index;

        //states
        private const byte STATE_IDLE = 1;
        private const byte STATE_HEADER = 2;
        private const byte STATE_HART = 3;
        private const byte STATE_CHECK_SUM = 4;
        

        public OT4H()
        {
            rxHeader = new OT4H_Header();
            current_state = STATE_IDLE;
            decode_next = false;
            Hart_PDU_complete = false;
            Hart_PDU = new byte[0];
            current_index = 0;
            unsupported_version = false;
            correct_check_sum = false;

            txHeader.delimiter = delimiter;
            // CreateMessage sends every frame with version 1 and message type 0.
            txHeader.version = 1;
            txHeader.message_type = 0; 
            txHeader.sequenceID = 0;
            txHeader.HART_len = 0;
            txHeader.check_sum = 0;
        }

        /// <summary>
        /// Feed every received byte here in order. A delimiter in any state clears the receive
        /// state and restarts header parsing.
        /// </summary>
        public void OT4HStateMachine( byte new_byte )
        {
            if( current_state == STATE_IDLE )
            {
                OT4HIdle( new_byte );
            }
            else if ( current_state == STATE_HEADER)
            {
                OT4HHeader( new_byte );
            }
            else if ( current_state == STATE_HART)
            {
                OT4HHart( new_byte );
            }
            else if ( current_state == STATE_CHECK_SUM)
            {
                OT4HCheckSum( new_byte );
            }
        }

        /// <summary>
        /// Compares the decoded byte with the running sum over delimiter, header and PDU. A match
        /// sets correct_check_sum and returns to idle; a mismatch throws
        /// InvalidOT4HMessageException before the state changes, so the machine stays in this state
        /// until a delimiter arrives.
        /// </summary>
        private void OT4HCheckSum( byte p)
        {
            if ( p == delimiter )
            {
                resetReceive();
                rxHeader.delimiter = delimiter;
                rxHeader.check_sum = delimiter;
                current_state = STATE_HEADER;
                current_index = 1; //bytes relative to the start of the header
            }
            else if ( p == escape )
            {
                decode_next = true;
            }
            else
            {
                if ( decode_next == true )
                {
                    p = Decode( p );
                    decode_next = false;
                }

                if ( p == rxHeader.check_sum )
                {
                    correct_check_sum = true;
                }
                else
                {
                    string e = "Incorrect check sum received: " + p.ToString( "X2" );
                    throw new InvalidOT4HMessageException( e );
                }

                current_state = STATE_IDLE;
            }
        }

        /// <summary>
        /// Collects decoded PDU bytes until HART_len of them have arrived. A HART_len of zero never
        /// reaches this state: the header goes straight to the checksum.
        /// </summary>
        private void OT4HHart( byte p )
        {
            if ( p == delimiter )
            {
                resetReceive();
                rxHeader.delimiter = delimiter;
                rxHeader.check_sum = delimiter;
                current_state = STATE_HEADER;
                current_index = 1; //bytes relative to the start of the header
            }
            else if ( p == escape )
            {
                decode_next = true;
            }
            else
            {
                if ( decode_next == true )
                {
                    p = Decode( p );
                    decode_next = false;
                }

                // The sum is kept in a byte, so it wraps modulo 256.
                rxHeader.check_sum += p;

                if ( rxHeader.version == 1 )
                {
                    Hart_PDU = Append( Hart_PDU, p );
                    current_index++;
                    // Compared against the full 16-bit length; the PDU is complete once that many
                    // bytes are stored.
                    if ( current_index == rxHeader.HART_len )
                    {
                        Hart_PDU_complete = true;
                        current_state = STATE_CHECK_SUM;
                    }
                }
                else
                {
                    unsupported_version = true;
                    current_state = STATE_IDLE;
                    string e = "Unsupported version received: " + rxHeader.version.ToString( "X2" );
                    throw new InvalidOT4HMessageException( e ) ;
                }
            }
            
        }

        /// <summary>
        /// Header bytes come as version (index 1), message type (2), sequence ID high and low (3,
        /// 4), PDU length high and low (5, 6), and for message type 15 an error code (7). A version
        /// other than 1 throws InvalidOT4HMessageException on the byte after the version.
        /// </summary>
        private void OT4HHeader( byte p )
        {
            //should restart 
            if ( p == delimiter )
            {
                resetReceive();
                rxHeader.delimiter = delimiter;
                rxHeader.check_sum = delimiter;
                current_state = STATE_HEADER;
                current_index = 1; //bytes relative to the start of the header
            }
            else if ( p == escape )
            {
                decode_next = true;
            }
            else
            {
                if ( decode_next == true )
                {
                    p = Decode( p );
                    decode_next = false;
                }

                rxHeader.check_sum += p;

                if ( current_index == 1 )
                {
                    rxHeader.version = p;
                    current_index++;
                }
                else
                {
                    if ( rxHeader.version == 1 )
                    {
                        if ( current_index == 2 )
                        {
                            rxHeader.message_type = p;
                        }
                        else if ( current_index == 3 )
                        {
                            // Bytes combine high first: 01 then 02 give sequence ID 0x0102.
                            rxHeader.sequenceID = Convert.ToUInt16( p << 8 );
                        }
                        else if ( current_index == 4 )
                        {
                            rxHeader.sequenceID += p;
                        }
                        else if ( current_index == 5 )
                        {
                            rxHeader.HART_len = Convert.ToUInt16( p << 8 );
                        }
                        else if ( current_index == 6 )
                        {
                            rxHeader.HART_len += p;
                        }
                        else if ( current_index == 7 )
                        {
                            rxHeader.error_code = p;
                            // A type 15 frame goes from the error code straight to the checksum,
                            // so it carries no PDU bytes here.
                            current_state = STATE_CHECK_SUM;
                        }

                        current_index++;

                        // Only message type 15 carries an error-code byte. Every other type goes
                        // straight to the PDU, or to the checksum when the length is 0, with the
                        // error code forced to 0 and the index reset to count PDU bytes.
                        if ( current_index == 7 && rxHeader.message_type != 15)
                        {
                            rxHeader.error_code = 0;
                            current_state = rxHeader.HART_len == 0 ? STATE_CHECK_SUM : STATE_HART;
                            current_index = 0;
                        }

                    }
                    else
                    {
                        unsupported_version = true;
                        current_state = STATE_IDLE;
                        string e = "Unsupported version received: " + rxHeader.version.ToString( "X2" );
                        throw new InvalidOT4HMessageException( e ) ;
                    }
                }
            }
        }

        /// <summary>
        /// Bytes that arrive before a delimiter are dropped. Receive state is cleared at each
        /// delimiter, so flags from the previous reply stay readable until the next frame starts.
        /// </summary>
        private void OT4HIdle( byte p )
        {
            if( p == delimiter )
            {
                resetReceive();

                rxHeader.delimiter = delimiter;
                rxHeader.check_sum = delimiter;
                current_state = STATE_HEADER;
                current_index = 1; //bytes relative to the start of the header
            }
        }

        /// <summary>
        /// Clears everything the previous frame left, including the completion and checksum flags
        /// that GetIncomingData and the getters read.
        /// </summary>
        private void resetReceive()
        {
            rxHeader = new OT4H_Header();
            decode_next = false;
            Hart_PDU_complete = false;
            correct_check_sum = false;
            Hart_PDU = new byte[0];
            current_index = 0;
            rxHeader.error_code = 0;
            unsupported_version = false;
        }

        private byte Decode( byte p )
        {
            // XOR with 0x20 undoes the escape: 5E becomes 7E.
            return Convert.ToByte( p ^ xor );
        }

        /// <summary>
        /// The sequence ID is incremented before use, so the first message carries 1, and it wraps
        /// from 65535 to 0. The checksum is the byte sum of the delimiter and every unescaped byte
        /// after it; escaping then covers the checksum too but never the leading delimiter.
        /// HART_len is cast to ushort, so it holds only the low 16 bits of a longer PDU's length.
        /// </summary>
        public byte[] CreateMessage( byte[] HartPDU )
        {
            txHeader.sequenceID++;
            byte[] seqID = BitConverter.GetBytes( txHeader.sequenceID );
            if ( BitConverter.IsLittleEndian )
            {
                Array.Reverse( seqID ); //flip to big endian
            }

            txHeader.HART_len = (ushort)HartPDU.Length;
            byte[] HLen = BitConverter.GetBytes( txHeader.HART_len );
            if ( BitConverter.IsLittleEndian )
            {
                Array.Reverse( HLen ); //flip to big endian
            }

            //version and type
            byte[] verType = { txHeader.version, txHeader.message_type };

            byte[] msg_toEncode = Combine( verType, seqID );
            msg_toEncode = Combine( msg_toEncode, HLen );
            msg_toEncode = Combine( msg_toEncode, HartPDU );

            txHeader.check_sum = txHeader.delimiter;
            for ( int i = 0; i < msg_toEncode.Length; i++ )
            {
                txHeader.check_sum += msg_toEncode[ i ];
            }

            byte[] check_sum = { txHeader.check_sum };
            msg_toEncode = Combine( msg_toEncode, check_sum );
            msg_toEncode = Encode( msg_toEncode );

            byte[] delim = { txHeader.delimiter };
            msg_toEncode = Combine( delim, msg_toEncode );
            return msg_toEncode;
        }

        /// <summary>
        /// Each 0x7E or 0x7D becomes two bytes, so the output can be up to twice the input length.
        /// </summary>
        private byte[] Encode( byte[] toEncode )
        {
            byte[] byteStream = new byte[0];
            for ( int i = 0; i < toEncode.Length; i++ )
            {
                if ( toEncode[ i ] == delimiter || toEncode[ i ] == escape )
                {
                    byteStream = Append( byteStream, escape );
                    byteStream = Append( byteStream, Convert.ToByte( toEncode[ i ] ^ xor ) );
                }
                else
                {
                    byteStream = Append( byteStream, toEncode[ i ] );
                }
            }
            return byteStream;
        }

        public byte[] Append( byte[] appendTo, byte toAppend )
        {
            byte[] appended = new byte[ appendTo.Length + 1 ];
            Buffer.BlockCopy( appendTo, 0, appended, 0, appendTo.Length );
            appended[ appendTo.Length ] = toAppend;

            return appended;
        }

        public byte[] Combine( byte[] frontByte, byte[] backByte )
        {
            byte[] combinedByte = new byte[ frontByte.Length + backByte.Length ];
            Buffer.BlockCopy( frontByte, 0, combinedByte, 0, frontByte.Length );
            Buffer.BlockCopy( backByte, 0, combinedByte, frontByte.Length, backByte.Length );
            return combinedByte;
        }

        public void printOT4HHeader( OT4H_Header header )
        {
            Console.WriteLine( "OT4H Header" );
            Console.WriteLine( "Delimiter:    0x{0}", header.delimiter.ToString( "X2" ) );
            Console.WriteLine( "Version:      0x{0}", header.version.ToString( "X2" ) );
            Console.WriteLine( "Message Type: 0x{0}", header.message_type.ToString( "X2" ) );
            Console.WriteLine( "Sequence ID:  0x{0}", header.sequenceID.ToString( "X4" ) );
            Console.WriteLine( "Hart Length:  0x{0}", header.HART_len.ToString( "X4" ) );
            Console.WriteLine( "Error Code:   0x{0}", header.error_code.ToString( "X2" ) );
            Console.WriteLine( "Check Sum:    0x{0}", header.check_sum.ToString( "X2" ) );
        }

        /// <summary>
        /// Empty unless the last checksum matched. Otherwise it rebuilds the unescaped error frame:
        /// delimiter, version, type, sequence ID and length big-endian, error code, and the
        /// computed checksum, which equals the received one after a match.
        /// </summary>
        internal byte[] GetErrorPDU()
        {
            byte[] result = new byte[0];
            if ( correct_check_sum == false )
            {
                return result;
            }
            result = Append( result, rxHeader.delimiter );
            result = Append( result, rxHeader.version );
            result = Append( result, rxHeader.message_type );

            byte[] seqID = BitConverter.GetBytes( rxHeader.sequenceID );
            if ( BitConverter.IsLittleEndian )
            {
                Array.Reverse( seqID ); //flip to big endian
            }
            result = Combine( result, seqID );

            byte[] HLen = BitConverter.GetBytes( rxHeader.HART_len );
            if ( BitConverter.IsLittleEndian )
            {
                Array.Reverse( HLen ); //flip to big endian
            }
            result = Combine( result, HLen );
            result = Append( result, rxHeader.error_code );
            result = Append( result, rxHeader.check_sum );
            return result;
        }

        /// <summary>
        /// Empty until the PDU is complete, so zero-length and type 15 frames always give empty
        /// here. The rebuilt frame has no error-code byte and no escaping; the trailing checksum is
        /// the computed sum, not yet checked if called before the checksum byte arrives.
        /// </summary>
        internal byte[] GetPDU()
        {
            byte[] result = new byte[0];
            if ( Hart_PDU_complete == false )
            {
                return result;
            }
            result = Append( result, rxHeader.delimiter );
            result = Append( result, rxHeader.version );
            result = Append( result, rxHeader.message_type );

            byte[] seqID = BitConverter.GetBytes( rxHeader.sequenceID );
            if ( BitConverter.IsLittleEndian )
            {
                Array.Reverse( seqID ); //flip to big endian
            }
            result = Combine( result, seqID );

            byte[] HLen = BitConverter.GetBytes( rxHeader.HART_len );
            if ( BitConverter.IsLittleEndian )
            {
                Array.Reverse( HLen ); //flip to big endian
            }
            result = Combine( result, HLen );

            result = Combine( result, Hart_PDU );

            result = Append( result, rxHeader.check_sum );
            return result;
        }

        /// <summary>
        /// Returns the parser's own array rather than a copy, or null before the PDU is complete.
        /// </summary>
        internal byte[] GetHartPDU()
        {
            if ( Hart_PDU_complete )
            {
                return Hart_PDU;
            }
            else
            {
                return null;
            }
        }

        internal byte GetRxDelimiter()
        {
            return rxHeader.delimiter;
        }

        internal byte GetRxVersion()
        {
            return rxHeader.version;
        }

        internal byte GetRxMessageType()
        {
            return rxHeader.message_type;
        }

        internal ushort GetRxSequenceID()
        {
            return rxHeader.sequenceID;
        }

        internal ushort GetRxDataLength()
        {
            return rxHeader.HART_len;
        }

        internal byte GetRxError()
        {
            return rxHeader.error_code;
        }

        internal byte GetRxCheckSum()
        {
            return rxHeader.check_sum;
        }

        /// <summary>
        /// Sequence ID of the last frame built by CreateMessage, or 0 before any.
        /// </summary>
        internal ushort GetTxSequenceID()
        {
            return txHeader.sequenceID;
        }
    }
}
