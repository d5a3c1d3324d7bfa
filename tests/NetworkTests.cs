/*
 * Checks the plug-in's networking: sound relay, message and state serialization, and the
 * client-side time-stop presentation. Clips plants silent PcmClip entries in DioFeedback's private
 * clip table so that cues can play without audio files, and Dispose removes only the entries this
 * test added. Byte checks write with Bytes and read back with NetworkReader. NetworkServer.active
 * and localPlayerAuthority are turned off inside try blocks to act as a client, then restored in
 * finally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EyesOfHeavenDio;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

public class NetworkTests : IDisposable
{
    // Silent clips in the plug-in's clip table for one test (the test bin has no Audio/ folder).
    static readonly IDictionary table = (IDictionary)typeof(DioFeedback).GetField("clips", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    /// <summary>
    /// Holds the cues this instance inserted, so that Dispose leaves clips that were already in the
    /// table.
    /// </summary>
    readonly List<string> added = new();
    /// <summary>
    /// Each clip gets seconds × 16000 zero bytes, mono, at 8000 Hz. If the clip stores two bytes
    /// per sample, it lasts the given seconds.
    /// </summary>
    void Clips(float seconds, params string[] cues)
    {
        Type type = typeof(DioFeedback).GetNestedType("PcmClip", BindingFlags.NonPublic);
        // Cues already in the table keep their clip and aren't tracked for removal.
        foreach (string cue in cues.Where(c => !table.Contains(c)))
        {
            object clip = table[cue] = Activator.CreateInstance(type); added.Add(cue);
            foreach (var (field, value) in new (string, object)[] { ("Data", new byte[(int)(seconds * 16000)]), ("Channels", 1), ("Rate", 8000) }) type.GetField(field).SetValue(clip, value);
        }
    }
    public void Dispose() => added.ForEach(table.Remove);
    /// <summary>
    /// Finds a cue's live playbacks by their GameObject name.
    /// </summary>
    static DioAudioPlayback[] Plays(string cue) => UnityEngine.Object.FindObjectsOfType<DioAudioPlayback>().Where(p => p.name == "DioSound_" + cue).ToArray();
    static byte[] Bytes(Action<NetworkWriter> write) { var w = new NetworkWriter(); write(w); return w.ToArray(); }

    [Fact]
    public void HeldBarragePlaysEachRelayedCueOnce()
    {
        Game.Begin();
        Clips(10f, "barrage", "impact");
        var seen = new HashSet<DioAudioPlayback>(); int hits = 0; var enemy = Host.Enemies[0].healthComponent;
        Game.Run("down V");
        // Over 90 frames the for-iterator collects every barrage and impact playback after each
        // step, and the body counts the frames in which the enemy lost health.
        for (int frame = 0; frame < 90; frame++, seen.UnionWith(Plays("barrage").Concat(Plays("impact"))))
        { float before = enemy.health; Host.Steps(Host.Frame, false); if (enemy.health < before) hits++; }
        Game.Run("up V");
        // One barrage playback over the whole hold and one impact per hit: a cue that is also
        // relayed isn't played twice.
        Assert.Single(seen, p => p.name == "DioSound_barrage"); Assert.True(hits > 3);
        Assert.Equal(hits, seen.Count(p => p.name == "DioSound_impact"));
    }

    [Fact]
    public void MessagesReadBackFieldForField()
    {
        Game.Begin(); GameObject dio = Host.Player.gameObject;
        var copy = new DioSoundMessage(); copy.Deserialize(new NetworkReader(Bytes(new DioSoundMessage(dio, "impact", .35f, 7, 1, true, false).Serialize)));
        Assert.Equal((dio, "impact", .35f, 7u, (byte)1, true, false), (copy.Owner, copy.Cue, copy.Gain, copy.Sequence, copy.Operation, copy.ServerEvent, copy.Relayed));

        // A barrage target from another player's DIO, read on a client: the Stand follows it.
        Game.Run("down V", "wait 0.3");
        var other = Host.Spawn(2f, 6f);
        byte[] sent = Bytes(w => { w.Write(dio); w.Write(HurtBoxReference.FromHurtBox(other.mainHurtBox)); w.Write(true); });
        var target = new DioBarrageTargetMessage(); target.Deserialize(new NetworkReader(sent));
        Assert.Equal(sent, Bytes(target.Serialize));
        var identity = dio.GetComponent<NetworkIdentity>();
        // DIO is now a non-server, non-authority copy, which is the case where a received target
        // has to steer the Stand.
        NetworkServer.active = false; identity.localPlayerAuthority = false;
        try { target.OnReceived(); } finally { NetworkServer.active = true; identity.localPlayerAuthority = true; }
        Assert.Equal(other.mainHurtBox, LocalStandCombat.StandPrimaryController.Of(dio).Target);
        Game.Run("up V");
    }

    [Fact]
    public void StatesCarryStepTargetDirectionAndVoice()
    {
        Game.Begin();
        Game.Run("aim 0.1 0 1", "down Mouse0", "wait 0.05");
        // Exactly one of DIO's state machines is in DioPunch at this point.
        var punch = Host.Player.GetComponents<EntityStateMachine>().Select(m => m.state).OfType<DioPunch>().Single();
        byte[] sent = Bytes(punch.OnSerialize);
        var copy = new DioPunch(); copy.OnDeserialize(new NetworkReader(sent));
        Assert.Equal(sent, Bytes(copy.OnSerialize));
        var r = new NetworkReader(sent);
        // The wire order is combo step, flag, target hurtbox, then aim direction.
        Assert.Equal((0, true, Host.Enemies[0].gameObject), (r.ReadInt32(), r.ReadBoolean(), r.ReadHurtBoxReference().rootObject));
        Assert.True(Vector3.Angle(new Vector3(0.1f, 0f, 1f), r.ReadVector3()) < 1f);
        Game.Run("up Mouse0");

        // The voice cue passes through two instances, so OnSerialize writes what OnDeserialize
        // read.
        DioTimeStop stop = new(), received = new(); stop.OnDeserialize(new NetworkReader(Bytes(w => w.Write("za-warudo-voice-2"))));
        received.OnDeserialize(new NetworkReader(Bytes(stop.OnSerialize)));
        Assert.Equal("za-warudo-voice-2", new NetworkReader(Bytes(received.OnSerialize)).ReadString());
    }

    [Fact]
    public void ClientPresentsTheTimeStopAndItsResume()
    {
        Game.Begin();
        Clips(3f, "time-resume");
        // The server starts a 3 s stop, and its serialized state is then applied with
        // NetworkServer.active off, as a client would receive it.
        var presentation = Host.Player.GetComponent<DioNetworkPresentation>(); presentation.ServerTimeStop(true, 3f);
        byte[] update = Bytes(w => presentation.OnSerialize(w, false));   // on the server
        NetworkServer.active = false;
        try
        {
            presentation.OnDeserialize(new NetworkReader(update), false);
            Game.Run("wait 0.85");
            Assert.Contains(FrameRecord.Camera, l => l.Contains("_Stopped=1"));
            Assert.Empty(Plays("time-resume"));
            Game.Run("wait 0.2");   // 3 s - 1.9 s tick onset - 0.15 s lead
            Assert.Single(Plays("time-resume"));
            Game.Run("wait 2.3");
            Assert.DoesNotContain(FrameRecord.Camera, l => l.Contains("DioResumeAtlas"));
            Game.Run("wait 0.2");   // half a second after the end
            Assert.Contains(FrameRecord.Camera, l => l.Contains("DioResumeAtlas"));
        }
        finally { NetworkServer.active = true; }
    }

    [Fact]
    public void RelayRejectsZeroTopBitNaNAndUnknownCues()
    {
        Game.Begin();
        Clips(3f, "net-test");
        // The four messages have sequence 0, the top bit set, a NaN gain and an unknown cue, and
        // none of them may play.
        foreach (var (cue, gain, sequence) in new[] { ("net-test", 1f, 0u), ("net-test", 1f, 0x80000001u), ("net-test", float.NaN, 1000u), ("no-such-cue", 1f, 1000u) })
            DioAudioRelay.Received(new DioSoundMessage(Host.Player.gameObject, cue, gain, sequence, 0, false, false));
        Assert.Empty(Plays("net-test"));
        // The same sequence is still free: none of them got as far as the sequence check.
        DioAudioRelay.Received(new DioSoundMessage(Host.Player.gameObject, "net-test", 1f, 1000, 0, false, false));
        Assert.Single(Plays("net-test"));
    }
}
