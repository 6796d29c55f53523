/*
 * Sets two entries in DataBuffer.Instance and reads one back. RemoveLike("a.") then drops a.1,
 * while b.1 keeps its value.
 */
using BelleRia;
using Xunit;

namespace BelleRia.Tests
{
    public class DataBufferTests
    {
        [Fact]
        public void SetGetRemoveLike()
        {
            DataBuffer.Instance.SetData("a.1", 1);
            DataBuffer.Instance.SetData("b.1", 2);
            Assert.Equal(1, DataBuffer.Instance.GetData("a.1"));
            DataBuffer.Instance.RemoveLike("a.");
            Assert.Null(DataBuffer.Instance.GetData("a.1"));
            Assert.Equal(2, DataBuffer.Instance.GetData("b.1"));
        }
    }
}
