/*
 * Exercises FabricIK and FabricFootIK on a small bone chain built in code, and the queue of
 * MainThreadHandler, which collects actions from worker threads and runs them during frames. The
 * IK tests call Init and then ResolveIK directly and check the resulting world positions.
 */
using System.Linq;
using SYVEVO;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Moxi.Tests
{
    public class Part004Tests : SceneTest
    {
        /// <summary>
        /// A straight chain hanging down from the origin: root and upper at (0,0,0), lower at
        /// (0,-0.3,0) and hand at (0,-0.6,0), so two bones of 0.3 and a reach of 0.6 from upper.
        /// </summary>
        static Transform[] Arm()
        {
            var root = new GameObject("root").transform;
            var upper = new GameObject("upper").transform; upper.SetParent(root);
            var lower = new GameObject("lower").transform; lower.SetParent(upper); lower.localPosition = new Vector3(0, -0.3f, 0);
            var hand = new GameObject("hand").transform; hand.SetParent(lower); hand.localPosition = new Vector3(0, -0.3f, 0);
            return new[] { root, upper, lower, hand };
        }

        [Theory]
        [InlineData(2, 2)]
        [InlineData(5, 3)]   // longer than the bones above the end: cut to them
        public void FabricIkBringsTheChainToItsTarget(int chainLength, int usedLength)
        {
            var arm = Arm();
            var target = new GameObject("target").transform;
            // About 0.40 from upper, since 0.3² + 0.25² + 0.1² = 0.1625, which is well inside the
            // reach of 0.6.
            target.position = new Vector3(0.3f, -0.25f, 0.1f);
            var ik = arm[3].gameObject.AddComponent<FabricIK>();
            ik.endBone = arm[3];
            ik.target = target;
            ik.bUseHint = false;
            ik.chainLength = chainLength;
            ik.Init();
            // Init cuts chainLength to the bones above the end bone: hand has three ancestors, so
            // 5 becomes 3.
            Assert.Equal(usedLength, ik.chainLength);
            for (var i = 0; i < 20; i++) ik.ResolveIK();

            Assert.True(Vector3.Distance(arm[3].position, target.position) < 0.01f, arm[3].position.ToString());
            // bones keep their lengths
            Assert.Equal(0.3f, Vector3.Distance(arm[1].position, arm[2].position), 3);
            Assert.Equal(0.3f, Vector3.Distance(arm[2].position, arm[3].position), 3);
            Assert.True(Quaternion.Angle(target.rotation, arm[3].rotation) < 0.1f);
        }

        [Fact]
        public void TheFootIkHintFollowsAMovingTarget()
        {
            var leg = Arm();
            var target = new GameObject("target").transform;
            target.position = new Vector3(0, -0.5f, 0.1f);
            var ik = leg[3].gameObject.AddComponent<FabricFootIK>();
            ik.endBone = ik.footRoot = leg[3];
            ik.baseTransform = leg[0];
            ik.target = target;
            ik.Init();
            target.position = new Vector3(0.2f, -0.4f, 0.2f);
            var foot = leg[3].position;
            ik.ResolveIK();
            Assert.Equal(0.5f, Vector3.Distance(ik.GetHintWorldPosition(), (target.position + foot) * 0.5f), 3);
        }

        [Fact]
        public void ActionsQueuedFromOtherThreadsAllRunOnTheMainThread()
        {
            new GameObject("handler").AddComponent<MainThreadHandler>();
            var ran = 0;
            var threads = Enumerable.Range(0, 2).Select(_ => new System.Threading.Thread(() =>
            {
                // Two threads queue 200000 increments each; ran++ is not atomic, so the exact
                // total of 400000 also shows that no increment was lost to a race.
                for (var i = 0; i < 200000; i++) MainThreadHandler.AddRunOnUiAction(() => ran++);
            })).ToList();
            threads.ForEach(t => t.Start());
            while (threads.Any(t => t.IsAlive)) Engine.Frame();
            // One more frame runs the actions queued after the last frame that still saw a live
            // thread.
            Engine.Frame();
            Assert.Equal(400000, ran);
        }

        [Fact]
        public void FabricIkStretchesTowardATargetOutOfReach()
        {
            var arm = Arm();
            var ik = arm[3].gameObject.AddComponent<FabricIK>();
            ik.endBone = arm[3];
            ik.target = null;   // no target set in the inspector
            ik.bUseHint = false;
            ik.Init();
            // (2,0,0) lies beyond the reach of 0.6, so the chain is stretched straight along x:
            // lower ends at 0.3 and hand at 0.6, with each bone keeping its 0.3.
            ik.SetTargetWorldPosition(new Vector3(2f, 0, 0));
            ik.ResolveIK();

            Assert.True(arm[3].position == new Vector3(0.6f, 0, 0), arm[3].position.ToString());
            Assert.True(arm[2].position == new Vector3(0.3f, 0, 0), arm[2].position.ToString());
        }
    }
}
