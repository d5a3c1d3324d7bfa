/*
 * Plays a 16-bit PCM buffer through the Windows waveOut API as a single block, scaling each sample
 * by a volume first, and reports how far playback has got. Begin opens the default device, copies
 * the scaled samples and a header into unmanaged memory, prepares the header and queues it. Update
 * then follows the game's pause state and polls the header's done flag, destroying the object when
 * play ends or runs 5 s past its length. Cleanup is reached from a failed Begin, OnDestroy or
 * OnApplicationQuit; it resets and closes the device and frees both unmanaged blocks, and its zero
 * checks let it run more than once.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace EyesOfHeavenDio
{
    public sealed class DioAudioPlayback : MonoBehaviour
    {
        /// <summary>
        /// Open device handle. IntPtr.Zero means no device: Update then destroys the object, and
        /// Cleanup skips the close.
        /// </summary>
        private IntPtr device;
        /// <summary>
        /// The header and data blocks are unmanaged memory owned by this object until Cleanup frees
        /// them. The device reads data while it plays, so both must outlive playback.
        /// </summary>
        private IntPtr header;
        private IntPtr data;
        private uint rate;
        private uint bytesPerSecond;
        private bool prepared;
        private bool paused;
        /// <summary>
        /// Time.time at Begin, used as the fallback clock for PlaybackSeconds and as the base of
        /// the 5 s timeout in Update.
        /// </summary>
        private float started;
        private float length;

        /// <summary>
        /// Laid out as WAVEFORMATEX; Pack = 2 keeps the struct at 18 bytes with no padding after
        /// the final ushort.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct Format
        {
            public ushort tag;
            public ushort channels;
            public uint rate;
            public uint bytesPerSecond;
            public ushort alignment;
            public ushort bits;
            public ushort extra;
        }

        /// <summary>
        /// Laid out as WAVEHDR. The pointer-sized fields make its size differ between 32- and
        /// 64-bit processes, so HeaderSize is measured at runtime rather than written as a
        /// constant.
        /// </summary>
        private struct Header
        {
            public IntPtr data;
            public uint length;
            public uint recorded;
            public UIntPtr user;
            public uint flags;
            public uint loops;
            public IntPtr next;
            public UIntPtr reserved;
        }

        /// <summary>
        /// Laid out as MMTIME: type picks the unit (1 milliseconds, 2 samples, 4 bytes) and value
        /// holds the count.
        /// </summary>
        private struct Position
        {
            public uint type;
            public uint value;
            public uint reserved;
        }

        private static readonly uint HeaderSize = (uint)Marshal.SizeOf<Header>();

        public float PlaybackSeconds
        {
            get
            {
                // Samples are requested, but the driver may answer in another unit and rewrite
                // type, so each unit is converted; for example 22050 samples at rate 44100 gives
                // 0.5 s. A failed call or an unhandled unit falls back to game time since Begin.
                var position = new Position { type = 2 };
                if (device != IntPtr.Zero && waveOutGetPosition(device, ref position, (uint)Marshal.SizeOf<Position>()) == 0)
                {
                    if (position.type == 2)
                        return (float)position.value / rate;
                    if (position.type == 4)
                        return (float)position.value / bytesPerSecond;
                    if (position.type == 1)
                        return position.value / 1000f;
                }
                return Time.time - started;
            }
        }

        internal bool Begin(byte[] pcm, int channels, int sampleRate, float volume)
        {
            try
            {
                rate = (uint)sampleRate;
                // Two bytes per channel per frame for 16-bit audio; 44100 Hz stereo gives 176400
                // bytes/s, so a 352800-byte buffer lasts 2 s.
                bytesPerSecond = rate * (uint)channels * 2;
                length = pcm.Length / (float)bytesPerSecond;
                started = Time.time;
                var format = new Format
                {
                    tag = 1,
                    channels = (ushort)channels,
                    rate = rate,
                    bytesPerSecond = bytesPerSecond,
                    alignment = (ushort)(channels * 2),
                    bits = 16
                };
                // uint.MaxValue selects the wave mapper (the default output). No callback is
                // given, so completion is found only by Update polling the header flags.
                Check(waveOutOpen(out device, uint.MaxValue, ref format, IntPtr.Zero, IntPtr.Zero, 0), "open");
                var scaled = new byte[pcm.Length];
                // Samples are read as little-endian pairs, and a trailing odd byte stays zero.
                // Scaling is clamped to the short range: a sample of 30000 at volume 1.5 gives
                // 45000, which is stored as 32767.
                for (var i = 0; i + 1 < pcm.Length; i += 2)
                {
                    var raw = (short)(pcm[i] | (pcm[i + 1] << 8)) * volume;
                    var sample = (short)Mathf.Clamp(Mathf.RoundToInt(raw), short.MinValue, short.MaxValue);
                    scaled[i] = (byte)sample;
                    scaled[i + 1] = (byte)(sample >> 8);
                }
                data = Marshal.AllocHGlobal(scaled.Length);
                Marshal.Copy(scaled, 0, data, scaled.Length);
                header = Marshal.AllocHGlobal((int)HeaderSize);
                Marshal.StructureToPtr(new Header { data = data, length = (uint)scaled.Length }, header, false);
                // A header must be prepared before it is written. prepared is set straight after,
                // so Cleanup unprepares it even if the write then throws.
                Check(waveOutPrepareHeader(device, header, HeaderSize), "prepare");
                prepared = true;
                Check(waveOutWrite(device, header, HeaderSize), "write");
                DioPlugin.Log.LogInfo($"DIO audio playing: {name} duration={length} Windows PCM output");
                return true;
            }
            catch (Exception exception)
            {
                // Any failure, including a Check throw from open, prepare or write, is logged;
                // whatever was already allocated or opened is released, and false is returned.
                DioPlugin.Log.LogError($"DIO audio playback failed: {exception.Message}");
                Cleanup();
                return false;
            }
        }

        private static void Check(uint result, string operation)
        {
            // waveOut calls return 0 on success, so any other value becomes an exception that
            // Begin's catch handles.
            if (result != 0)
                throw new InvalidOperationException($"waveOut {operation} error {result}");
        }

        private void Update()
        {
            if (device == IntPtr.Zero)
            {
                Destroy(gameObject);
                return;
            }
            // The device is paused while game time is frozen and restarted when time resumes;
            // comparing against paused issues each call only on a change.
            var shouldPause = Time.timeScale == 0f;
            if (shouldPause != paused)
            {
                if (shouldPause) waveOutPause(device);
                else waveOutRestart(device);
                paused = shouldPause;
            }
            // The header is read back every frame because the driver sets bit 1 of flags when the
            // block has finished. The length + 5 s limit ends the object even if that flag never
            // appears.
            var state = Marshal.PtrToStructure<Header>(header);
            if ((state.flags & 1) != 0 || Time.time - started > length + 5f)
                Destroy(gameObject);
        }

        private void Cleanup()
        {
            if (device != IntPtr.Zero)
            {
                // Reset stops playback and hands the header back, which lets the unprepare succeed
                // before the device is closed.
                waveOutReset(device);
                if (prepared) waveOutUnprepareHeader(device, header, HeaderSize);
                waveOutClose(device);
                device = IntPtr.Zero;
                prepared = false;
            }
            // Both blocks are freed only after the device is closed, because the device may still
            // read them until then.
            if (header != IntPtr.Zero) { Marshal.FreeHGlobal(header); header = IntPtr.Zero; }
            if (data != IntPtr.Zero) { Marshal.FreeHGlobal(data); data = IntPtr.Zero; }
        }

        private void OnDestroy() => Cleanup();
        private void OnApplicationQuit() => Cleanup();

        [DllImport("winmm.dll")] private static extern uint waveOutOpen(out IntPtr device, uint id, ref Format format, IntPtr callback, IntPtr instance, uint flags);
        [DllImport("winmm.dll")] private static extern uint waveOutPrepareHeader(IntPtr device, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutWrite(IntPtr device, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutGetPosition(IntPtr device, ref Position position, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutPause(IntPtr device);
        [DllImport("winmm.dll")] private static extern uint waveOutRestart(IntPtr device);
        [DllImport("winmm.dll")] private static extern uint waveOutReset(IntPtr device);
        [DllImport("winmm.dll")] private static extern uint waveOutUnprepareHeader(IntPtr device, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutClose(IntPtr device);
    }
}
