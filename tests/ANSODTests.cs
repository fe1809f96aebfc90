using System;
using System.IO;
using Xunit;

namespace DRAVEZA.Tests
{
    public class ANSODTests
    {
        [Fact]
        public void LoadFromFolderWithoutEngineFails()
        {
            var od = new ANSOD(2, Path.Combine(AppContext.BaseDirectory, "no-engine"));
            Assert.Equal(-1, od.GetStatus());
            Assert.Contains("ANSODS.dll", od.GetMessage());
            Assert.Equal(-3, od.Initialise("model.zip", "stand-in"));
        }
    }
}
