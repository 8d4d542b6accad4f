/*
 * Checks the patch rules in PatchBayProfile.json, which connect lines across devices 1, 2 and 3.
 * One connection subscribed to all three drives source lines through Change, which asserts OK. The
 * tests then read target line states and board bits to see how each rule type passed the change
 * on.
 */
using System;
using System.Diagnostics;
using Xunit;
using static GaldeLio.HardwareServiceCore5.HardwareLineStateEnum;

namespace GaldeLio.HardwareServiceCore5.Tests
{
    public class PatchBayTests : Service
    {
        private readonly HardcoreManager a;

        public PatchBayTests() : base("PatchBayProfile.json")
        {
            // All three devices are subscribed so that every patch source and target is reachable
            // from this one connection.
            a = Subscribed("a", new Client(), 1, 2, 3);
        }

        private void Change(int device, int line, HardwareLineStateEnum state)
        {
            Assert.Equal(HardwareReturnCodeEnum.OK, a.SetHardwareLine(device, line, state, TimeSpan.Zero));
        }

        [Fact]
        public void OneWayFollowsTheSource()
        {
            Change(1, 0, Set);
            Assert.Equal(Set, a.GetLineState(2, 0));
            Assert.True(Bit(21, 0));
            Change(1, 0, Clear);
            Assert.Equal(Clear, a.GetLineState(2, 0));
            Assert.False(Bit(21, 0));
        }

        [Fact]
        public void TwoWayDrivesEitherEnd()
        {
            Change(2, 1, Set);
            Assert.Equal(Set, a.GetLineState(1, 1));
            Change(1, 1, Clear);
            Assert.Equal(Clear, a.GetLineState(2, 1));
        }

        [Fact]
        public void OneWayPulsePulsesTheTargetForASecond()
        {
            var watch = Stopwatch.StartNew();
            Change(1, 2, Set);
            // A Set on the source starts a pulse on the target; clearing the source does not cut
            // it short.
            Assert.Equal(Pulse, a.GetLineState(2, 2));
            Assert.True(Bit(21, 2));
            Change(1, 2, Clear);
            Assert.Equal(Pulse, a.GetLineState(2, 2));
            Assert.True(Eventually(() => a.GetLineState(2, 2) == Clear));
            // The target's pulse is expected to last about one second, so the elapsed time must
            // fall between 900 ms and 3 s.
            Assert.InRange(watch.ElapsedMilliseconds, 900, 3000);
            // Flash on the source also starts a pulse on the target.
            Change(1, 2, Flash);
            Assert.Equal(Pulse, a.GetLineState(2, 2));
        }

        [Fact]
        public void OneWayToggleFlipsOnEachSet()
        {
            Change(1, 3, Set);
            Assert.Equal(Set, a.GetLineState(2, 3));
            // The toggle rule ignores Clear on the source and flips the target only on each Set.
            Change(1, 3, Clear);
            Assert.Equal(Set, a.GetLineState(2, 3));
            Change(1, 3, Set);
            Assert.Equal(Clear, a.GetLineState(2, 3));
        }

        [Fact]
        public void ConstrainedFiresOnlyWhileItsActivationLineIsSet()
        {
            Change(1, 4, Set);
            Assert.Equal(Clear, a.GetLineState(2, 4));
            Change(1, 5, Set);
            Change(2, 4, Set);
            Assert.Equal(Set, a.GetLineState(1, 4));
            Change(1, 4, Clear);
            Assert.Equal(Clear, a.GetLineState(2, 4));

            Change(1, 6, Set);
            Assert.Equal(Clear, a.GetLineState(2, 6));
            Assert.Equal(Clear, a.GetLineState(2, 5));
        }

        [Fact]
        public void AChainReachesItsEnd()
        {
            // The change passes through device 2 and ends on device 3, read back on board 22.
            Change(1, 7, Set);
            Assert.Equal(Set, a.GetLineState(3, 7));
            Assert.True(Bit(22, 7));
        }
    }
}
