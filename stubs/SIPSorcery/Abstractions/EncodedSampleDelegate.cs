// Stand-in for SIPSorceryMedia.Abstractions' EncodedSampleDelegate (package SIPSorceryMedia.Abstractions).
namespace SIPSorceryMedia.Abstractions;

public delegate void EncodedSampleDelegate(uint durationRtpUnits, byte[] sample);
