/*
 * Holds HART settings in a mutable struct whose property setters force any byte into a fixed
 * range, so callers never need to pre-check values. DefaultHartConfig writes the backing fields
 * directly instead of using those setters. A default-constructed value keeps zero in every field
 * until DefaultHartConfig or a setter runs.
 */
namespace Pelsarix.HART
{
    public struct HartConfig
    {
        //private members
        private byte _masterType;
        private byte _retryLimit;
        private byte _burstMode;
        private byte _promiscuousMode;
        private byte _numberOfPreambles;


        //public members
        public byte masterType
        {
            get { return _masterType; }
            // Any nonzero input is stored as 1, so 7 becomes 1.
            set { if (value == 0) _masterType = 0; else _masterType = 1; }
        }

        public byte retryLimit
        {
            get { return _retryLimit; }
            // Caps at 5: 9 is stored as 5, while 0 through 4 pass unchanged.
            set { if (value >= 5) _retryLimit = 5; else _retryLimit = value; }
        }

        public byte burstMode
        {
            get { return _burstMode; }
            set { if (value == 0) _burstMode = 0; else _burstMode = 1; }
        }

        public byte promiscuousMode
        {
            get { return _promiscuousMode; }
            set { if (value == 0) _promiscuousMode = 0; else _promiscuousMode = 1; }
        }

        public byte numberOfPreambles
        {
            get { return _numberOfPreambles; }
            // Clamps to 5 through 20: 3 becomes 5, 25 becomes 20, and 12 stays 12.
            set { if (value <= 5) _numberOfPreambles = 5; else if (value >= 20) _numberOfPreambles = 20; else _numberOfPreambles = value; }
        }

        public void DefaultHartConfig()
        {
            _masterType = 1;
            _retryLimit = 3;
            _burstMode = 1;
            _promiscuousMode = 0;
            _numberOfPreambles = 5;
        }
    }
}
