using Xunit;

namespace HeroWobbly.Tests
{
    public class RuleTests
    {
        [Fact]
        public void PowerMathClampsRopesAndSticks()
        {
            Assert.Equal(2f, PowerMath.Clamp(float.NaN, 2f, 5f));
            Assert.Equal(2f, PowerMath.Clamp(float.PositiveInfinity, 2f, 5f));
            Assert.Equal(5f, PowerMath.Clamp(9f, 2f, 5f));
            // A slack rope never pulls; a stretched one pulls with stretch and outward speed, capped at 140.
            Assert.Equal(0f, PowerMath.RopeAcceleration(10f, 10f, 50f));
            Assert.Equal(30f, PowerMath.RopeAcceleration(10.5f, 10f, 2f), 3);
            Assert.Equal(140f, PowerMath.RopeAcceleration(30f, 10f, 0f));
            // Inside the dead zone the stick reads zero; past it the range is rescaled to reach ±1.
            Assert.Equal(0f, PowerMath.Axis(5000));
            Assert.Equal(0.5f, PowerMath.Axis((short)(0.59f * 32767f)), 2);
            Assert.Equal(-1f, PowerMath.Axis(short.MinValue), 3);
            Assert.True(PowerMath.Pressed(0x100, 0, 0x100));
            Assert.False(PowerMath.Pressed(0x100, 0x100, 0x100));
            Assert.False(PowerMath.Pressed(0x200, 0, 0x100));
        }

        [Fact]
        public void ControlsFeedKeepsTriggerHysteresisAndIgnoresHeldButtonsOnReconnect()
        {
            var pad = new Controls();
            pad.Feed(true, 0, 110, 0, 0, 0);
            Assert.False(pad.Trigger);
            pad.Feed(true, 0, 111, 0, 0, 0);
            Assert.True(pad.Trigger);
            Assert.False(pad.PreviousTrigger);
            pad.Feed(true, 0, 76, 0, 0, 0);
            Assert.True(pad.Trigger);
            pad.Feed(true, 0, 75, 0, 0, 0);
            Assert.False(pad.Trigger);
            // A button and trigger already held when the pad comes back are no fresh press.
            pad.Feed(false, 0, 0, 0, 0, 0);
            pad.Feed(true, Controls.LB, 200, 0, 0, 0);
            Assert.True(pad.Held(Controls.LB));
            Assert.False(pad.DownNow(Controls.LB));
            Assert.True(pad.Trigger && pad.PreviousTrigger);
            pad.Poll(-1);
            Assert.False(pad.Connected || pad.Held(Controls.LB) || pad.Trigger);
        }

        [Fact]
        public void HeroStateClampsWrapsAndKeepsCooldownsPerHeroAndSlot()
        {
            Assert.Equal(0, new HeroState(-2).Index);
            var state = new HeroState(20);
            Assert.Equal(Heroes.All.Length - 1, state.Index);
            state.Next();
            Assert.Equal(0, state.Index);
            Assert.True(state.Consume(0, 10f, 1.5f));
            Assert.False(state.Consume(0, 11.49f, 1.5f));
            // Another slot and another hero keep their own timers.
            Assert.True(state.Consume(1, 10f, 1.5f));
            state.Next();
            Assert.True(state.Consume(0, 10f, 1.5f));
            state.Next();
            for (int i = 2; i < Heroes.All.Length; i++) state.Next();
            Assert.Equal(0, state.Index);
            // Ready again exactly at the stored time.
            Assert.True(state.Consume(0, 11.5f, 1.5f));
            Assert.False(state.Consume(3, 100f, 1f));
            Assert.False(state.Consume(-1, 100f, 1f));
        }
    }
}
