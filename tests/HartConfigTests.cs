/*
 * Checks the defaults of HartConfig and the clamping done by its setters, by writing each field
 * and reading all five back.
 */
using Xunit;

namespace Pelsarix.HART.Tests
{
    public class HartConfigTests
    {
        private static byte[] Settings( HartConfig config )
        {
            return new[] { config.masterType, config.retryLimit, config.burstMode, config.promiscuousMode, config.numberOfPreambles };
        }

        /// <summary>
        /// Sets every field of a new HartConfig through its setter and reads them back.
        /// </summary>
        private static byte[] Set( byte masterType, byte retryLimit, byte burstMode, byte promiscuousMode, byte numberOfPreambles )
        {
            HartConfig config = new HartConfig();
            config.masterType = masterType;
            config.retryLimit = retryLimit;
            config.burstMode = burstMode;
            config.promiscuousMode = promiscuousMode;
            config.numberOfPreambles = numberOfPreambles;
            return Settings( config );
        }

        [Fact]
        public void Setters_ClampAndDefaultsAreSet()
        {
            HartConfig config = new HartConfig();
            config.DefaultHartConfig();
            Assert.Equal( new byte[] { 1, 3, 1, 0, 5 }, Settings( config ) );

            // Traced: masterType 7 becomes 1, retryLimit 9 becomes 5, burstMode 2 and
            // promiscuousMode 2 become 1, and preambles 3 rise to 5 while 25 fall to 20; 4 retries
            // and 12 preambles stay as set.
            Assert.Equal( new byte[] { 1, 5, 0, 1, 5 }, Set( 7, 9, 0, 2, 3 ) );
            Assert.Equal( new byte[] { 0, 4, 1, 0, 20 }, Set( 0, 4, 2, 0, 25 ) );
            Assert.Equal( 12, Set( 0, 0, 0, 0, 12 )[ 4 ] );
        }
    }
}
