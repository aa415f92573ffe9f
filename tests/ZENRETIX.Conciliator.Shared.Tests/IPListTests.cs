using System;
using Xunit;
using ZENRETIX.Conciliator.CoreLib;

namespace ZENRETIX.Conciliator.Shared.Tests
{
    public class IPListTests
    {
        [Fact]
        public void RangeTakesBothEndsAndWhatLiesBetweenOnly()
        {
            var list = new IPList();
            list.AddRange("10.0.0.5", "10.0.1.3");

            Assert.True(list.CheckNumber("10.0.0.5"));
            Assert.True(list.CheckNumber("10.0.0.200"));
            Assert.True(list.CheckNumber("10.0.1.3"));
            Assert.False(list.CheckNumber("10.0.0.4"));
            Assert.False(list.CheckNumber("10.0.1.4"));
        }

        [Fact]
        public void MaskTakesItsWholeNetwork()
        {
            var list = new IPList();
            list.Add("192.168.7.0", "255.255.255.0");

            Assert.True(list.CheckNumber("192.168.7.1"));
            Assert.True(list.CheckNumber("192.168.7.255"));
            Assert.False(list.CheckNumber("192.168.8.1"));
        }

        [Fact]
        public void SingleAddressTakesItselfOnly()
        {
            var list = new IPList();
            list.Add("8.8.8.8");

            Assert.True(list.CheckNumber("8.8.8.8"));
            Assert.False(list.CheckNumber("8.8.8.9"));
        }

        [Fact]
        public void AnEmptyListLetsNothingInAndABadAddressThrows()
        {
            var list = new IPList();

            Assert.False(list.CheckNumber("127.0.0.1"));
            Assert.Throws<Exception>(() => list.AddRange("10.0.0.1", "ten"));
        }
    }
}
