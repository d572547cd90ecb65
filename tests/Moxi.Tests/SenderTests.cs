/*
 * Runs the vista scene against a loopback UDP socket and checks what arrives on it. Each test
 * types settings into the UI, runs the scene for a span of engine time, and parses every datagram
 * that lands on the socket as OSC. Receive drives the engine and drains the socket each frame into
 * Decode, which opens bundles recursively. Osc builds the one message a glove would send to the
 * scene's StretchSense port. All tests share the one listener, whose port the system picks and
 * which is typed into the port fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MoxiPlayer;
using TMPro;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Moxi.Tests
{
    /// <summary>The vista scene's VMC and VRChat senders and the StretchSense receiver, against UDP on this machine.</summary>
    public class SenderTests : VistaScene
    {
        /// <summary>
        /// Binding to port 0 lets the system choose a free loopback port; Port reads the chosen
        /// number back from the bound socket.
        /// </summary>
        readonly UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int Port => ((IPEndPoint)listener.Client.LocalEndPoint).Port;

        public override void Dispose()
        {
            // The socket is closed before the scene is torn down.
            listener.Dispose();
            base.Dispose();
        }

        /// <summary>The OSC messages (address and arguments) of the datagrams that arrive while the scene runs.</summary>
        List<(string address, object[] args)> Receive(float seconds)
        {
            var got = new List<(string, object[])>();
            // The callback empties everything queued since the last frame and returns false, so it
            // only collects and never ends the run early.
            Engine.RunFor(seconds, () =>
            {
                while (listener.Available > 0)
                {
                    IPEndPoint from = null;
                    Decode(listener.Receive(ref from), got);
                }
                return false;
            });
            return got;
        }

        /// <summary>
        /// Parses one OSC packet. Str reads up to the NUL and then skips the string plus at least
        /// one NUL, padded to a multiple of four: "root" (4) moves i by (4+4)&amp;~3 = 8, and
        /// "#bundle" (7) by 11&amp;~3 = 8. Int reads four bytes big-endian. A bundle skips its
        /// 8-byte time tag, then reads each element as a 32-bit size followed by that many bytes,
        /// decoded recursively into the same list. Only the tags i, f and s are understood; any
        /// other tag throws FormatException.
        /// </summary>
        static void Decode(byte[] d, List<(string, object[])> into)
        {
            int i = 0;
            string Str() { var s = Encoding.ASCII.GetString(d, i, Array.IndexOf(d, (byte)0, i) - i); i += (s.Length + 4) & ~3; return s; }
            int Int() { var v = (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3]; i += 4; return v; }
            var address = Str();
            if (address == "#bundle")
            {
                i += 8;   // time tag
                while (i < d.Length)
                {
                    var size = Int();
                    Decode(d.Skip(i).Take(size).ToArray(), into);
                    i += size;
                }
                return;
            }
            var args = new List<object>();
            // Skip(1) drops the leading ',' of the type-tag string.
            foreach (var tag in Str().Skip(1))
                args.Add(tag switch { 'i' => Int(), 'f' => BitConverter.Int32BitsToSingle(Int()), 's' => (object)Str(), _ => throw new FormatException("tag " + tag) });
            into.Add((address, args.ToArray()));
        }

        /// <summary>
        /// Builds one OSC message: strings are tagged 's' and every other argument 'f'. Non-string
        /// arguments must be boxed floats, because of the (float) unboxing cast.
        /// </summary>
        static byte[] Osc(string address, params object[] args)
        {
            var data = new List<byte>();
            // The do-while always writes at least one NUL, so "/VMC" (4 bytes) takes 8.
            void Str(string s) { data.AddRange(Encoding.ASCII.GetBytes(s)); do data.Add(0); while (data.Count % 4 != 0); }
            Str(address);
            Str("," + string.Concat(args.Select(a => a is string ? "s" : "f")));
            foreach (var a in args)
                if (a is string s) Str(s);
                else data.AddRange(BitConverter.GetBytes(BitConverter.SingleToInt32Bits((float)a)).Reverse());
            return data.ToArray();
        }

        [Fact]
        public void VmcSendsABundleEachFrameWhileOnAndNothingWhenOff()
        {
            Type("click settingButton");
            Type("toggle vmcToggle on");
            Type($"type vmcPortInput {Port}");
            Type("click closeSetting");
            Capture();

            var got = Receive(0.5f);
            Assert.Contains(got, m => m.address == "/VMC/Ext/Root/Pos" && (string)m.args[0] == "root");
            Assert.Contains(got, m => m.address == "/VMC/Ext/OK" && (int)m.args[0] == 1);
            // Arguments 1 to 3 are the bone position and 4 to 7 the rotation quaternion, whose
            // length must be 1 to three decimals.
            var arm = got.Last(m => m.address == "/VMC/Ext/Bone/Pos" && (string)m.args[0] == "LeftLowerArm").args;
            var q = new Quaternion((float)arm[4], (float)arm[5], (float)arm[6], (float)arm[7]);
            Assert.Equal(1f, Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w), 3);
            // At least ten bone messages must arrive for each OK message.
            Assert.True(got.Count(m => m.address == "/VMC/Ext/Bone/Pos") >= 10 * got.Count(m => m.address == "/VMC/Ext/OK"));

            Type("click settingButton");
            Type("toggle vmcToggle off");
            // This first receive throws away datagrams still in flight after the toggle, so the
            // next half second must be silent.
            Receive(0.2f);
            Assert.Empty(Receive(0.5f));
        }

        [Fact]
        public void VrcSendsTheHeadAndEightTrackersScaledByTheSetHeight()
        {
            Type("click settingButton");
            Type("toggle vrcToggle on");
            Type($"type vrcPortInput {Port}");
            Type("type vrcHeightInput 150");

            var got = Receive(0.5f);
            var head = got.Last(m => m.address == "/tracking/trackers/head/position").args;
            // A height of 150 arrives as 1.5, and index 1 is the y of the head position.
            Assert.Equal(1.5f, (float)head[1], 3);   // the avatar stands still: its head at the user's height
            for (var t = 1; t <= 8; t++)
            {
                Assert.Contains(got, m => m.address == $"/tracking/trackers/{t}/position");
                Assert.Contains(got, m => m.address == $"/tracking/trackers/{t}/rotation");
            }
        }

        [Fact]
        public void StretchSenseFingerDataTurnsTheFingerBonesWhileTheSuitCaptures()
        {
            Type("click settingButton");
            Type("toggle stretchSenseToggle on");
            // The glove port is Port + 1, so the scene's receiver is not the test's listener
            // socket.
            Type($"type stretchSensePortInput {Port + 1}");
            Assert.False(Shown("stretchSenseWrongText"));
            Type("click closeSetting");
            Capture();

            var rotation = Quaternion.Euler(0, 0, 40);
            using var glove = new UdpClient();
            var message = Osc("/VMC/Ext/Bone/Pos", "LeftIndexProximal", 0f, 0f, 0f, rotation.x, rotation.y, rotation.z, rotation.w);
            glove.Send(message, message.Length, new IPEndPoint(IPAddress.Loopback, Port + 1));
            var finger = Bone(HumanBodyBones.LeftIndexProximal);
            // First wait for the glove rotation to reach the bone, within 0.1°. Then run 0.3 s
            // more, stopping early if it drifts, and check the suit's own frames left it in place.
            Assert.True(RunUntil(() => Quaternion.Angle(finger.localRotation, rotation) < 0.1f));
            Engine.RunFor(0.3f, () => Quaternion.Angle(finger.localRotation, rotation) >= 0.1f);   // the suit's frames go on
            Assert.True(Quaternion.Angle(finger.localRotation, rotation) < 0.1f);
        }

        [Fact]
        public void AnAvatarWithoutFingersIsFlaggedAndLeftAlone()
        {
            // The false argument builds the avatar without finger bones, which the settings panel
            // reports as soon as it opens.
            var plain = Avatars.Humanoid("Plain Avatar", false);
            plain.gameObject.AddComponent<UniHumanoid.Humanoid>();
            mc.SetAvatar(plain.gameObject);
            Type("click settingButton");
            Assert.True(Shown("stretchSenseWrongText"));
            Assert.Equal("The avatar has no finger bones.", Text("stretchSenseWrongText"));
        }
    }
}
