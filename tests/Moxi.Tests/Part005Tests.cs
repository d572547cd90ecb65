using System.Collections;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Moxi.Tests
{
    public class Part005Tests : SceneTest
    {
        [Fact]
        public void MessageBoxShowsAndItsButtonRunsTheRoutine()
        {
            Engine.BeginLoad();
            var manager = new GameObject("messageBoxes").AddComponent<MOXIMessageBoxManager>();
            manager.mxMsgBoxPrefab = Engine.Prefab("MessageBox", g => g.AddComponent<MOXIMessageBox>());
            Engine.EndLoad();

            var calls = new System.Collections.Generic.List<string>();
            IEnumerator Routine(int button, int channel, string tag)
            {
                calls.Add($"{button}/{channel}/{tag}");
                yield return null;
            }
            manager.ShowInstantiate(1, "Warning", "start", "Start without calibration?", "OK", "Cancel", Routine);
            var box = Object.FindObjectOfType<MOXIMessageBox>();
            Assert.Equal("Start without calibration?", box.messageText.text);
            Assert.Equal("Cancel", box.btn2Text.text);
            Assert.True(manager.mxMsgBoxBG.activeSelf);

            Type("click btn2");
            Assert.True(RunUntil(() => Object.FindObjectOfType<MOXIMessageBox>() == null));
            Assert.Equal(new[] { "1/1/start" }, calls);
            Assert.False(manager.mxMsgBoxBG.activeSelf);
        }
    }
}
