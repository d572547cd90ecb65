/*
 * Drives MOXIManager and its controllers in a scene and records each connect and check response as
 * a text line in events, so tests can wait for one exact line with Saw. Player prepares one
 * controller slot with a channel and a humanoid avatar and starts it. Connected then connects that
 * controller and waits for both responses and the ready status.
 */
using System.Collections.Generic;
using System.Linq;
using MoxiPlayer;
using SYVEVO;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Moxi.Tests
{
    /// <summary>The rules under the studio's players: MOXIManager and MOXIController on the native MOXISDK stand-in.</summary>
    public class SuitTests : SceneTest
    {
        readonly MOXIManager manager;
        /// <summary>
        /// Lines read "connect &lt;channel&gt; &lt;code&gt;" or "check &lt;channel&gt;
        /// &lt;link&gt;" and must match the strings the tests wait for, e.g. "connect 7
        /// DISCONNECTED".
        /// </summary>
        readonly List<string> events = new List<string>();

        public SuitTests()
        {
            // The manager, the inactive controller template under it and the connect event are set
            // up between BeginLoad and EndLoad; the listeners are added after EndLoad.
            Engine.BeginLoad();
            manager = new GameObject("MOXIManager").AddComponent<MOXIManager>();
            var template = new GameObject("controller");
            template.AddComponent<MOXIController>();
            template.transform.SetParent(manager.transform);
            template.SetActive(false);
            manager.mxConnectResponse = new UnityEngine.Events.UnityEvent<MOXIController, eConnectionCode>();
            Engine.EndLoad();
            manager.mxConnectResponse.AddListener((c, code) => events.Add($"connect {c.GetChannelID()} {code}"));
            manager.mxCheckDeviceResponse.AddListener((c, link) => events.Add($"check {c.GetChannelID()} {link}"));
        }

        MOXIController Player(int channel, string avatarName, int players = 1)
        {
            // The list only grows, and players picks slot players - 1, so players 2 takes index 1.
            if (manager.moxiControllers.Count < players) manager.SetPlayerNumber(players);
            var ctrl = manager.moxiControllers[players - 1];
            ctrl.SetChannelID(channel);
            ctrl.mxTargetAvatar = Avatars.Humanoid(avatarName);
            ctrl.InitializeDeviceBones();
            ctrl.AutoMappingAvatar();
            ctrl.ClearMxBones();
            ctrl.BuildMxBoneList();
            // A start result of 0 counts as failure, as the controller without an avatar below
            // shows.
            Assert.NotEqual(0u, manager.StartMOXIController(ctrl));
            return ctrl;
        }

        bool Saw(string e, float seconds = 5f) => RunUntil(() => events.Contains(e), seconds);

        MOXIController Connected(int channel = 0, string avatar = "avatar", int players = 1)
        {
            var ctrl = Player(channel, avatar, players);
            Assert.True(ctrl.Connect());
            Assert.True(Saw($"connect {channel} CONNECTED"), string.Join("; ", events));
            Assert.True(Saw($"check {channel} 3"), string.Join("; ", events));
            // The responses alone are not enough: the status must also reach MOXI_SENSOR_READY.
            Assert.True(RunUntil(() => ctrl.GetCurrentDeviceStatus() == (int)eMocapStatus.MOXI_SENSOR_READY));
            return ctrl;
        }

        [Fact]
        public void PlayerDeviceStartsWithTheAvatarsSkeleton()
        {
            var ctrl = Player(0, "avatar");
            Assert.Equal((int)eMocapStatus.MOXI_IDLE, ctrl.GetCurrentDeviceStatus());
            var bones = ctrl.GetAvatarBones();
            // Bone 0 is the avatar root itself, and bone indexes run 0, 1, 2 and so on without
            // gaps.
            Assert.Equal(ctrl.mxTargetAvatar.transform, bones[0].trBone);
            Assert.Equal(Enumerable.Range(0, bones.Count), bones.Select(b => b.iBone));
            // bone mapping: each device bone is the avatar's humanoid bone
            Assert.Equal(ctrl.mxTargetAvatar.GetBoneTransform(HumanBodyBones.LeftLowerArm), ctrl.FindDeviceBone(eDeviceID.LEFT_FOREARM).bone);
            Assert.Equal((int)eDeviceID.HIP, bones.Single(b => b.trBone.name == "avatar_Hips").iControllerId);
            Assert.Equal(0u, new GameObject("no avatar").AddComponent<MOXIController>().StartMocapDevice());
        }

        [Fact]
        public void ResponsesAreRoutedToTheControllerOfTheirChannel()
        {
            // Both slots exist before Connected runs, so Player does not resize the list.
            manager.SetPlayerNumber(2);
            var usb = Connected(0, "a", 1);
            var wifi = Connected(7, "b", 2);
            Assert.Equal(usb, manager.GetMOXIController(0));
            Assert.Equal(wifi, manager.GetMOXIController(7));
            wifi.Disconnect();
            Assert.True(Saw("connect 7 DISCONNECTED"));
            Assert.True(usb.IsConnected());
            Assert.False(wifi.IsConnected());
            // Disconnecting channel 7 must reach only its own controller.
            Assert.DoesNotContain("connect 0 DISCONNECTED", events);
        }
    }
}
