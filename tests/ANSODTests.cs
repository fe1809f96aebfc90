using System;
using System.IO;
using Xunit;

namespace DRAVEZA.Tests
{
    public class ANSODTests
    {
        private static readonly string Model = Path.Combine(AppContext.BaseDirectory, "model.zip");

        // Each rectangle is { x, y, width, height, value }
        private static byte[] Pixels(int rows, int cols, int size, params int[][] rectangles)
        {
            var data = new byte[rows * cols * size];
            foreach (var r in rectangles)
            {
                for (int y = r[1]; y < r[1] + r[3]; y++)
                {
                    for (int x = r[0]; x < r[0] + r[2]; x++)
                    {
                        for (int k = 0; k < size; k++)
                        {
                            data[(y * cols + x) * size + k] = (byte)r[4];
                        }
                    }
                }
            }
            return data;
        }

        private static ANSOD Loaded()
        {
            var od = new ANSOD(2, AppContext.BaseDirectory);
            Assert.Equal(0, od.Initialise(Model, "stand-in"));
            return od;
        }

        [Fact]
        public void LoadFromFolderWithoutEngineFails()
        {
            var od = new ANSOD(2, Path.Combine(AppContext.BaseDirectory, "no-engine"));
            Assert.Equal(-1, od.GetStatus());
            Assert.Contains("ANSODS.dll", od.GetMessage());
            Assert.Equal(-3, od.Initialise(Model, "stand-in"));
        }

        [Fact]
        public void LoadsEngineFromFolder()
        {
            var od = new ANSOD(2, AppContext.BaseDirectory);
            Assert.Equal(0, od.GetStatus());
            Assert.Contains("ANSODS.dll", od.GetMessage());
        }

        [Fact]
        public void InitialiseChecksPassword()
        {
            var od = new ANSOD(2, AppContext.BaseDirectory);
            Assert.Equal(-1, od.Initialise(Model, "wrong"));
            Assert.Equal(0, od.Initialise(Model, "stand-in"));
        }

        [Fact]
        public void DetectObjectsFindsBlobs()
        {
            var od = new ANSOD(2, AppContext.BaseDirectory);
            // An L of 12 pixels in a 4 x 4 box, bright, and a dim 3 x 2 rectangle
            var data = Pixels(10, 12, 3, new[] { 2, 1, 4, 2, 255 }, new[] { 2, 3, 2, 2, 255 }, new[] { 8, 6, 3, 2, 150 });
            double[,] boxes = null;
            double[] scores = null, classes = null;
            var loadMessage = od.GetMessage();
            Assert.False(od.DetectObjects(data, 10, 12, ref boxes, ref scores, ref classes));
            Assert.NotEqual(loadMessage, od.GetMessage());

            Assert.Equal(0, od.Initialise(Model, "stand-in"));
            Assert.True(od.DetectObjects(data, 10, 12, ref boxes, ref scores, ref classes));
            Assert.Equal(new double[,] { { 2, 1, 4, 4 }, { 8, 6, 3, 2 } }, boxes);
            Assert.Equal(new[] { 0.75, 1.0 }, scores);
            Assert.Equal(new double[] { 1, 0 }, classes);
        }
    }
}
