/*
 * Builds the HART header for outgoing commands and parses the header of incoming PDUs. The address
 * given to SetShortAddress or SetLongAddress is kept and used by every later CreateCommand.
 * ParsePDU stores the last received header for the getters.
 */
using System;

namespace Pelsarix.HART
{
    class HartMasterPDU
    {
        
        public struct HART_Header
        {
            public byte delimiter;
            public byte[] address;
            public byte command;
            public byte byte_count;
        }

        /// <summary>
        /// All-zero addresses until a Set call replaces them.
        /// </summary>
        private byte[] tx_shortAdd;
        private byte[] tx_longAdd;

        private HART_Header rx_header;

        public HartMasterPDU()
        {
            tx_shortAdd = new byte[1];
            tx_longAdd = new byte[5];
            RxHeaderReset();
        }

        /// <summary>
        /// Consumes the header from the front of Hart_PDU, leaving only the data bytes in the
        /// caller's variable. A delimiter with bit 7 set (0x80 or more) means a 5-byte address,
        /// otherwise 1; a PDU shorter than its header makes Pop throw IndexOutOfRangeException.
        /// </summary>
        public void ParsePDU( ref byte[] Hart_PDU )
        {
            rx_header.delimiter = Pop( ref Hart_PDU );
            int address_size = 0;

            if ( rx_header.delimiter >= 0x80 )
            {
                address_size = 5;
            }
            else
            {
                address_size = 1;
            }

            rx_header.address = new byte[ address_size ];
            for ( int i = 0; i < address_size; i++ )
            {

                rx_header.address[ i ] = Pop( ref Hart_PDU );
            }
            rx_header.command = Pop( ref Hart_PDU );
            rx_header.byte_count = Pop( ref Hart_PDU );
        }

        /// <summary>
        /// Returns the first byte and replaces buff with a new array of the rest, so each call
        /// copies the whole remainder.
        /// </summary>
        private byte Pop( ref byte[] buff )
        {
            byte result = buff[0];
            byte[] nbuff = new byte[buff.Length-1];

            Buffer.BlockCopy(buff,1, nbuff, 0, nbuff.Length);
            buff = nbuff;

            return result;
        }

        private void RxHeaderReset()
        {
            rx_header.delimiter = 0x00;
            rx_header.address = new byte[0];
            rx_header.command = 0x00;
            rx_header.byte_count = 0x00;
        }

        /// <summary>
        /// Prefixes txBuff with 0x02, the short address, command and byte count, or with 0x82, the
        /// 5 long-address bytes, command and byte count. The count keeps only the low 8 bits, so a
        /// 300-byte payload is declared as 44.
        /// </summary>
        public byte[] CreateCommand( byte command, byte add_type, byte[] txBuff)
        {
            byte delimiter;
            byte byteCount = Convert.ToByte( txBuff.Length & 255 );

            byte[] byteCommand;

            if (add_type == 0)
            {
                delimiter = 0x02;
                byteCommand = new byte[] { delimiter,tx_shortAdd[0], command, byteCount};
            }
            else
            {
                delimiter = 0x82;
                byte[] delim = { delimiter };
                byteCommand = Combine( delim, tx_longAdd);
                byte[] bc = {command, byteCount};
                byteCommand = Combine( byteCommand, bc );
            }

            txBuff = Combine(byteCommand, txBuff);
            return txBuff;
        }

        private byte[] Combine( byte[] frontByte, byte[] backByte )
        {
            byte[] combinedByte = new byte[frontByte.Length + backByte.Length];
            Buffer.BlockCopy(frontByte,0, combinedByte,0, frontByte.Length);
            Buffer.BlockCopy( backByte, 0, combinedByte, frontByte.Length, backByte.Length);
            return combinedByte;
        }

        //read the given information
        internal byte GetRxDelimiter()
        {
            return rx_header.delimiter;
        }

        internal byte[] GetRxAddress()
        {
            return rx_header.address;
        }

        internal byte GetRxCommand()
        {
            return rx_header.command;
        }

        internal byte GetRxByteCount()
        {
            return rx_header.byte_count;
        }

        public void SetShortAddress( byte[] new_add )
        {
            tx_shortAdd = new byte[] { new_add[ 0 ] };
        }

        public void SetLongAddress( byte[] new_add )
        {
            // Keeps the low 6 bits of the first byte, clears bit 6 and sets bit 7: 0xE6 becomes
            // 0xA6. new_add needs at least 5 bytes.
            tx_longAdd[ 0 ] = Convert.ToByte( 0x3F & new_add[ 0 ] | 0x80 ); //maintain bits 0-5
            for ( int i = 1; i < tx_longAdd.Length; i++ )
            {
                tx_longAdd[ i ] = new_add[ i ];
            }
        }
    }
}
