// Stand-in for SIPSorceryMedia.Abstractions' MediaEndPoints (package SIPSorceryMedia.Abstractions):
// the devices a media session plays and captures through; the stand-in's have none.
namespace SIPSorceryMedia.Abstractions;

public class MediaEndPoints
{
}
