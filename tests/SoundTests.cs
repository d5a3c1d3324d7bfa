using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using EyesOfHeavenDio;
using LocalModAudio;
using UnityEngine;
using Xunit;
using static SoundClips;

// Tiny generated clips (cue = file name, 8 kHz, peak 10000) in Audio/ beside the plug-in, loaded by the plug-in's own LoadAudio.
static class SoundClips
{
    /// <summary>
    /// Set once the clips are written, loaded and the output variable is set, so later Begin calls
    /// skip that work until Unload clears it.
    /// </summary>
    static bool made;
    public static string Audio => Path.Combine(AppContext.BaseDirectory, "Audio");
    public static string Output => Path.Combine(Game.Root, "waveout");
    /// <summary>
    /// Calls the C library's setenv so the variable lands in the native process environment; an
    /// overwrite of 1 replaces any earlier value. This needs a Linux libc.so.6.
    /// </summary>
    [DllImport("libc.so.6")] static extern int setenv(string name, string value, int overwrite);

    // A fresh run with the clips loaded and an empty folder for what the waveOut stand-in plays (DIO_WAVEOUT_DIR).
    public static void Begin()
    {
        Game.Begin();
        if (!made)
        {
            Directory.CreateDirectory(Audio);
            foreach (var (cue, n) in new[] { ("swing", 2400), ("stand-swing", 2800), ("impact", 1600), ("impact-heavy", 2000), ("voice-muda-01", 8000), ("voice-muda-02", 8000), ("death-voice", 11200), ("za-warudo-voice-01", 12000), ("time-stop-r", 16000) })
                File.WriteAllBytes(Path.Combine(Audio, cue + ".wav"), Wav(1, 1, 16, Tone(n)));
            DioFeedback.LoadAudio(); setenv("DIO_WAVEOUT_DIR", Output, 1); made = true;
        }
        // Clearing the output folder on every Begin means Played sees only the buffers written by
        // the current test.
        if (Directory.Exists(Output)) Directory.Delete(Output, true);
    }

    // The clips leave with each test, so the other tests run without sound, as the start does without an Audio folder.
    public static void Unload()
    {
        ((IDictionary)typeof(DioFeedback).GetField("clips", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        if (Directory.Exists(Audio)) Directory.Delete(Audio, true);
        made = false;
    }

    /// <summary>
    /// A square wave that flips sign every 40 samples, so each cycle is 80 samples. Its peak is
    /// 10000, which the volume checks scale down. Each sample is two bytes, so Tone(800) is 1600
    /// bytes.
    /// </summary>
    public static byte[] Tone(int samples) => Enumerable.Range(0, samples).SelectMany(i => BitConverter.GetBytes((short)(i / 40 % 2 == 0 ? 10000 : -10000))).ToArray();
    // 8 kHz RIFF WAVE; ext > 0 adds that many fmt extension bytes and an odd-sized LIST chunk before the data.
    public static byte[] Wav(int format, int ch, int bits, byte[] data, int ext = 0)
    {
        var m = new MemoryStream(); var w = new BinaryWriter(m);
        void Chunk(string id, int length) { w.Write(Encoding.ASCII.GetBytes(id)); w.Write(length); }
        // The RIFF size is written as 0 for now and patched once the total length is known.
        Chunk("RIFF", 0); w.Write(Encoding.ASCII.GetBytes("WAVE")); Chunk("fmt ", 16 + ext);
        // The byte rate is 8000 x ch x bits / 8 and the block align is ch x bits / 8. For example,
        // 2 channels at 16 bits give 32000 and 4.
        w.Write((short)format); w.Write((short)ch); w.Write(8000); w.Write(8000 * ch * bits / 8); w.Write((short)(ch * bits / 8)); w.Write((short)bits); w.Write(new byte[ext]);
        // The LIST chunk declares 3 bytes but writes 4, matching RIFF's padding of odd-sized
        // chunks to an even length.
        if (ext > 0) { Chunk("LIST", 3); w.Write(new byte[4]); }
        // Seeks back to the RIFF size field and stores the whole length minus the 8 bytes of the
        // RIFF id and size.
        Chunk("data", data.Length); w.Write(data); m.Position = 4; w.Write((int)m.Length - 8); return m.ToArray();
    }

    // Each buffer the stand-in wrote: (samples, peak).
    public static (int, int)[] Played() => Directory.GetFiles(Output).Select(File.ReadAllBytes).Select(b => ((b.Length - 44) / 2, Enumerable.Range(22, b.Length / 2 - 22).Max(i => Math.Abs((int)BitConverter.ToInt16(b, 2 * i))))).ToArray();
}

public class SoundTests : IDisposable
{
    /// <summary>
    /// xUnit disposes the instance after each test, so every test ends with the clips unloaded.
    /// </summary>
    public void Dispose() => Unload();

    [Fact]
    public void SwingVoiceAndDeathVoicePlayAtTheSetVolumes()
    {
        Begin();
        // The config entries are static and shared across tests, so the finally block restores
        // their defaults even if the run throws.
        DioPlugin.SoundVolume.Value = .5f; DioPlugin.SfxVolume.Value = .5f; DioPlugin.VoiceVolume.Value = .25f;
        try { Game.Run("down Mouse0", "wait 1", "up Mouse0", "hurt 500", "wait 1", "hurt 500", "wait 1"); }
        finally { foreach (var e in new[] { DioPlugin.SoundVolume, DioPlugin.SfxVolume, DioPlugin.VoiceVolume }) e.Value = e.DefaultValue; }
        var played = Played();
        Assert.Contains((2400, 2000), played);   // swing: gain .8 x SoundVolume .5 x SfxVolume .5
        Assert.Contains((8000, 812), played);    // voice-muda: gain .65 x .5 x VoiceVolume .25
        // Two hurts of 500 are applied, but the death voice must be played exactly once.
        Assert.Equal(1, played.Count(p => p == (11200, 1250)));  // death-voice once: 1 x .5 x .25
    }

    [Fact]
    public void VoiceCuesAreCaptionedOnlyWithSubtitlesOn()
    {
        Begin();
        Game.Run("down Mouse0", "wait 0.8");
        Assert.Contains(FrameRecord.Gui, l => l.Contains("\"Useless, useless, useless!\""));
        Game.Run("up Mouse0", "hurt 500", "wait 0.3");
        Assert.Contains(FrameRecord.Gui, l => l.Contains("\"[DIO's dying cries]\""));
        DioPlugin.Subtitles.Value = false;
        // A second Begin starts a fresh run with subtitles off. The voice still plays, but no
        // caption appears.
        try { Begin(); Game.Run("down Mouse0", "wait 0.8", "up Mouse0"); }
        finally { DioPlugin.Subtitles.Value = true; }
        Assert.Contains(Played(), p => p.Item1 == 8000);
        Assert.DoesNotContain(FrameRecord.Gui, l => l.Contains("Useless"));
    }

    [Fact]
    public void WavFilesLoadOnlyAsWholePcm16()
    {
        Begin();
        byte[] pcm = Tone(800);
        string pcm16 = "Expected PCM16 WAV.", frames = "Invalid PCM sample alignment.";   // t-text (not RIFF) is skipped unwarned
        // t-good is stereo 16-bit with fmt extension bytes and a LIST chunk. t-split's 6 data
        // bytes are not a multiple of the 4-byte frame, t-empty has no data, and t-cut loses 10
        // bytes so its data is shorter than declared.
        var files = new (string, byte[], string)[] { ("t-good", Wav(1, 2, 16, pcm, 2), null),
            ("t-8bit", Wav(1, 1, 8, pcm), pcm16), ("t-float", Wav(3, 1, 32, pcm), pcm16), ("t-split", Wav(1, 2, 16, new byte[6]), frames), ("t-empty", Wav(1, 1, 16, new byte[0]), frames),
            ("t-cut", Wav(1, 1, 16, pcm)[..^10], "Invalid WAV chunk."), ("t-text", Encoding.ASCII.GetBytes("not a wave"), null) };
        var log = new StringWriter(); var console = Console.Out; Console.SetOut(log);
        // The test files are deleted in the finally block so loads in later tests never see them.
        try { foreach (var (name, bytes, _) in files) File.WriteAllBytes(Path.Combine(Audio, name + ".wav"), bytes); DioFeedback.LoadAudio(); }
        finally { Console.SetOut(console); foreach (var (name, _, _) in files) File.Delete(Path.Combine(Audio, name + ".wav")); }
        Assert.Equal(new[] { "t-good" }, files.Select(f => f.Item1).Where(DioFeedback.HasClip));
        Assert.Equal(.05f, DioFeedback.ClipDuration("t-good", 9f), 4);   // 1600 bytes / (2 ch x 2 x 8000)
        // Each file with a reason must log exactly "name.wav: reason", and files without a reason
        // must log nothing under that text.
        foreach (var (name, _, why) in files) Assert.Equal(why != null, log.ToString().Contains(name + ".wav: " + why));
        Assert.Matches(@"Loaded \d+ DIO sound clips", log.ToString());
    }

    [Fact]
    public void MixRulesGainByListenerAndVoiceCues()
    {
        Assert.Equal(new[] { 1f, 0f, 0f, 0f, .2f, .05f },   // owner, stranger, no distance, 80 m, mate within 15 m, at 47.5 m (.5 squared)
            new[] { (true, false, float.NaN, 0f), (false, false, 1f, 1f), (false, true, float.NaN, 1f), (false, true, 80f, 1f), (false, true, 10f, .2f), (false, true, 47.5f, .2f) }
            .Select(a => AudioMixRules.ListenerGain(a.Item1, a.Item2, a.Item3, a.Item4)));
        // Matching ignores case, as "death-VOICE" shows.
        Assert.All(new[] { "voice-muda-01", "death-VOICE", "barrage", "time-stop-r", "time-stop-main", "time-resume" }, c => Assert.True(AudioMixRules.Voice(c)));
        Assert.All(new[] { "swing", "impact", "time-stop", null }, c => Assert.False(AudioMixRules.Voice(c)));
    }

    [Fact]
    public void SequenceAcceptsOnlyNewerNonZeroNumbers()
    {
        var s = new AudioSequence();
        // Acceptance compares by wraparound distance. After 0xFFFFFFF1, 2 counts as newer across
        // the wrap, while 0xFFFFFFEF and then 1 count as older and are refused.
        Assert.Equal(new[] { false, true, false, true, false, true, false },   // zero, new, repeat, newer, older, across the wrap, older
            new uint[] { 0, 0xFFFFFFF0u, 0xFFFFFFF0u, 0xFFFFFFF1u, 0xFFFFFFEFu, 2, 1 }.Select(s.Accept));
    }
}
