/*
 * Wraps a TCP connection in TLS, for both the server and the client end. On the server side, Start
 * loads a certificate and opens a listener. Accept, or BeginAccept with EndAccept, then returns a
 * new SslSocket for each connection, holding the accepted TcpClient and the server certificate.
 * Accept performs the handshake itself, while a socket from EndAccept still needs
 * BeginAuthenticateAsServer. On the client side, Connect opens a direct or HTTP CONNECT proxied
 * connection on a pool thread, runs the client handshake and waits up to AuthTimeout. Either way
 * the authenticated SslTcpStream lands in _stream, which Connected, GetStream and Close read, and
 * SslTcpStream adds marker-terminated text reads and flushed writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Principal;
using System.Diagnostics;

namespace SelvaRia.SSLNet
{
    /// <summary>
    /// An instance acts either as a listener, where only _listener is set, or as one connection,
    /// where _tcpClient and later _stream are set; the constructor and the first method called
    /// decide which.
    /// </summary>
    public class SslSocket
    {
        /// <summary>
        /// On the server this is the certificate presented to clients; on the client it is the
        /// expected server certificate, compared byte for byte in ValidateServerCertificate when
        /// the chain does not verify.
        /// </summary>
        X509Certificate _serverCertificate;
        bool _clientCertificateRequired;
        X509Certificate _clientCertificate;

        // server 
        TcpListener _listener = null;

        // client
        TcpClient _tcpClient = null;

        // authenticated tcp stream
        SslTcpStream _stream = null;

        // TCP options
        public bool clientCertificateRequired { get { return _clientCertificateRequired; } }

        public bool NoDelay
        {
            get
            {
                // Passes through to the TcpClient; on a listener instance, or before Connect, get
                // returns false and set does nothing.
                return _tcpClient != null ? _tcpClient.NoDelay : false;
            }
            set
            {
                if (_tcpClient != null) _tcpClient.NoDelay = value;
            }
        }

        public int SendBufferSize
        {
            get
            {
                // Returns 0 when there is no TcpClient yet, and the setter is then ignored.
                return _tcpClient != null ? _tcpClient.SendBufferSize : 0;
            }
            set
            {
                if (_tcpClient != null) _tcpClient.SendBufferSize = value;
            }
        }

        String _serverCertificateName = "";
        String _clientCertificateName = "";
        String _clientCertFileName = "";
        public string ProxyIP = "";
        public int ProxyPort = -1;
        /// <summary>
        /// Static, so it applies to every handshake in the process; None lets the operating system
        /// pick the protocol versions.
        /// </summary>
        public static SslProtocols EnabledSslVersions = SslProtocols.None;
        /// <summary>
        /// Milliseconds that Connect waits for the TCP connect plus the handshake; 20000 is 20
        /// seconds.
        /// </summary>
        public static int AuthTimeout = 20000;

        /// <summary>
        /// Constructor
        /// </summary>
        public SslSocket()
        {
        }

        /// <summary>
        /// Only ProxyIP decides; ProxyPort must be set alongside it, since Connect passes it
        /// straight to GetProxyTcpClient.
        /// </summary>
        public bool UseProxy { get { return (string.IsNullOrEmpty(ProxyIP) == false); } }

        /// <summary>
        /// Sends an HTTP CONNECT request and reads one status line back, reporting through
        /// connectionResult; Connect checks for the exact text "success". For host "h" and port 443
        /// the request is "CONNECT h:443 HTTP/1.1", a Host header with the same value and a blank
        /// line.
        /// </summary>
        private TcpClient GetProxyTcpClient(string proxyIp, int proxyPort, string destinIP, int destinPort, out string connectionResult)
        {
            TcpClient tcpClient = null;

            try
            {
                tcpClient = new TcpClient(proxyIp, proxyPort);
                var proxyStream = tcpClient.GetStream();
                byte[] request = System.Text.Encoding.ASCII.GetBytes("CONNECT " + destinIP + ":" + destinPort.ToString() + " HTTP/1.1" + "\r\n"
                    + "Host: " + destinIP + ":" + destinPort.ToString() + "\r\n" + "\r\n");
                proxyStream.Write(request, 0, request.Length);
                string response = new System.IO.StreamReader(proxyStream).ReadLine();
                // Any "200" in the first line counts as accepted; if the proxy closes the stream
                // instead, ReadLine gives null, Contains throws, and the catch reports it as an
                // exception.
                if (response.Contains("200"))
                    connectionResult = "success";
                else
                    connectionResult = "fail, response from proxy = " + response;
            }
            catch (Exception ex)
            {
                connectionResult = "fail, exception = " + ex.ToString();
            }

            // The client is returned even when the tunnel failed, so the caller can close it; it
            // is null only if the TCP connect itself threw.
            return tcpClient;
        }

        // server connected socket
        public SslSocket(TcpClient tcpClient, X509Certificate serverCertificate, bool clientCertificateRequired)
        {
            // Used by Accept and EndAccept; _stream stays null until AuthenticateAsServer or
            // BeginAuthenticateAsServer completes.
            _tcpClient = tcpClient;
            _serverCertificate = serverCertificate;
            _clientCertificateRequired = clientCertificateRequired;
        }

        // server connected socket
        public SslSocket(TcpClient tcpClient, X509Certificate serverCertificate, bool clientCertificateRequired, String clientCertificateName, String clientCertFileName)
            : this(tcpClient, serverCertificate, clientCertificateRequired)
        {
            // ValidateClientCertificate compares a client certificate with a failing chain against
            // the file named here.
            _clientCertificateName = clientCertificateName;
            _clientCertFileName = clientCertFileName;
        }

        // client connected socket
        public SslSocket(TcpClient tcpClient)
        {
            // Wraps an existing TcpClient without any handshake, so GetStream returns null;
            // Connect replaces this client.
            _tcpClient = tcpClient;
        }

        //###### SERVER SIDE #####

        // server socket
        public bool Start(IPAddress ip, int serverPort, string serverCertificateName, string serverCertFileName)
        {
            try
            {
                // Looks the certificate up by subject name in the stores first and only then falls
                // back to the file.
                _serverCertificate = GetX509Certificate(serverCertificateName, serverCertFileName);

                if (_serverCertificate == null)
                {
                    Trace.WriteLine("Error: no server certificate found!");
                    return false;
                }
                Trace.WriteLine("Start: certificate loaded");

                _listener = new TcpListener(ip, serverPort);

                // Up to 100 connections may wait in the queue before Accept picks them up.
                int backlog = 100;
                _listener.Start(backlog);
                Trace.WriteLine("Start: _listener started");

                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
            return false;
        }

        public void Stop()
        {
            try
            {
                // Exceptions from stopping the listener are swallowed, so Stop may be called on a
                // socket that never started.
                if (_listener != null) _listener.Stop();
            }
            catch (Exception ex)
            {
            }
        }

        public SslSocket Accept(bool clientCertificateRequired)
        {
            _clientCertificateRequired = clientCertificateRequired;
            // Blocks until a client connects, then handshakes synchronously; on failure the
            // connection is closed and a SocketException thrown, so callers only ever receive an
            // authenticated socket.
            SslSocket sslSocket = new SslSocket(_listener.AcceptTcpClient(), _serverCertificate,
                clientCertificateRequired);

            if (!sslSocket.AuthenticateAsServer())
            {
                sslSocket.Close();
                throw new SocketException();
            }

            return sslSocket;
        }

        /// <summary>
        /// Only starts the accept; the callback is expected to call EndAccept with the same
        /// IAsyncResult.
        /// </summary>
        public IAsyncResult BeginAccept(AsyncCallback callback, Object state)
        {
            _clientCertificateRequired = clientCertificateRequired;
            return _listener.BeginAcceptTcpClient(callback, state);
        }

        public SslSocket EndAccept(IAsyncResult asyncResult)
        {
            // The returned socket has not handshaken; the caller must call
            // BeginAuthenticateAsServer before using its stream. Unlike Accept, this passes the
            // client certificate name and file on.
            SslSocket sslSocket = new SslSocket(_listener.EndAcceptTcpClient(asyncResult), _serverCertificate,
                clientCertificateRequired, _clientCertificateName, _clientCertFileName);

            return sslSocket;
        }

        //###### CLIENT SIDE #####

        public void Connect(String hostname, int port, String serverCertificateName, System.Security.Cryptography.X509Certificates.X509Certificate serverCert)
        {
            // Client connection that offers no client certificate.
            Connect(hostname, port, serverCertificateName, serverCert, false, null, null);
        }

        public void Connect(String hostname, int port, String serverCertificateName, System.Security.Cryptography.X509Certificates.X509Certificate serverCert,
            bool clientCertificateRequired, String clientCertificateName, String clientCertFileName)
        {
            // Stored before the worker starts because AuthenticateAsClient and both validation
            // callbacks read these fields.
            _serverCertificateName = serverCertificateName;
            _serverCertificate = serverCert;
            _clientCertificateRequired = clientCertificateRequired;
            _clientCertificateName = clientCertificateName;
            _clientCertFileName = clientCertFileName;

            // The pool thread signals mre when it finishes; timedOut, guarded by the lock on mre,
            // tells a late-finishing worker that the caller has already given up.
            ManualResetEvent mre = new ManualResetEvent(false);
            bool timedOut = false;

            ThreadPool.QueueUserWorkItem(
            obj =>
            {
                try
                {
                    // Drops any earlier connection on this instance, and clearing _stream keeps
                    // Connected false until the new handshake completes.
                    Close();
                    _stream = null;

                    if (UseProxy == false)
                    {
                        _tcpClient = new TcpClient(hostname, port);
                        System.Diagnostics.Trace.WriteLine("SSLSocket: connected to " + hostname + ":" + port.ToString());
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine("SSLSocket: to connect to " + hostname + ":" + port.ToString()
                            + ", via proxy: " + this.ProxyIP + ":" + this.ProxyPort.ToString());

                        string proxyConnectionResult = "";
                        _tcpClient = GetProxyTcpClient(ProxyIP, ProxyPort, hostname, port, out proxyConnectionResult);

                        if (proxyConnectionResult == "success")
                        {
                            System.Diagnostics.Trace.WriteLine("SSLSocket: connected to " + hostname + ":" + port.ToString()
                            + ", via proxy: " + this.ProxyIP + ":" + this.ProxyPort.ToString());
                        }
                        else
                        {
                            System.Diagnostics.Trace.WriteLine("SSLSocket: connect failed. reason: " + proxyConnectionResult);
                            Close();
                            throw new SocketException();    // no handshake through a tunnel the proxy refused
                        }
                    }

                    // AuthenticateAsClient returns null rather than throwing, and the empty catch
                    // below leaves _stream null, so every failure path shows up as a null _stream
                    // to the waiting thread.
                    _stream = AuthenticateAsClient();
                }
                catch (Exception ex)
                {
                }

                lock (mre)
                {
                    if (timedOut)
                    {
                        Close();    // the caller gave up waiting: nobody uses this connection
                    }
                    mre.Set();
                }
            }, null);

            // WaitOne returns false once AuthTimeout milliseconds pass without the worker
            // signalling.
            if (!mre.WaitOne(AuthTimeout))
            {
                lock (mre)
                {
                    timedOut = true;
                }
                Close();
                throw new SocketException();
            }
            // The worker finished in time but the connect, the proxy tunnel or the handshake
            // failed.
            if (_stream == null)
            {
                throw new SocketException();
            }
        }

        public bool Connected
        {
            // True only after a completed handshake; TcpClient.Connected reflects the last socket
            // operation, not a live check of the peer.
            get { return (_tcpClient != null) && _tcpClient.Connected && (_stream != null); }
        }

        public System.Net.Sockets.Socket Client
        {
            get { return _tcpClient != null ? _tcpClient.Client : null; }
        }

        /// <summary>
        /// On the server this is the Subject recorded by ValidateClientCertificate, or the name
        /// given to the constructor if no certificate was validated.
        /// </summary>
        public String GetClientCertName()
        {
            return _clientCertificateName;
        }

        //####### COMMON #######

        static X509Certificate GetX509Certificate(string certificateName, string certificateFileName)
        {
            // Search order is the LocalMachine My store, then the current user's My store, then
            // the file. FindBySubjectName matches a substring of the subject, and validOnly false
            // also returns invalid certificates; the first match wins. Each failing step is
            // swallowed and null is returned when all three fail.
            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection certCollection = store.Certificates.Find(X509FindType.FindBySubjectName, certificateName, false);
                store.Close();

                // found certificate in store?
                if (certCollection.Count > 0)
                    return certCollection[0];
            }
            catch (Exception)
            {
            }

            try
            {
                X509Store store = new X509Store(StoreName.My);
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection certCollection = store.Certificates.Find(X509FindType.FindBySubjectName, certificateName, false);
                store.Close();

                // server certificate found ?
                if (certCollection.Count > 0)
                    return certCollection[0];
            }
            catch (Exception)
            {
            }

            try
            {
                return X509Certificate.CreateFromCertFile(certificateFileName);
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// The callback is called with null only after a successful handshake; on any failure the
        /// connection is closed and the callback is never invoked.
        /// </summary>
        public void BeginAuthenticateAsServer(AsyncCallback callback)
        {
            if (_serverCertificate == null)
            {
                this.Close();
                return;
            }

            SslTcpStream sslStream = null;
            try
            {
                if (_clientCertificateRequired)
                {
                    // leaveInnerStreamOpen is false, so closing the SslTcpStream also closes the
                    // NetworkStream. Without a required client certificate, the default platform
                    // validation applies.
                    sslStream = new SslTcpStream(_tcpClient.GetStream(), false, ValidateClientCertificate, null);
                }
                else
                {
                    sslStream = new SslTcpStream(_tcpClient.GetStream(), false);
                }
            }
            catch (Exception ex)
            {
                Close();
                return;
            }

            try
            {
                // The final true enables certificate revocation checking.
                sslStream.BeginAuthenticateAsServer(_serverCertificate, this._clientCertificateRequired, EnabledSslVersions, true,
                    (ar => { try { sslStream.EndAuthenticateAsServer(ar); _stream = sslStream;
                    System.Diagnostics.Trace.WriteLine("Tls protocol: " + _stream.SslProtocol.ToString());
                    callback(null); } catch (Exception ex) { sslStream.Close(); Close(); } })
                    , null);
            }
            catch (Exception ex)
            {
                sslStream.Close();
                Close();
            }
        }

        /// <summary>
        /// Synchronous server handshake used by Accept; it reports failure as false instead of
        /// throwing.
        /// </summary>
        private bool AuthenticateAsServer()
        {
            if (_serverCertificate == null)
            {
                return false;
            }

            SslTcpStream sslStream = null;
            try
            {
                if (_clientCertificateRequired)
                {
                    sslStream = new SslTcpStream(_tcpClient.GetStream(), false, ValidateClientCertificate, null);
                }
                else
                {
                    sslStream = new SslTcpStream(_tcpClient.GetStream(), false);
                }
            }
            catch (Exception ex)
            {
                return false;
            }

            try
            {
                sslStream.AuthenticateAsServer(_serverCertificate, this._clientCertificateRequired, EnabledSslVersions, true);

                //Display the properties
                sslStream.DisplaySecurityLevel();
                sslStream.DisplaySecurityServices();
                sslStream.DisplayCertificateInformation();
                sslStream.DisplayStreamProperties();
            }
            catch (Exception ex)
            {
                sslStream.Close();
                return false;
            }

            _stream = sslStream;
            return true;
        }

        /// <summary>
        /// Records the client certificate Subject, then accepts when there are no policy errors.
        /// With exactly RemoteCertificateChainErrors it accepts only a certificate whose raw bytes
        /// equal the one in _clientCertFileName. Any other combination is rejected, so ChainErrors
        /// together with NameMismatch does not equal ChainErrors and fails.
        /// </summary>
        private bool ValidateClientCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            try
            {
                if (certificate != null)
                {
                    _clientCertificateName = certificate.Subject;
                }

                if (sslPolicyErrors == SslPolicyErrors.None)
                    return true;

                if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors)
                {
                    foreach (X509ChainStatus status in chain.ChainStatus)
                    {
                    }

                    try
                    {
                        // The file is read again on every validation, and any read or compare
                        // error falls through to rejection.
                        _clientCertificate = X509Certificate.CreateFromCertFile(_clientCertFileName);
                        if (certificate.GetRawCertData().SequenceEqual(_clientCertificate.GetRawCertData()))
                            return true;
                    }
                    catch (Exception)
                    {
                    }
                }
                return false;

            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts on no policy errors, or on chain errors alone when the presented certificate's
        /// bytes equal the certificate given to Connect. If none was given, the comparison throws,
        /// the inner catch logs it and the server is rejected.
        /// </summary>
        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            try
            {
                if (sslPolicyErrors == SslPolicyErrors.None)
                {
                    System.Diagnostics.Trace.WriteLine("SSLSocket: server certificate verified.");
                    return true;
                }

                if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors)
                {
                    foreach (X509ChainStatus status in chain.ChainStatus)
                    {
                    }

                    try
                    {
                        if (certificate.GetRawCertData().SequenceEqual(_serverCertificate.GetRawCertData()))
                        {
                            System.Diagnostics.Trace.WriteLine("SSLSocket: server certificate verified.");
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine(ex.ToString());
                    }
                }

                System.Diagnostics.Trace.WriteLine(string.Format("SSLSocket: unauthenticated server,{0}",
                    sslPolicyErrors.ToString()));

                return false;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
                if (ex.InnerException != null) System.Diagnostics.Trace.WriteLine(ex.InnerException.ToString());
                return false;
            }
        }

        /// <summary>
        /// _serverCertificateName is the target host used to match the server certificate's name.
        /// Returns the authenticated stream, or null after closing it on any failure.
        /// </summary>
        private SslTcpStream AuthenticateAsClient()
        {
            SslTcpStream sslStream = null;

            try
            {
                sslStream = new SslTcpStream(
                _tcpClient.GetStream(),
                false,
                new RemoteCertificateValidationCallback(ValidateServerCertificate),
                null);

                System.Diagnostics.Trace.WriteLine("SSLSocket: SslStream initialized");

                if (_clientCertificateRequired)
                {
                    X509CertificateCollection clientCertificates = new X509CertificateCollection();

                    // Without a client certificate the handshake is not attempted at all.
                    _clientCertificate = GetX509Certificate(_clientCertificateName, _clientCertFileName);
                    if (_clientCertificate == null)
                    {
                        sslStream.Close();
                        return null;
                    }

                    clientCertificates.Add(_clientCertificate);
                    // Revocation checking is on when a client certificate is sent and off in the
                    // branch below.
                    sslStream.AuthenticateAsClient(_serverCertificateName, clientCertificates, EnabledSslVersions, true);
                }
                else
                {
                    sslStream.AuthenticateAsClient(_serverCertificateName, null, EnabledSslVersions, false);
                    System.Diagnostics.Trace.WriteLine("SSLSocket: SslStream authenticated");
                    System.Diagnostics.Trace.WriteLine("Tls protocol: " + sslStream.SslProtocol.ToString());
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Error: authentication failed, " + ex.ToString());
                if (ex.InnerException != null) System.Diagnostics.Trace.WriteLine(ex.InnerException.ToString());
                if (sslStream != null) sslStream.Close();
                return null;
            }

            return sslStream;
        }

        /// <summary>
        /// Same stream as GetStream; null until a handshake has succeeded.
        /// </summary>
        public SslTcpStream GetSslStream()
        {
            return _stream;
        }

        public SslTcpStream GetStream()
        {
            return _stream;
        }

        public void Close()
        {
            // Closing the stream also closes the network stream, and the TcpClient is closed too,
            // which covers a connection that never finished its handshake. The fields are not
            // cleared here.
            if (_stream != null) _stream.Close();
            if (_tcpClient != null) _tcpClient.Close();
        }
    }

    /// <summary>
    /// Keeps the inner NetworkStream to expose DataAvailable; the constructors cast, so any other
    /// inner stream type throws InvalidCastException.
    /// </summary>
    public class SslTcpStream : SslStream
    {
        NetworkStream _stream = null;

        /// <summary>
        /// Reports bytes waiting on the socket itself, which are still encrypted TLS records.
        /// </summary>
        public bool DataAvailable { get { return _stream != null ? _stream.DataAvailable : false; } }

        public SslTcpStream(Stream innerStream, bool leaveInnerStreamOpen)
            : base(innerStream, leaveInnerStreamOpen)
        {
            _stream = (NetworkStream)innerStream;
        }

        public SslTcpStream(Stream innerStream, bool leaveInnerStreamOpen, RemoteCertificateValidationCallback userCertificateValidationCallback, LocalCertificateSelectionCallback userCertificateSelectionCallback)
            : base(innerStream, leaveInnerStreamOpen, userCertificateValidationCallback, userCertificateSelectionCallback)
        {
            _stream = (NetworkStream)innerStream;
        }

        /// <summary>
        /// Reads until the accumulated text contains "&lt;EOF&gt;" or Read returns 0 at end of
        /// stream. The decoder carries partial UTF-8 sequences across reads. Chunks "hel" and
        /// "lo&lt;EOF&gt;" return "hello&lt;EOF&gt;", and the marker plus anything read after it in
        /// the same chunk stay in the result.
        /// </summary>
        public String SslRead()
        {
            StringBuilder messageData = new StringBuilder();

            try
            {
                //Buffer for holding Data
                Byte[] buffer = new Byte[2048];
                int bytes = -1;
                Decoder decoder = Encoding.UTF8.GetDecoder();
                do
                {
                    bytes = Read(buffer, 0, buffer.Length);

                    // With bytes equal to 0 this appends nothing, and the loop condition then ends
                    // the read.
                    char[] chars = new char[decoder.GetCharCount(buffer, 0, bytes)];
                    decoder.GetChars(buffer, 0, bytes, chars, 0);
                    messageData.Append(chars);
                }
                // Data Received until EndOfFile <EOF>
                while (messageData.ToString().IndexOf("<EOF>") == -1 && bytes != 0);
            }
            catch (Exception e)
            {
                throw;
            }
            return messageData.ToString();
        }


        public void SslWrite(Byte[] message)
        {
            try
            {
                // Flush pushes the data out at once instead of leaving it buffered.
                Write(message);
                Flush();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public void DisplaySecurityLevel()
        {
        }

        //Does not print anything
        public void DisplaySecurityServices()
        {

        }

        //Does not print anything
        public void DisplayStreamProperties()
        {

        }

        /// <summary>
        /// Only reads LocalCertificate and RemoteCertificate, discarding both values.
        /// </summary>
        public void DisplayCertificateInformation()
        {
            _ = this.LocalCertificate;
            _ = this.RemoteCertificate;
        }

    }
}
