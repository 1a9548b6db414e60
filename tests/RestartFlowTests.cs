/*
 * Checks the restart sequence with a fake desktop that records each call and flips its running
 * state on the second IsRunning poll after a quit or launch. RestartFlow.Run must quit the running
 * app, wait for it to stop, launch it, wait for it to run, and only then open a new chat. If the
 * state never changes, Run must throw TimeoutException with a user message and never open the
 * chat.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace VeldeRex.Tests
{
    public sealed class RestartFlowTests
    {
        sealed class Desktop : IDesktopLifecycle
        {
            public readonly List<string> Calls = new List<string>();
            /// <summary>
            /// Setting Quits or Opens to false makes RequestQuit or Launch leave the state alone,
            /// so polling never sees a change.
            /// </summary>
            public bool Running, Quits = true, Opens = true;
            int pending;
            // A change takes effect at the second poll after it was asked for.
            public bool IsRunning() { if (pending > 0 && --pending == 0) Running = !Running; return Running; }
            public void RequestQuit() { Calls.Add("RequestQuit"); if (Quits) pending = 2; }
            /// <summary>
            /// Records a launch made while still running under a different name, so the order check
            /// catches a launch that did not wait for the quit.
            /// </summary>
            public void Launch() { Calls.Add(Running ? "Launch while running" : "Launch"); if (Opens) pending = 2; }
            public void OpenNewChat() { Calls.Add("OpenNewChat"); }
        }

        [Fact]
        public async Task OpenCodexQuitsLaunchesThenOpensANewChat()
        {
            var desktop = new Desktop { Running = true };
            await RestartFlow.Run(desktop, _ => { }, CancellationToken.None);
            Assert.Equal(new[] { "RequestQuit", "Launch", "OpenNewChat" }, desktop.Calls);
        }

        [Theory]
        [InlineData(true, "Codex is still open. Finish its quit prompt, then try Open Codex again.")]
        [InlineData(false, "Codex did not finish opening. Open it from the Start menu.")]
        public async Task ACodexThatNeverChangesTimesOut(bool running, string message)
        {
            var desktop = new Desktop { Running = running, Quits = false, Opens = false };
            // The extra argument 300 is a short limit, so the timeout is reached quickly.
            var error = await Assert.ThrowsAsync<TimeoutException>(() => RestartFlow.Run(desktop, _ => { }, CancellationToken.None, 300));
            // Running true means the quit never finished, and false means the launch never did.
            // Each case has its own message.
            Assert.Equal(message, error.Message);
            Assert.DoesNotContain("OpenNewChat", desktop.Calls);
        }
    }
}
