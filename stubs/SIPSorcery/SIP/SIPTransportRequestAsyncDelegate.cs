// Stand-in for SIPSorcery's SIPTransportRequestAsyncDelegate (package SIPSorcery).
namespace SIPSorcery.SIP;

public delegate Task SIPTransportRequestAsyncDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest);
