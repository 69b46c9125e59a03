/*
 * Lists the wave input and output devices that winmm reports and sets the output volume. GetInputs
 * and GetOutputs return lists whose first entry is always the default device (index -1), followed
 * by every device whose capabilities query succeeded. ResolveIndex turns a saved device name back
 * into an index in one of those lists, so the saved choice still works when the order of devices
 * changes.
 */
using System.Runtime.InteropServices;

namespace TelephoneSip.Audio;

/// <summary>
/// Énumère les micros (entrées) et haut-parleurs (sorties) via winmm,
/// en gardant l'index "Périphérique par défaut" (-1).
/// </summary>
public static class AudioDevices
{
    public const int DefaultIndex = -1;
    public const string DefaultName = "Périphérique par défaut de Windows";

    [DllImport("winmm.dll")] private static extern uint waveInGetNumDevs();
    [DllImport("winmm.dll")] private static extern uint waveOutGetNumDevs();

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern uint waveInGetDevCaps(nuint deviceId, ref WAVEINCAPS caps, uint size);

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern uint waveOutGetDevCaps(nuint deviceId, ref WAVEOUTCAPS caps, uint size);

    [DllImport("winmm.dll")]
    private static extern int waveOutSetVolume(nint hwo, uint dwVolume);

    /// <summary>Règle le volume maître du périphérique de lecture (0-100 %).</summary>
    public static void SetOutputVolume(int deviceIndex, int percent)
    {
        // Clamps the percentage to 0..100 and scales it to 0..0xFFFF; for example, 50 gives 50 *
        // 65535 / 100 = 32767.
        uint value = (uint)(Math.Max(0, Math.Min(100, percent)) * 0xFFFF / 100);
        // The same level goes into the low and the high 16 bits, which winmm reads as the left and
        // right channels. The device index is passed as the handle argument.
        waveOutSetVolume(new IntPtr(deviceIndex), (value << 16) | value);
    }

    /// <summary>
    /// Pack = 1 and the fixed 32-character name match the layout that winmm fills. The struct size
    /// is passed with each call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    private struct WAVEINCAPS
    {
        public ushort wMid, wPid;
        public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
        public uint dwFormats;
        public ushort wChannels, wReserved1;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    private struct WAVEOUTCAPS
    {
        public ushort wMid, wPid;
        public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
        public uint dwFormats;
        public ushort wChannels, wReserved1;
        public uint dwSupport;
    }

    public static List<AudioDevice> GetInputs()
    {
        var list = new List<AudioDevice> { new(DefaultIndex, DefaultName) };
        uint n = waveInGetNumDevs();
        for (uint i = 0; i < n; i++)
        {
            var caps = new WAVEINCAPS();
            // Only a zero return, which means success in winmm, adds the device. Failed devices
            // are skipped, so the indices in the list can have gaps.
            if (waveInGetDevCaps(i, ref caps, (uint)Marshal.SizeOf<WAVEINCAPS>()) == 0)
                list.Add(new AudioDevice((int)i, caps.szPname ?? $"Entrée {i}"));
        }
        return list;
    }

    public static List<AudioDevice> GetOutputs()
    {
        var list = new List<AudioDevice> { new(DefaultIndex, DefaultName) };
        uint n = waveOutGetNumDevs();
        for (uint i = 0; i < n; i++)
        {
            var caps = new WAVEOUTCAPS();
            if (waveOutGetDevCaps(i, ref caps, (uint)Marshal.SizeOf<WAVEOUTCAPS>()) == 0)
                list.Add(new AudioDevice((int)i, caps.szPname ?? $"Sortie {i}"));
        }
        return list;
    }

    /// <summary>Trouve l'index d'un périphérique par son nom (ou -1 s'il n'est plus là).</summary>
    public static int ResolveIndex(string? savedName, List<AudioDevice> devices)
    {
        // A null or empty name means the user kept the default device.
        if (string.IsNullOrEmpty(savedName)) return DefaultIndex;
        // The default entry is skipped, and names are compared ignoring case. When two devices
        // share a name, the first match wins. When nothing matches, the method falls back to -1.
        foreach (var d in devices)
            if (d.Index != DefaultIndex &&
                string.Equals(d.Name, savedName, StringComparison.OrdinalIgnoreCase))
                return d.Index;
        return DefaultIndex;
    }
}
