/*
 * Tests HotbarModel, a fixed row of slots holding tool ids that is stored as comma-separated text
 * with one field per slot.
 */
using EpochCityBuilder.UICore;
using Xunit;

namespace EpochCityBuilder.Tests
{
    // HotbarModel.
    public class UICoreTests
    {
        [Fact]
        public void PinsSurviveASerializeRoundTrip()
        {
            var model = HotbarModel.Deserialize("house,shop,workshop,road");
            Assert.True(model.Unpin("shop"));
            Assert.Equal(1, model.Pin("zone.0"));
            Assert.Equal(0, model.Pin("house"));

            // Unpinning shop empties slot 1, the next pin takes that first free slot, and pinning
            // house again returns its existing slot 0; the round trip keeps the gaps and pads the
            // text to ten slots.
            var copy = HotbarModel.Deserialize(model.Serialize());

            Assert.Equal("house,zone.0,workshop,road,,,,,,", copy.Serialize());
            Assert.Equal(3, copy.IndexOf("road"));
        }

        [Fact]
        public void FullBarRefusesAndBadTextIsCleanedOnRead()
        {
            var model = new HotbarModel();
            for (int i = 0; i < HotbarModel.SlotCount; i++) model.Pin("t" + i);
            Assert.Equal(-1, model.Pin("extra"));
            // An id containing a comma is refused, since it would split into two fields in the
            // text form.
            Assert.Throws<System.ArgumentException>(() => model.Pin("a,b"));

            // Reading trims the spaces, leaves slot 1 empty instead of repeating a, keeps the
            // empty third field, and puts b in slot 3.
            var read = HotbarModel.Deserialize(" a ,a,,b");
            Assert.Equal("a", read.IdAt(0));
            Assert.Null(read.IdAt(1));
            Assert.Equal("b", read.IdAt(3));
            Assert.Throws<System.ArgumentOutOfRangeException>(() => read.IdAt(10));
        }
    }
}
