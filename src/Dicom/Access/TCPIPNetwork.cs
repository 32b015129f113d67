using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Zentevik.EvvaVex.Private.Base.Tls;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Exceptions;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access
{
  /// <summary>Opens the TCPIP.Network for listening or connecting. </summary>
  public class TCPIPNetwork : IOpenSocket, ISessionID
  {
    private void EnsureTLSConfig()
    {
      lock (this)
      {
        if (tlsEnvironment != null)
          return;
        Wall tlsConfig = Wall.RootGetWall("TLSConfig");
        tlsUseNullCipher = Wall.GetBoolean(tlsConfig, "tlsUseNullCipher", true);
        tlsCheckHostName = Wall.GetBoolean(tlsConfig, "tlsCheckHostName", true);
        tlsEnableCertificateLookUp = Wall.GetBoolean(tlsConfig, "tlsEnableCertificateLookUp", true);
        tlsAllowSelfSignedCertificates = Wall.GetBoolean(tlsConfig, "tlsAllowSelfSignedCertificates", false);
        tlsCheckCertificatePurpose = Wall.GetBoolean(tlsConfig, "tlsCheckCertificatePurpose", true);
        tlsNegotiationTimeout = Wall.GetInt(tlsConfig, "tlsNegotiationTimeout", 30000);
        cipherAlgorithm = Wall.GetInt(tlsConfig, "tlsCipherAlgorithm", 4);

        TLSConfig certificateStoreConfig = new TLSConfig();
        certificateStoreConfig.CertificateStore = Wall.GetInt(tlsConfig, "certificate_store", 1);
        certificateStoreConfig.CertificateStorePath = Wall.GetString(tlsConfig, "certificate_store_path", null);

        tlsEnvironment = typeof(NativeTLS);
        NativeTLS.TlsInit(certificateStoreConfig);

        if (LogEvent.TLSTrace.isOn)
        {
          Log.LogInfo(LogEvent.TLSTrace, "TLS environment setup: certificate_store=" + certificateStoreConfig.CertificateStore +
                                                " certificate_store_path='" + certificateStoreConfig.CertificateStorePath + "'");
        }
      }
    }

    /// <summary>Empty constructor. Used to create an incomplete TCPIPNework object which can 
    ///          however be used to create a listening socket. </summary>
    public TCPIPNetwork()
    {
    }

    /// <summary>Create a listening socket with TLS parameters.</summary>
    /// <param name="theTlsCertificate"> The name of the certificate to use.</param>
    /// <param name="theTlsSecure"> If true, create a secure listener.</param>
    /// <param name="theTlsEncryption"> If true, encrypt data.</param>
    /// <param name="theTlsAuthentication"> If true, use authentication.</param>
    public TCPIPNetwork(string theTlsCertificate, bool theTlsSecure, bool theTlsEncryption, bool theTlsAuthentication)
        : this(theTlsCertificate, theTlsSecure, theTlsEncryption, theTlsAuthentication, null)
    {
    }

    /// <summary>Create a listening socket with TLS parameters.</summary>
    /// <param name="theTlsCertificate"> The name of the certificate to use.</param>
    /// <param name="theTlsSecure"> If true, create a secure listener.</param>
    /// <param name="theTlsEncryption"> If true, encrypt data.</param>
    /// <param name="theTlsAuthentication"> If true, use authentication.</param>
    /// <param name="theSessionID"> To save error messages in.</param>
    public TCPIPNetwork(string theTlsCertificate, bool theTlsSecure, bool theTlsEncryption, bool theTlsAuthentication, string theSessionID)
    {
      sessionStoreID = theSessionID;
      tlsSecure = theTlsSecure;
      tlsCertificate = theTlsCertificate;
      tlsEncryption = theTlsEncryption;
      tlsAuthenticate = theTlsAuthentication;

      EnsureTLSConfig();
    }

    /// <summary>Used to create a listening socket.</summary>
    /// <param name="ipAddress"> localhost, a dotted ip address or a host-name.</param>
    /// <param name="port"> Listen on this port number.</param>
    /// <exception cref="IOException"><para>Se also <see cref="TcpListener"/>.ctor... exceptions</para></exception>
    public TCPIPNetwork(string ipAddress, int port)
      : this(ipAddress, port, null)
    {      
    }
    
    /// <summary>Used to create a listening socket.</summary>
    /// <param name="ipAddress"> localhost, a dotted ip address or a host-name.</param>
    /// <param name="port"> Listen on this port number.</param>
    /// <param name="theSessionID"> To save error messages in.</param>
    /// <exception cref="IOException"><para>Se also <see cref="TcpListener"/>.ctor... exceptions</para></exception>
    public TCPIPNetwork(string ipAddress, int port, string theSessionID)
    {
      sessionStoreID = theSessionID;
      
      IPAddress resultIpAddress;
      IPResolveResult result = TCPIPUtils.GetServerIPAddress(ipAddress, out resultIpAddress);

      if (result != IPResolveResult.Success)
      {
        int statusCode;
        int checkNumber;
        string[] problemList;
        string[] resolutionList;
        TCPIPUtils.GetErrorAndResolution(result, out statusCode, out checkNumber, out problemList, out resolutionList);
        SessionStoreUtils.AddMessageToSessionTable(sessionStoreID, statusCode, checkNumber, problemList, resolutionList, null, null,
          101);
        
        string message = "IP Resolve Error: " + result;
        Log.LogUserRecoverableError(LogEvent.networkNodeConfiguration, message);
        throw new IOException(message);
      }
      
      try
      {
        listener = new TcpListener(resultIpAddress, port);
        listener.Start();
      }
      catch (SocketException e)
      {
        int statusCode;
        int checkNumber;
        string[] problemList;
        string[] resolutionList;
        string message;
        TCPIPUtils.GetSocketErrorDetails(e, ipAddress, port, out statusCode, out checkNumber, out problemList, out resolutionList, out message);
        
        SessionStoreUtils.AddMessageToSessionTable(sessionStoreID, statusCode, checkNumber, problemList, resolutionList, message,
          ConnectivityErrorSupport.GetErrorTags(e), 101);
        throw new IOException(message, e);
      }
    }

    /// <summary>Creates an incomplete TCPIPConnection object, that may be used to other constructors.</summary>
    public TCPIPNetwork(int port, string ipaddress, string theTlsCertificate, bool theTlsSecure, bool theTlsEncryption, bool theTlsAuthentication)
      : this(port, ipaddress, theTlsCertificate, theTlsSecure, theTlsEncryption, theTlsAuthentication, null)
    {
    }

    /// <summary>Creates an incomplete TCPIPConnection object, that may be used to other constructors.</summary>
    public TCPIPNetwork(int port, string ipaddress, string theTlsCertificate, bool theTlsSecure, bool theTlsEncryption, bool theTlsAuthentication, 
                        string theSessionID)
    {
      sessionStoreID = theSessionID;

      tlsSecure = theTlsSecure;
      tlsCertificate = theTlsCertificate;
      tlsEncryption = theTlsEncryption;
      tlsAuthenticate = theTlsAuthentication;

      EnsureTLSConfig();

      int mode = TlsMode();
      int cipher = TlsCipher();

      if (LogEvent.TLSTrace.isOn)
      {
        Log.LogInfo(LogEvent.TLSTrace, "Secure TLSServerSocket on port " + port + ", certificate '" + tlsCertificate + "', mode " + mode + ", cipher " + cipher);
      }
      try
      {
        secureListener = new TLSServerSocket(tlsCertificate, mode, cipher, port, ipaddress, tlsEnableCertificateLookUp, tlsAllowSelfSignedCertificates, tlsCheckCertificatePurpose);
      }
      catch (Exception e)
      {
        SessionStoreUtils.AddMessageToSessionTable(sessionStoreID, LogEvent.secureSocketCreateFailed, new[] { e.Message }, null, 101);
        Log.LogUserRecoverableError(LogEvent.networkNodeConfiguration, e.Message, e);
        throw;
      }
    }
    
    /// <summary>Open a request to a host:port.</summary>
    /// <param name="addressToConnect"> Address of the host to connect.</param>
    /// <returns> Attached to the open socket throw an iterator.</returns>
    /// <exception cref="IOException"><para>Se also <see cref="System.Net.Sockets.TcpClient.TcpClient"/> exceptions</para></exception>
    public
    virtual
    ITCPIPNetworkConnection OpenSocket(string addressToConnect)
    {
      string hostName;
      int port;
      IPHostEntry cachedHost = null;
      int ndx = addressToConnect.LastIndexOf("#");
      if (ndx == -1)
      {
        // assume default port
        port = 104;
        hostName = addressToConnect;
      }
      else
      {
        hostName = addressToConnect.Substring(0, ndx);
        string portString = addressToConnect.Substring(ndx + 1);
        port = Int32.Parse(portString.Trim(), CultureInfo.InvariantCulture);
      }
      hostName = hostName.Trim();

      IPAddress ip;
      if (IPAddress.TryParse(hostName, out ip))
      {
        // hostName wasn't really a hostName but an IP address
        if (!Socket.OSSupportsIPv6 && ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
          // huh, remote address is ipv6, but OS is ipv4, no can do.
          FailException ex =
            new FailException("An IPv6 address was specified, but the operating system does not support it." +
              "Ensure that the operating system support for IPv6 is installed and enabled, or use IPv4 addresses.");
          ex.ErrorCode = 6;
          ex.SubErrorCode = 4096;
          SessionStoreUtils.AddMessageToSessionTable(sessionStoreID, LogEvent.ipV4ipV6Mismatch, 
            101);
          ex.AlreadyLogged = true;
          throw ex;
        }
      }
      else
      {
        // hostName wasn't an IP address, try to resolve hostname because this could tell us what kinda adresses we should have
        try
        {
          cachedHost = Dns.GetHostEntry(hostName);
          ip = cachedHost.AddressList[0];
        }
        catch (SocketException e)
        {
          if (LogEvent.TLSTrace.isOn) Log.LogUserRecoverableError(LogEvent.networkNodeConfiguration, e.Message, e);
          int statusCode, checkNumber;
          string[] problemList, resolutionList;
          string message;
          int stackOffset = 0;
          TCPIPUtils.GetSocketErrorDetails(e, hostName, port, out statusCode, out checkNumber, out problemList, out resolutionList, out message, out stackOffset);
      
          SessionStoreUtils.AddMessageToSessionTable(sessionStoreID, statusCode, checkNumber, problemList, resolutionList, message,
            ConnectivityErrorSupport.GetErrorTags(e), 101);
          throw;
        }
        catch
        {
          SessionStoreUtils.AddMessageToSessionTable(sessionStoreID, LogEvent.invalidHost, new[] { hostName }, null, null, null, 101);
          throw;
        }
      }

      IPEndPoint remote;
      if (!endPoints.TryGetValue(hostName + port, out remote))
      {
        lock (endPoints)
        {
          if (!endPoints.TryGetValue(hostName + port, out remote))
          {
            remote = new IPEndPoint(ip, port);
          }
        }
      }

      Socket socket = null;

      if (!tlsSecure)
      {
        // TLS not configured for this socket, open tcp socket
        socket = new Socket(remote.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        try
        {
          socket.Connect(remote);
          lock (endPoints)
          {
            if (!endPoints.ContainsKey(hostName + port))
            {
              if (remote != null)
                endPoints[hostName + port] = remote;
            }
          }
        }
        catch (SocketException e)
        {
          if (LogEvent.TLSTrace.isOn) Log.LogInfo(LogEvent.networkNodeConfiguration, e.Message);
          if (e.ErrorCode == 10065 || e.ErrorCode == 10061 || e.ErrorCode == 10060)
          {
            socket = TryPossibleReConnect(ref remote, cachedHost);
          }

          if (socket == null || !socket.IsBound)
          {
            int stackOffset = 0;
            int statusCode, checkNumber;
            string[] problemList, resolutionList;
            string message;
            TCPIPUtils.GetSocketErrorDetails(e, hostName, port, out statusCode, out checkNumber, out problemList, out resolutionList, out message, out stackOffset);
            GetLogEventForErrorCode(e.ErrorCode);

            SessionStoreUtils.AddMessageToSessionTable(sessionStoreID, statusCode, checkNumber, problemList, resolutionList, message,
              ConnectivityErrorSupport.GetErrorTags(e), 101);

            throw new FailException("Socket error: " + e.Message, e, 4096, stackOffset);
          }
          else
          {
            lock (endPoints)
            {
              if (socket.RemoteEndPoint != null)
                endPoints[hostName + port] = (IPEndPoint)socket.RemoteEndPoint;
            }
          }
        }
      }
      else
      {
        int mode = TlsMode();
        int cipher = TlsCipher();
        if (LogEvent.TLSTrace.isOn)
        {
          Log.LogInfo(LogEvent.TLSTrace, "Secure TLSSSocket to " + Dns.GetHostEntry(remote.Address).HostName + ":" + port + ", certificate '" +
                                                tlsCertificate + "', mode " + mode + ", cipher " + cipher);
        }
        
        BaseLogEvent logEvent = null;
        string[] problemList = null;
        string[] resolutionList = null;

        try
        {
          socket = new TLSSocket(tlsCertificate, mode, cipher, ip.ToString(), port, tlsNegotiationTimeout, tlsCheckHostName, tlsEnableCertificateLookUp, tlsAllowSelfSignedCertificates, tlsCheckCertificatePurpose);
          
          if (remote != null)
            endPoints[hostName + port] = remote;
        }
        catch (AccessViolationException e)
        {
          IPEndPoint cachedEndPoint;
          if (endPoints.TryGetValue(hostName + port, out cachedEndPoint))
          {
            socket = TryPossibleReConnect(cachedHost, ref remote, mode, cipher);
          }
          if (socket == null || !socket.IsBound)
          {
            SessionStoreUtils.AddMessageToSessionTable(sessionStoreID, LogEvent.socketAccessDenied, new[] { e.Message }, null, null, null, 101);
            Log.LogUserRecoverableError(LogEvent.networkNodeConfiguration, e.Message, e);
            throw new IOException(e.Message);
          }
          else
          {
            lock (endPoints)
            {
              if (socket.RemoteEndPoint != null)
                endPoints[hostName + port] = (IPEndPoint)socket.RemoteEndPoint;
            }
          }
        }
        catch (TLSException e)
        {
          ConnectivityErrorSupport.GetErrorDetails(e, out logEvent, out problemList, out resolutionList);
          throw;
        }
        catch (TLSSocketException e)
        {
          ConnectivityErrorSupport.GetErrorDetails(e, port, out logEvent, out problemList, out resolutionList);
          throw;
        }
        catch (TLSAuthException e)
        {
          ConnectivityErrorSupport.GetErrorDetails(e, out logEvent, out problemList, out resolutionList);
          throw;
        }
        catch (IOException e)
        {
          logEvent = LogEvent.ioException;
          problemList = new[] {e.Message};
          resolutionList = new[]{hostName, port.ToString()};
          throw;
        }
        finally
        {
          if (logEvent != null)
          {
            SessionStoreUtils.AddMessageToSessionTable(sessionStoreID, logEvent, problemList, resolutionList, 101);
          }
        }
      }
      
      return new TCPIPNetworkConnection(socket);
    }

    private Socket TryPossibleReConnect(ref IPEndPoint remote, IPHostEntry hostEntry)
    {
      int port = remote.Port;
      Socket s = new Socket(remote.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
      try
      {
        s.Connect(remote);
      }
      catch (SocketException)
      {
        if (hostEntry == null)
        {
          try
          {
            hostEntry = Dns.GetHostEntry(remote.Address);
          }
          catch
          {
            // well, no need to break the mood here
          }
        }

        if (hostEntry != null)
        {
          for (int i = 0; i < hostEntry.AddressList.Length; i++)
          {
            IPAddress address = hostEntry.AddressList[i];
            if (Socket.OSSupportsIPv6 || address.AddressFamily != AddressFamily.InterNetworkV6)
            {
              s = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
              remote = new IPEndPoint(address, port);
              try
              {
                s.Connect(remote);
                break;
              }
              catch (SocketException)
              {
                remote = null;
              }
            }
          }
        }
      }
      return s;
    }

    private Socket TryPossibleReConnect(IPHostEntry hostEntry, ref IPEndPoint remoteEP, int mode, int cipher)
    {
      Socket socket = null;
      int port = remoteEP.Port;
      try
      {
        socket = new TLSSocket(tlsCertificate, mode, cipher, remoteEP.Address.ToString(), port, tlsNegotiationTimeout, tlsCheckHostName, tlsEnableCertificateLookUp, tlsAllowSelfSignedCertificates, tlsCheckCertificatePurpose);
      }
      catch
      {
        if (hostEntry == null)
        {
          try
          {
            hostEntry = Dns.GetHostEntry(remoteEP.Address);
          }
          catch
          {
            // well, no need to break the mood here
          }
        }

        if (hostEntry != null)
        {
          for (int i = 0; i < hostEntry.AddressList.Length; i++)
          {
            IPAddress address = hostEntry.AddressList[i];
            if (Socket.OSSupportsIPv6 || address.AddressFamily != AddressFamily.InterNetworkV6)
            {
              try 
              {
                socket = new TLSSocket(tlsCertificate, mode, cipher, address.ToString(), port, tlsNegotiationTimeout, tlsCheckHostName, tlsEnableCertificateLookUp, tlsAllowSelfSignedCertificates, tlsCheckCertificatePurpose); 
                break;
              } 
              catch 
              { 
              }
            }
          }
        }
      }
      return socket;
    }

    /// <summary>Accept an open request.</summary>
    /// <returns> Attached to the accepted socket through an iterator.
    ///          The iterator will follow the incoming socket until the iterator
    ///          goes out of scope and closes the socket, which occurs 
    ///          either from the client closing the socket connection or by the 
    ///          application calling the dispose method on the iterator object. </returns>
    /// <exception cref="IOException"><para>See also <see cref="TcpListener"/>.AcceptSocket... exceptions</para></exception>
    public
    virtual
    ITCPIPNetworkConnection AcceptIncomingRequest()
    {
      if (listener == null && secureListener == null)
      {
        throw new IOException("Was not created as serverSocket");
      }
      
      Socket acceptSocket;
      if (listener != null)
      {
        try
        {
          acceptSocket = listener.AcceptSocket();
        }
        catch (SocketException e)
        {
          throw new IOException(e.Message, e);
        }
        catch (InvalidOperationException e)
        {
          // the listener was stopped before or while the accept began (ObjectDisposedException on this runtime)
          throw new IOException(e.Message, e);
        }
      }
      else
      {
        acceptSocket = secureListener.Accept();
        if (LogEvent.TLSTrace.isOn)
        {
          Log.LogInfo(LogEvent.TLSTrace, "TLS accepted incoming socket request with certName '" + ((TLSSocket)acceptSocket).PeerCertName + "'");
        }
      }

      return new TCPIPNetworkConnection(acceptSocket);
    }

    /// <summary>Close the connection.</summary>
    public virtual void CloseListener()
    {
      if (listener != null)
        listener.Stop();
      if (secureListener != null)
        secureListener.Close();
    }

    /// <summary>
    /// Get the TLS mode, taking tlsAuthenticate, tlsEncryption, and config 
    /// values tlsUseNullCipher into account.
    /// </summary>
    /// <returns>
    /// Value to be used for the TLS mode as specified in {@link TLSSocket}.
    /// </returns>
    /// 
    private int TlsMode()
    {
      if (tlsAuthenticate)
      {
        // Authentication is mandatory. Check encryption flag and config.
        return (!tlsEncryption && tlsUseNullCipher) ? 1 : 0;
      }
      else if (tlsEncryption)
      {
        // Encryption is mandatory, no authentication.
        return 2;
      }
      else
      {
        // Neither is required.
        return 3;
      }
    }
    
    /// <summary>
    /// Get the SSL cipher to use, taking tlsAuthenticate, tlsEncryption, and 
    /// config values tlsUseNullCipher, tlsCipherAlgorithm into account.
    /// </summary>
    /// <returns>
    /// Value to be used for Cipher as specified in {@link TLSSocket}.
    /// </returns>
    private int TlsCipher()
    {
      return (!tlsEncryption && tlsAuthenticate && tlsUseNullCipher) ? 5 : cipherAlgorithm;
    }
    
    private BaseLogEvent GetLogEventForErrorCode(int errorCode)
    {
      switch (errorCode)
      {
        case 10013:
          return LogEvent.accessDenied;
        case 10048:
          return LogEvent.addressInUse;
        case 10050:
          return LogEvent.networkDown;
        case 10053:
          return LogEvent.connectionAborted;
        case 11001:
          return LogEvent.hostNotFound;
        case 10065:
          return LogEvent.unreachableHost;
        case 10061:
          return LogEvent.connectionRefused;
        case 10060:
          return LogEvent.timedOut;
      }
      return LogEvent.networkNodeConfiguration;
    }

    #region Miscellaneous

    /// <summary> The SessionID property. </summary>
    public virtual string SessionID
    {
      get
      {
        return sessionStoreID;
      }
      set
      {
        sessionStoreID = value;
      }
    }
    #endregion

    #region Private methods and properties

    private TcpListener listener = null;
    private TLSServerSocket secureListener;

    private string tlsCertificate;
    private bool tlsSecure;
    private bool tlsEncryption;
    private bool tlsAuthenticate;
    private static bool tlsUseNullCipher;
    private static bool tlsCheckHostName;

    private static bool tlsEnableCertificateLookUp;
    private static bool tlsAllowSelfSignedCertificates;
    private static bool tlsCheckCertificatePurpose;

    private static int tlsNegotiationTimeout;
    private static int cipherAlgorithm;
    private static Type tlsEnvironment;
    protected string sessionStoreID;
    private static readonly Dictionary<string, IPEndPoint> endPoints = new Dictionary<string, IPEndPoint>(StringComparer.Ordinal);
    #endregion
  }
}
