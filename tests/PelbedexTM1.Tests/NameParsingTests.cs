/*
 * Checks the name helpers on their own, with no server.
 */
using Xunit;

namespace Pelbedex.TM1.Tests
{
    public class NameParsingTests
    {
        [Fact]
        public void InstanceNameSplitsTwoOrThreeParts()
        {
            // Parts are trimmed of spaces; the third part is the ID, and ToString leaves it out.
            var three = InstanceName.Split(" Sales : Plan : 7 ");
            Assert.Equal("Sales", three.Instance);
            Assert.Equal("7", three.ID);
            Assert.True(three.Has3Parts);
            Assert.Equal("Sales:Plan", three.ToString());

            // One part or four parts make the name invalid.
            Assert.True(InstanceName.Split("a").IsInvalid);
            Assert.True(InstanceName.Split("a:b:c:d").IsInvalid);
        }

        [Fact]
        public void MemberHelperSplitsAndEscapes()
        {
            // && splits members, so four ampersands leave an empty member between a and b.
            Assert.Equal(new[] { "a", "", "b" }, MemberHelper.SplitMembers("a&&&&b"));
            Assert.Equal(new[] { "Region", "North" }, MemberHelper.SplitHierarchyElement("Region::North"));
            Assert.Equal("a]]b", MemberHelper.EscapeMDXName("a]b"));
            // Apostrophes are doubled before percent-encoding: ' becomes %27%27 and the space %20.
            Assert.Equal("O%27%27Neil%20Co", MemberHelper.EscapeURLName("O'Neil Co"));
            // 44 is binary 101100; the three bits from bit 2 up read 011, which is 3.
            Assert.Equal(3, MemberHelper.SubBits(44, 3, 2));
        }
    }
}
