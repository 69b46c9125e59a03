/*
 * Pairs a device index with its name, and shows the name as its text.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace TelephoneSip.Audio;

public sealed class AudioDevice(int index, string name)
{
    public int Index { get; } = index;
    public string Name { get; } = name;
    public override string ToString() => Name;
}
