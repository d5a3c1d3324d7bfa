/*
 * Plays one clip of raw 16-bit PCM through the Windows waveOut API, and sends audio cues over the
 * network so other peers hear them too. DioAudioPlayback scales the samples by volume and hands a
 * single unmanaged buffer to the device. It pauses the device while the game's time scale is zero,
 * and it destroys its own GameObject when the buffer is done or runs long, raising Stopped as it
 * goes. DioAudioRelay sits on the owning character. Emit plays a cue locally and sends a start
 * message. Received checks incoming messages and passes them through the server to clients. When a
 * playback finishes, it sends a stop message that makes the other peers destroy their copy.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EyesOfHeavenDio;

public sealed class DioAudioPlayback : MonoBehaviour
{
    [DllImport("winmm.dll")]
    private static extern uint waveOutOpen(out IntPtr device, uint id, ref Format format,
        IntPtr callback, IntPtr instance, uint flags);
    [DllImport("winmm.dll")]
    private static extern uint waveOutPrepareHeader(IntPtr device, IntPtr header, uint size);
    [DllImport("winmm.dll")]
    private static extern uint waveOutWrite(IntPtr device, IntPtr header, uint size);
    [DllImport("winmm.dll")]
    private static extern uint waveOutGetPosition(IntPtr device, ref Position position, uint size);
    [DllImport("winmm.dll")]
    private static extern uint waveOutPause(IntPtr device);
    [DllImport("winmm.dll")]
    private static extern uint waveOutRestart(IntPtr device);
    [DllImport("winmm.dll")]
    private static extern uint waveOutReset(IntPtr device);
    [DllImport("winmm.dll")]
    private static extern uint waveOutUnprepareHeader(IntPtr device, IntPtr header, uint size);
    [DllImport("winmm.dll")]
    private static extern uint waveOutClose(IntPtr device);
    /// <summary>
    /// Pack = 2 keeps the fields laid out tightly, the way waveOut reads its format block; Begin
    /// sets tag 1 with 16 bits for plain PCM.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct Format
    {
        public ushort tag, channels;
        public uint rate, bytesPerSecond;
        public ushort alignment, bits, extra;
    }
    /// <summary>
    /// Mirrors the waveOut buffer header. Begin fills only the data pointer and the length; the
    /// driver writes the flags, which Update reads back.
    /// </summary>
    private struct Header
    {
        public IntPtr data;
        public uint length, recorded;
        public UIntPtr user;
        public uint flags, loops;
        public IntPtr next;
        public UIntPtr reserved;
    }
    private struct Position
    {
        public uint type, value, reserved;
    }
    private static readonly uint HeaderSize = (uint)Marshal.SizeOf<Header>();
    /// <summary>
    /// Unmanaged handles owned by this component. A nonzero value means allocated, and Cleanup is
    /// the one place that releases and zeroes them.
    /// </summary>
    private IntPtr device = IntPtr.Zero, header = IntPtr.Zero, data = IntPtr.Zero;
    private uint rate, bytesPerSecond;
    private bool prepared, paused;
    /// <summary>
    /// Game time at Begin and the clip length in seconds, used as a position fallback and for the
    /// timeout in Update.
    /// </summary>
    private float started, length;
    /// <summary>
    /// Raised at most once, from OnDestroy, after the device has been released.
    /// </summary>
    internal event Action Stopped;
    public float PlaybackSeconds
    {
        get
        {
            // Asks for a sample count, but the driver may answer in another unit, so each
            // supported type is converted to seconds by its own divisor.
            Position position = new() { type = 2 };
            if (device != IntPtr.Zero && waveOutGetPosition(device, ref position,
                    (uint)Marshal.SizeOf<Position>()) == 0)
            {
                if (position.type == 2) return position.value / (float)rate;
                if (position.type == 4) return position.value / (float)bytesPerSecond;
                if (position.type == 1) return position.value / 1000f;
            }
            return Time.time - started;
        }
    }
    internal bool Begin(byte[] pcm, int channels, int sampleRate, float volume)
    {
        try
        {
            rate = (uint)sampleRate;
            // Two bytes per sample per channel: 44100 Hz stereo gives 176400 bytes per second, so
            // 352800 bytes of PCM give a length of 2 seconds.
            bytesPerSecond = rate * (uint)channels * 2;
            length = pcm.Length / (float)bytesPerSecond;
            started = Time.time;
            Format format = new()
            {
                tag = 1, channels = (ushort)channels, rate = rate,
                bytesPerSecond = bytesPerSecond, alignment = (ushort)(channels * 2), bits = 16
            };
            // Opens the default mapped output with no callback; any nonzero result throws into the
            // catch below.
            Check(waveOutOpen(out device, 0xffffffff, ref format,
                IntPtr.Zero, IntPtr.Zero, 0), "open");
            // Reads each little-endian 16-bit sample, scales it by volume and clamps it: 20000 at
            // volume 2 becomes 40000, which is clamped to 32767. A trailing odd byte stays zero.
            byte[] adjusted = new byte[pcm.Length];
            for (int index = 0; index + 1 < pcm.Length; index += 2)
            {
                short sample = (short)(pcm[index] | pcm[index + 1] << 8);
                short output = (short)Mathf.Clamp(Mathf.RoundToInt(sample * volume), short.MinValue, short.MaxValue);
                adjusted[index] = (byte)output;
                adjusted[index + 1] = (byte)(output >> 8);
            }
            // The driver reads the buffer after waveOutWrite returns, so the buffer lives in
            // unmanaged memory that stays in place until Cleanup.
            data = Marshal.AllocHGlobal(adjusted.Length);
            Marshal.Copy(adjusted, 0, data, adjusted.Length);
            header = Marshal.AllocHGlobal((int)HeaderSize);
            Marshal.StructureToPtr(new Header { data = data, length = (uint)adjusted.Length },
                header, false);
            Check(waveOutPrepareHeader(device, header, HeaderSize), "prepare");
            // Set before the write, so that if the write fails, Cleanup still unprepares the
            // header.
            prepared = true;
            Check(waveOutWrite(device, header, HeaderSize), "write");
            return true;
        }
        catch (Exception exception)
        {
            DioPlugin.Log.LogError("DIO audio playback failed: " + exception.Message);
            // Releases whatever was set up before the failure; with device back at zero, the next
            // Update destroys this object.
            Cleanup();
            return false;
        }
    }
    private static void Check(uint result, string operation)
    {
        if (result != 0)
            throw new InvalidOperationException("waveOut " + operation + " error " + result);
    }
    private void Update()
    {
        if (device == IntPtr.Zero)
        {
            Destroy(gameObject);
            return;
        }
        // The device is paused or restarted only when the game's pause state changes.
        bool shouldPause = Time.timeScale == 0f;
        if (shouldPause != paused)
        {
            if (shouldPause) waveOutPause(device);
            else waveOutRestart(device);
            paused = shouldPause;
        }
        Header state = Marshal.PtrToStructure<Header>(header);
        // Bit 1 of the header flags is the driver's done mark; the extra five seconds past the
        // clip length end playback even if that mark never appears.
        if ((state.flags & 1) != 0 || Time.time - started > length + 5f)
            Destroy(gameObject);
    }
    /// <summary>
    /// waveOutReset stops output and returns the buffer, so it can be unprepared before the device
    /// closes. Zeroing each handle makes repeat calls harmless, since OnDestroy and
    /// OnApplicationQuit both call this.
    /// </summary>
    private void Cleanup()
    {
        if (device != IntPtr.Zero)
        {
            waveOutReset(device);
            if (prepared) waveOutUnprepareHeader(device, header, HeaderSize);
            waveOutClose(device);
            device = IntPtr.Zero;
            prepared = false;
        }
        if (header != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(header);
            header = IntPtr.Zero;
        }
        if (data != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(data);
            data = IntPtr.Zero;
        }
    }
    private void OnDestroy()
    {
        // Detaches the handlers first so they run only once, and only after the device and buffers
        // are freed.
        Action stopped = Stopped;
        Stopped = null;
        Cleanup();
        stopped?.Invoke();
    }
    private void OnApplicationQuit() => Cleanup();
}

internal sealed class DioAudioRelay : MonoBehaviour
{
    private readonly LocalModAudio.AudioSequence ownerSequence = new();
    private readonly LocalModAudio.AudioSequence serverSequence = new();
    /// <summary>
    /// Maps a key from Receive to its playback so a stop message can find it; persistent holds the
    /// keys of death-voice playbacks, which outlive the relay.
    /// </summary>
    private readonly Dictionary<uint, DioAudioPlayback> playing = new();
    private readonly HashSet<uint> persistent = new();
    private uint nextOwner, nextServer;
    private static DioAudioRelay Of(GameObject owner) =>
        owner.GetComponent<DioAudioRelay>() ?? owner.AddComponent<DioAudioRelay>();
    internal static DioAudioPlayback Emit(GameObject owner, string cue, float gain, bool serverEvent)
    {
        CharacterBody body = owner ? owner.GetComponent<CharacterBody>() : null;
        if (!body || !DioFeedback.HasClip(cue))
            return null;
        // Server events start only on the server, and owner events only on the peer with authority
        // over the body.
        if (serverEvent ? !NetworkServer.active : !body.hasEffectiveAuthority)
            return null;
        DioAudioRelay relay = Of(owner);
        // Pre-increment makes the first number 1, because Received rejects 0; owner and server
        // cues are counted separately.
        uint sequence = serverEvent ? ++relay.nextServer : ++relay.nextOwner;
        DioSoundMessage message = new(owner, cue, Mathf.Clamp01(gain),
            sequence, 0, serverEvent, NetworkServer.active);
        // Plays locally through the same path remote peers use, which also puts the sequence
        // through the check. The host then sends to clients directly, while a client sends to the
        // server for relaying.
        relay.Receive(message, out DioAudioPlayback playback);
        if (NetworkServer.active)
            message.Send(NetworkDestination.Clients);
        else if (NetworkClient.active)
            message.Send(NetworkDestination.Server);
        if (playback)
            playback.Stopped += () =>
            {
                if (!owner || !relay) return;
                DioSoundMessage ended = new(owner, cue, 0f, sequence, 1,
                    serverEvent, NetworkServer.active);
                if (NetworkServer.active) ended.Send(NetworkDestination.Clients);
                else if (NetworkClient.active) ended.Send(NetworkDestination.Server);
            };
        return playback;
    }
    private bool Receive(DioSoundMessage message, out DioAudioPlayback playback)
    {
        playback = null;
        // Owner and server sequences can share numbers, so the top bit marks server events.
        // Received keeps sequences below 0x80000000, so the two ranges never collide: server
        // sequence 5 becomes key 0x80000005.
        uint key = message.Sequence | (message.ServerEvent ? 0x80000000u : 0);
        if (message.Operation == 1)
        {
            if (playing.TryGetValue(key, out playback) && playback)
                Destroy(playback.gameObject);
            playing.Remove(key);
            playback = null;
            return true;
        }
        LocalModAudio.AudioSequence sequence = message.ServerEvent ? serverSequence : ownerSequence;
        if (!sequence.Accept(message.Sequence))
            return false;
        // A peer with no client side accepts the start so it can be relayed, but plays nothing.
        if (!NetworkClient.active)
            return true;
        playback = DioFeedback.PlayLocal(gameObject, message.Cue, message.Gain);
        if (playback)
        {
            playing[key] = playback;
            // Marked so that the relay's OnDestroy leaves this playback running.
            if (message.Cue == "death-voice")
                persistent.Add(key);
            playback.Stopped += () =>
            {
                if (this) playing.Remove(key);
            };
        }
        return true;
    }
    private void OnDestroy()
    {
        // Walks a copy of playing and destroys each live playback that is not marked persistent.
        foreach (KeyValuePair<uint, DioAudioPlayback> item in new Dictionary<uint, DioAudioPlayback>(playing))
            if (item.Value && !persistent.Contains(item.Key)) Destroy(item.Value.gameObject);
        playing.Clear();
    }
    internal static void Received(DioSoundMessage message)
    {
        // Drops a message if its owner lacks DioVisualDriver, its cue is unknown, its operation is
        // not 0 or 1, its sequence is outside 1 to 0x7fffffff, or its gain is not finite.
        if (!message.Owner || !message.Owner.GetComponent<DioVisualDriver>() ||
            !DioFeedback.HasClip(message.Cue) || message.Operation > 1 ||
            message.Sequence == 0 || message.Sequence >= 0x80000000u ||
            float.IsNaN(message.Gain) || float.IsInfinity(message.Gain))
            return;
        DioAudioRelay relay = Of(message.Owner);
        if (NetworkServer.active)
        {
            // The server relays only client-sent owner cues that have not been relayed yet, and it
            // does not forward a start that fails the sequence check.
            if (message.Relayed || message.ServerEvent) return;
            if (!relay.Receive(message, out _)) return;
            message.Relayed = true;
            message.Send(NetworkDestination.Clients);
            return;
        }
        // Clients act only on messages that came through the server; the owning client skips its
        // own owner cues because Emit already played them.
        if (!message.Relayed) return;
        CharacterBody body = message.Owner.GetComponent<CharacterBody>();
        if (!message.ServerEvent && DioInput.IsLocal(body)) return;
        relay.Receive(message, out _);
    }
}
