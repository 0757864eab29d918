/*
 * Checks the HART data-type helpers byte for byte against one reference buffer, wire. The Pack
 * test builds it field by field at fixed indexes, and the Unpack test reads it back. A further
 * test covers range errors, and one captures the console output of PrintBytes. No connection is
 * opened, because the HART instance is made without running its constructor.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

namespace Pelsarix.HART.Tests
{
    /// <summary>
    /// Packing and unpacking HART data types, and printing bytes; no controller is needed.
    /// </summary>
    public class DataTypeTests
    {
        // 81 | FE | ABCD | FFFE | 345678 | FFFFFE | 01020304 | FFFFFFFE | f32 1.5 | d64 -2.5 |
        // time 01:02:03.004 + 5/32 ms | date 13/12/2026 | Latin-1 "Aé" | packed "ABCDE"
        private static readonly byte[] wire = Convert.FromHexString(
            "81FEABCDFFFE345678FFFFFE01020304FFFFFFFE3FC00000C004000000000000" + "0719DF85" + "0D0C7E" + "41E9" + "0420C4160820" );

        private readonly HART hart = NoConnection();

        /// <summary>
        /// The data-type methods use no connection, so the constructor is passed over.
        /// </summary>
        private static HART NoConnection()
        {
            // GetUninitializedObject skips the constructor and field initializers.
            // SuppressFinalize keeps any finalizer from running on that half-built object.
            HART hart = (HART)RuntimeHelpers.GetUninitializedObject( typeof( HART ) );
            GC.SuppressFinalize( hart );
            return hart;
        }

        [Fact]
        public void Pack_WritesEachTypeBigEndianAtItsIndex()
        {
            byte[] tx = new byte[ 0 ];
            hart.Packi08( ref tx, (byte)0x81, 0 );
            hart.Packi08( ref tx, (sbyte)-2, 1 );
            hart.Packi16( ref tx, (ushort)0xABCD, 2 );
            hart.Packi16( ref tx, (short)-2, 4 );
            // Only the low 24 bits are written, so 0x12345678 becomes 34 56 78 at indexes 6 to 8.
            hart.Packi24( ref tx, 0x12345678u, 6 );
            hart.Packi24( ref tx, -2, 9 );
            hart.Packi32( ref tx, 0x01020304u, 12 );
            hart.Packi32( ref tx, -2, 16 );
            hart.Packf32( ref tx, 1.5f, 20 );
            hart.Packd64( ref tx, -2.5, 24 );
            // Time goes out as a 32-bit count of 1/32 ms: (3600000 + 120000 + 3000 + 4) * 32 + 5 =
            // 119136133, which UnpackU32 at 32 checks again.
            hart.PackTime( ref tx, 1, 2, 3, 4, 5, 32 );
            // The year is stored less 1900, so 2026 becomes 0x7E, the delimiter value, which here
            // is plain data.
            hart.PackDate( ref tx, 13, 12, 2026, 36 );
            hart.PackLatin1( ref tx, "Aé", 39 );
            // Five characters fill 6 bytes, which have room for 8, so unpacking returns them
            // padded with spaces.
            hart.PackPAsc( ref tx, "ABCDE", 41 );
            Assert.Equal( wire, tx );

            // Over bytes already there, then past the end with the gap zero-filled.
            byte[] buff = { 1, 2, 3 };
            // This writes over index 2 and grows the buffer to 4 bytes; PackBytes at 6 then
            // zero-fills indexes 4 and 5.
            hart.Packi16( ref buff, (ushort)0xAABB, 2 );
            hart.PackBytes( ref buff, new byte[] { 9 }, 6 );
            Assert.Equal( new byte[] { 1, 2, 0xAA, 0xBB, 0, 0, 9 }, buff );
        }

        [Fact]
        public void Unpack_ReadsEachTypeBack()
        {
            Assert.Equal( 0x81, hart.UnpackU08( wire, 0 ) );
            Assert.Equal( -2, hart.UnpackS08( wire, 1 ) );
            Assert.Equal( 0xABCD, hart.UnpackU16( wire, 2 ) );
            Assert.Equal( -2, hart.UnpackS16( wire, 4 ) );
            Assert.Equal( 0x345678u, hart.UnpackU24( wire, 6 ) );
            Assert.Equal( 0x345678, hart.UnpackS24( wire, 6 ) );
            // FF FF FE sign-extends to -2, while 34 56 78 at 6 stays positive.
            Assert.Equal( -2, hart.UnpackS24( wire, 9 ) );
            Assert.Equal( 0x01020304u, hart.UnpackU32( wire, 12 ) );
            Assert.Equal( -2, hart.UnpackS32( wire, 16 ) );
            Assert.Equal( 1.5f, hart.Unpackf32( wire, 20 ) );
            Assert.Equal( -2.5, hart.Unpackd64( wire, 24 ) );
            Assert.Equal( 119136133u, hart.UnpackU32( wire, 32 ) );

            hart.UnpackTime( wire, 32, out byte hours, out byte minutes, out byte seconds, out ushort milliseconds, out byte millisecond32nds );
            Assert.Equal( new[] { 1, 2, 3, 4, 5 }, new int[] { hours, minutes, seconds, milliseconds, millisecond32nds } );
            hart.UnpackDate( wire, 36, out byte day, out byte month, out ushort year );
            Assert.Equal( new[] { 13, 12, 2026 }, new int[] { day, month, year } );
            Assert.Equal( "Aé", hart.UnpackLatin1( wire, 2, 39 ) );
            Assert.Equal( "ABCDE   ", hart.UnpackPAsc( wire, 6, 41 ) );
            Assert.Equal( new byte[] { 0x0D, 0x0C, 0x7E }, hart.UnpackBytes( wire, 3, 36 ) );
        }

        [Fact]
        public void PackAndUnpack_RejectWhatDoesNotFit()
        {
            byte[] tx = new byte[ 0 ];
            // A year must lie in 1900 to 2155 to fit one byte as year - 1900.
            Assert.Throws<OverflowException>( () => hart.PackDate( ref tx, 1, 1, 1899, 0 ) );
            Assert.Throws<OverflowException>( () => hart.PackDate( ref tx, 1, 1, 2156, 0 ) );
            Assert.Throws<ArgumentException>( () => hart.UnpackPAsc( wire, 4, 0 ) );
            // Only one byte is left at the last index, so 2 bytes run past the end.
            Assert.Throws<ArgumentOutOfRangeException>( () => hart.UnpackBytes( wire, 2, wire.Length - 1 ) );
        }

        [Fact]
        public void PrintBytes_WritesLengthAndHexValues()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Console.Out is swapped for a StringWriter and restored in finally, so later output
            // goes to the real console even if PrintBytes throws.
            Console.SetOut( output );
            try
            {
                hart.PrintBytes( new byte[] { 0x0A, 0xFF, 0x7E } );
            }
            finally
            {
                Console.SetOut( console );
            }
            // Contains: a finalizer elsewhere in the run may print too.
            Assert.Contains( "Array Length: 3" + Environment.NewLine + "Array Values: 0A, FF, 7E" + Environment.NewLine, output.ToString() );
        }
    }
}
