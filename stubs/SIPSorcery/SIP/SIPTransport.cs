// Stand-in for SIPSorcery's SIPTransport (package SIPSorcery). No socket: registrations bind an
// address of record to the transport in memory, and PresentIncomingCall (stand-in only) delivers an
// INVITE from a far end to the transport registered at an address, as the network would.
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace SIPSorcery.SIP;

public class SIPTransport
{
    private static readonly Dictionary<string, SIPTransport> Registered = new(StringComparer.OrdinalIgnoreCase);
    private readonly ILogger _logger = LogFactory.CreateLogger("SIPSorcery.SIPTransport");
    private bool _trace;
    private SIPEndPoint _registeredThrough;

    public event SIPTransportRequestAsyncDelegate SIPTransportRequestReceived;

    public void AddSIPChannel(SIPChannel sipChannel) => Trace("channel " + sipChannel.Description + " added");

    public void EnableTraceLogs() => _trace = true;

    public Task<SocketError> SendRequestAsync(SIPRequest sipRequest, bool waitForDns = false)
    {
        Trace(sipRequest.Method + " sent for call " + sipRequest.Header.CallId);
        sipRequest.Party?.Receive(sipRequest);
        return Task.FromResult(SocketError.Success);
    }

    public void Shutdown()
    {
        lock (Registered)
            foreach (var aor in Registered.Where(r => r.Value == this).Select(r => r.Key).ToList())
                Registered.Remove(aor);
        Trace("shut down");
    }

    /// <summary>
    /// Stand-in only: a far end calls <paramref name="calledUri"/> (the address of record a
    /// registration holds), presenting its number and name. Returns that far end.
    /// </summary>
    public static RemoteParty PresentIncomingCall(string calledUri, string callerNumber, string callerName)
    {
        var to = SIPURI.ParseSIPURI(calledUri);
        SIPTransport transport;
        lock (Registered) Registered.TryGetValue(to.ToString(), out transport);
        if (transport is null) throw new InvalidOperationException("Nothing is registered at " + calledUri + ".");
        var party = new RemoteParty { Proxy = transport._registeredThrough?.ToString() };
        var from = SIPURI.ParseSIPURI("sip:" + (string.IsNullOrEmpty(callerNumber) ? "anonymous" : callerNumber) + "@caller.invalid");
        var invite = new SIPRequest(SIPMethodsEnum.INVITE,
            new SIPHeader(new SIPFromHeader(callerName, from, Guid.NewGuid().ToString("N")[..8]), new SIPToHeader(null, to, null), 1, party.CallId),
            party)
        {
            Body = "v=0\r\ns=-\r\nc=IN IP4 0.0.0.0\r\nt=0 0\r\nm=audio 0 RTP/AVP 8 0 101\r\n"
        };
        transport.Trace("INVITE received from " + from);
        (transport.SIPTransportRequestReceived?.Invoke(null, null, invite) ?? Task.CompletedTask).GetAwaiter().GetResult();
        return party;
    }

    internal void Bind(SIPURI aor, SIPEndPoint outboundProxy)
    {
        _registeredThrough = outboundProxy;
        lock (Registered) Registered[aor.ToString()] = this;
    }

    internal void Unbind(SIPURI aor)
    {
        lock (Registered)
            if (Registered.TryGetValue(aor.ToString(), out var bound) && bound == this)
                Registered.Remove(aor.ToString());
    }

    internal void Trace(string message)
    {
        if (_trace) _logger.LogDebug("SIP stand-in: {Message}", message);
    }
}
