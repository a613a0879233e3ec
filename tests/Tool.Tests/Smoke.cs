using System;
using Xunit;
using T = Torvoza.Kingshop.NewDal.Tool;
namespace Tool.Tests {
    public class Smoke {
        [Fact]
        public void Count() {
            StandIn.Start();
            Assert.Equal(10, T.GetSizeCount());
        }
    }
}
