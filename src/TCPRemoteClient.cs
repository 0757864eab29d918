/*
 * Wraps a TCP connection to a controller port as a byte stream. The port is given directly or
 * computed as 22500 plus twice the module number plus the serial port number. The connection opens
 * in the constructor with Nagle's algorithm off and a 2000 ms read timeout. ReadByte reconnects
 * after an IO error before rethrowing it, and the flush methods drop pending input.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Threading;

namespace Pelsarix.HART
{
    class TCPRemoteClient
    {
        private string address;
        private int tcpPortNumber;
        private TcpClient serialClient;
        public NetworkStream networkStream;

        private bool disposed;

        public TCPRemoteClient( string address, int port )
        {
            this.address = address;
            this.tcpPortNumber = port;
            OpenStreams();
        }

        //for strategy connectors
        public TCPRemoteClient( string address, int moduleNumber, int serialPortNumber )
        {
            this.address = address;
            if ( moduleNumber > 15 || moduleNumber < 0 )
            {
                throw new ArgumentException( "invalid module number: " + moduleNumber.ToString() );
            }
            if ( serialPortNumber > 1 || serialPortNumber < 0 )
            {
                throw new ArgumentException( "invalid port number: " + serialPortNumber.ToString() );
            }
            // Module 3, serial port 1 gives 22500 + 6 + 1 = 22507.
            this.tcpPortNumber = 22500 + ( moduleNumber * 2 ) + serialPortNumber;
            OpenStreams();
        }

        /// <summary>
        /// Reads until the end of the stream, the 100 ms timeout or any other exception ends the
        /// loop, discarding stale bytes, then puts the read timeout back to 2000 ms.
        /// </summary>
        public void FlushInput()
        {
            try
            {
                networkStream.ReadTimeout = 100;
                while ( networkStream.ReadByte() >= 0 )
                {
                }
            }
            catch ( Exception ) { }
            networkStream.ReadTimeout = 2000;
        }

        /// <summary>
        /// Same as FlushInput but waits 500 ms of silence before stopping.
        /// </summary>
        public void FlushInputLong()
        {
            try
            {
                networkStream.ReadTimeout = 500;
                while ( networkStream.ReadByte() >= 0 )
                {
                }
            }
            catch ( Exception ) { }
            networkStream.ReadTimeout = 2000;
        }

        public void OpenStreams()
        {
            serialClient = new TcpClient( address, this.tcpPortNumber);
            serialClient.NoDelay = true;
            networkStream = serialClient.GetStream();
            networkStream.ReadTimeout = 2000;
        }

        public void CloseStreams()
        {
            networkStream.Close();
            serialClient.Close();
            networkStream.Dispose();
        }

        public void Write( byte[] bytes )
        {
            networkStream.Write( bytes, 0, bytes.Length );
        }

        public void WriteByte( byte data )
        {
            networkStream.Write( new byte[] { data }, 0, 1 );
        }

        /// <summary>
        /// After an IOException, such as a read timeout, the connection is closed and reopened
        /// before the exception is rethrown, so bytes still queued on the old connection are lost.
        /// </summary>
        public int ReadByte()
        {
            try
            {
                return networkStream.ReadByte();
            }
            catch ( IOException e )
            {
                CloseStreams();
                OpenStreams();
                throw e;
            }
        }

        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose( true );
            // Suppress finalization.
            GC.SuppressFinalize( this );
        }

        /// <summary>
        /// Only an explicit Dispose closes the streams; the finalizer passes false and just marks
        /// the object disposed.
        /// </summary>
        private void Dispose( bool user )
        {
            if ( !this.disposed )
            {
                if ( user )
                {
                    CloseStreams();
                }
            }
            disposed = true;
        }

        //the destructor
        ~TCPRemoteClient()
        {
            //Cleans up unmanaged resources. 
            Dispose( false );
        }

        /// <summary>
        /// Sleeps 100 ms before checking, so each call takes at least that long.
        /// </summary>
        internal bool ByteReady()
        {
            Thread.Sleep( 100 );
            return networkStream.DataAvailable;
        }

        public int Timeout
        {
            get { return networkStream.ReadTimeout; }
            set { networkStream.ReadTimeout = value; }
        }

        public void Flush()
        {   
            networkStream.Flush();
        }
    }
}
