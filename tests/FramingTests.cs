/*
 * Round-trips OT4H messages through CreateMessage and the byte-at-a-time OT4HStateMachine. It
 * checks escaping, the checksum, version rejection, error messages and recovery after bad input,
 * then the HART frames that HartMasterPDU builds and parses.
 */
using System;
using Xunit;

namespace Pelsarix.HART.Tests
{
    /// <summary>
    /// OT4H framing and the HART frame inside it.
    /// </summary>
    public class FramingTests
    {
        private static void Feed( OT4H receiver, byte[] wire )
        {
            foreach ( byte b in wire )
            {
                receiver.OT4HStateMachine( b );
            }
        }

        [Fact]
        public void CreateMessage_EscapesAndReadsBackTheSamePdu()
        {
            byte[] pdu = Convert.FromHexString( "06007E027D20" );
            byte[] wire = new OT4H().CreateMessage( pdu );
            // The header is version 1, type 0, sequence ID 1, length 6. The bytes 7E and 7D go out
            // as 7D 5E and 7D 5D, and A9 is 0x7E plus every unescaped byte after the delimiter,
            // modulo 256.
            Assert.Equal( Convert.FromHexString( "7E01000001000606007D5E027D5D20A9" ), wire );

            OT4H receiver = new OT4H();
            Feed( receiver, wire );
            Assert.True( receiver.correct_check_sum );
            Assert.Equal( pdu, receiver.GetHartPDU() );
            Assert.Equal( 1, receiver.GetRxSequenceID() );
            // GetPDU gives the whole message unescaped, with the delimiter and checksum included.
            Assert.Equal( Convert.FromHexString( "7E010000010006" + "06007E027D20" + "A9" ), receiver.GetPDU() );
        }

        [Fact]
        public void StateMachine_ThrowsOnBadChecksumOrVersionAndReadsErrorCode()
        {
            byte[] wire = new OT4H().CreateMessage( new byte[] { 0x06, 0x00 } );
            wire[ wire.Length - 1 ]++;
            Assert.Throws<InvalidOT4HMessageException>( () => Feed( new OT4H(), wire ) );

            // Index 1 holds the version, and version 2 is rejected as well.
            wire[ 1 ] = 2;
            Assert.Throws<InvalidOT4HMessageException>( () => Feed( new OT4H(), wire ) );

            // Type 15 carries an error code after the length and no PDU.
            OT4H receiver = new OT4H();
            // Sequence ID 7, length 0, error code 5, and checksum 7E + 01 + 0F + 07 + 05 = 9A.
            Feed( receiver, Convert.FromHexString( "7E010F00070000059A" ) );
            Assert.True( receiver.correct_check_sum );
            Assert.Equal( 5, receiver.GetRxError() );
            Assert.Equal( Convert.FromHexString( "7E010F00070000059A" ), receiver.GetErrorPDU() );
        }

        [Fact]
        public void DelimiterAfterBadOrCutOffMessage_StartsAFreshReceive()
        {
            OT4H sender = new OT4H();
            byte[] bad = sender.CreateMessage( Convert.FromHexString( "06000002AABB" ) );
            bad[ bad.Length - 1 ]++;
            byte[] goodPdu = Convert.FromHexString( "06010002CCDD" );
            byte[] good = sender.CreateMessage( goodPdu );

            OT4H receiver = new OT4H();
            Assert.Throws<InvalidOT4HMessageException>( () => Feed( receiver, bad ) );
            Feed( receiver, good );
            Assert.True( receiver.correct_check_sum );
            Assert.Equal( goodPdu, receiver.GetHartPDU() );

            // The message is cut off after ten bytes; the good message's delimiter must restart
            // reception rather than be taken as data.
            Feed( receiver, bad[ 0..10 ] );
            Feed( receiver, good );
            Assert.True( receiver.correct_check_sum );
            Assert.Equal( goodPdu, receiver.GetHartPDU() );
        }

        [Fact]
        public void HartFrames_ShortAndLongCommandsAndParsedReplies()
        {
            HartMasterPDU pdu = new HartMasterPDU();
            pdu.SetShortAddress( new byte[] { 2 } );
            Assert.Equal( Convert.FromHexString( "02020D01AA" ), pdu.CreateCommand( 13, 0, new byte[] { 0xAA } ) );
            pdu.SetLongAddress( new byte[] { 0xE2, 0x5C, 1, 2, 3 } );
            Assert.Equal( Convert.FromHexString( "82A25C0102031200" ), pdu.CreateCommand( 18, 1, new byte[ 0 ] ) );

            byte[] reply = Convert.FromHexString( "06020D03000055" );
            // ParsePDU replaces the reply with what follows the delimiter, address, command and
            // byte count, and keeps the received address.
            pdu.ParsePDU( ref reply );
            Assert.Equal( new byte[] { 0, 0, 0x55 }, reply );
            reply = Convert.FromHexString( "86A25C0102030D020040" );
            pdu.ParsePDU( ref reply );
            Assert.Equal( new byte[] { 0, 0x40 }, reply );
            Assert.Equal( new byte[] { 0xA2, 0x5C, 1, 2, 3 }, pdu.GetRxAddress() );
        }
    }
}
