/*
 * Exercises ANSOD with an engine loaded from the test binaries folder and the model.zip beside it,
 * checking load status and messages, password handling, label maps, licence text and the detection
 * calls. Detection inputs are synthetic: Pixels paints filled rectangles into raw buffers, and
 * Picture encodes the 32 x 24 two-box buffer so that the file and stream paths can be checked
 * against the same PictureBoxes.
 */
using System;
using System.IO;
using SkiaSharp;
using Xunit;

namespace DRAVEZA.Tests
{
    public class ANSODTests
    {
        private static readonly string Model = Path.Combine(AppContext.BaseDirectory, "model.zip");
        private static readonly double[,] PictureBoxes = { { 2, 2, 10, 8 }, { 16, 12, 12, 9 } };
        private static readonly byte[] PicturePixels = Pixels(24, 32, 4, new[] { 2, 2, 10, 8, 255 }, new[] { 16, 12, 12, 9, 255 });
        /// <summary>
        /// xUnit builds a new class instance for each test, so these start null every time; they
        /// serve only as ref targets for the detection calls.
        /// </summary>
        private double[,] _boxes;
        private double[] _scores;
        private double[] _classes;

        // Each rectangle is { x, y, width, height, value }
        private static byte[] Pixels(int rows, int cols, int size, params int[][] rectangles)
        {
            // Bytes outside every rectangle stay zero, and a later rectangle overwrites an earlier
            // one where they overlap; all size bytes of a pixel get the same value.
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

        // PicturePixels, 32 x 24 with two bright boxes, encoded
        private static byte[] Picture(SKEncodedImageFormat format)
        {
            // Bgra8888 matches the four bytes per pixel of PicturePixels, and Opaque keeps the
            // zero alpha bytes of the background from making it transparent.
            var info = new SKImageInfo(32, 24, SKColorType.Bgra8888, SKAlphaType.Opaque);
            using (var image = SKImage.FromPixelCopy(info, PicturePixels))
            {
                return image.Encode(format, 90).ToArray();
            }
        }

        private static string PictureFile()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            File.WriteAllBytes(path, Picture(SKEncodedImageFormat.Png));
            return path;
        }

        private static ANSOD Loaded()
        {
            var od = new ANSOD(2, AppContext.BaseDirectory);
            // Asserting here makes a failed load fail the calling test before any detection runs.
            Assert.Equal(0, od.Initialise(Model, "stand-in"));
            return od;
        }

        [Fact]
        public void LoadFromFolderWithoutEngineFails()
        {
            var od = new ANSOD(2, Path.Combine(AppContext.BaseDirectory, "no-engine"));
            Assert.Equal(-1, od.GetStatus());
            Assert.Contains("ANSODS.dll", od.GetMessage());
            // With no engine loaded, Initialise gives -3, unlike the -1 for a wrong password in
            // InitialiseChecksPassword.
            Assert.Equal(-3, od.Initialise(Model, "stand-in"));
            // A failed detection leaves the failed load showing
            Assert.False(od.DetectObjects(new byte[12], 2, 2, ref _boxes, ref _scores, ref _classes));
            Assert.False(od.DetectLVObjects(new byte[16], 2, 2, ref _boxes, ref _scores, ref _classes));
            Assert.False(od.DetectJpegStreamObjects(new byte[12], 2, 2, ref _boxes, ref _scores, ref _classes));
            Assert.Equal(-1, od.GetStatus());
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
            // A wrong password leaves the instance usable: the next call with the right one
            // succeeds.
            Assert.Equal(-1, od.Initialise(Model, "wrong"));
            Assert.Equal(0, od.Initialise(Model, "stand-in"));
        }

        [Fact]
        public void UpdateLabelMapChangesClasses()
        {
            var od = Loaded();
            var loadMessage = od.GetMessage();
            od.UpdateLabelMap(new[] { "a", "b", "c", "d" });
            // The empty map must change the message, yet the classes asserted below still fit the
            // four labels.
            od.UpdateLabelMap(new string[0]);
            Assert.NotEqual(loadMessage, od.GetMessage());
            var data = Pixels(6, 8, 3, new[] { 0, 0, 2, 2, 170 }, new[] { 4, 3, 2, 2, 255 });
            Assert.True(od.DetectObjects(data, 6, 8, ref _boxes, ref _scores, ref _classes));
            // The expected classes fit four labels banded by mean brightness above 128: (170 -
            // 128) x 4 / 128 = 1.3 gives 1, and (255 - 128) x 4 / 128 = 3.97 gives 3.
            Assert.Equal(new double[] { 1, 3 }, _classes);
        }

        [Fact]
        public void LicenceInformationReportsNoLicence()
        {
            var od = new ANSOD(2, AppContext.BaseDirectory);
            Assert.Contains("No licence", od.GetLicenseInformation());
            Assert.Contains("No licence", od.GetLicenseContentInformation()[0]);
        }

        [Fact]
        public void IsYoloEngineOnceModelLoaded()
        {
            var od = new ANSOD(2, AppContext.BaseDirectory);
            Assert.False(od.IsYoloEngine());
            Assert.Equal(0, od.Initialise(Model, "stand-in"));
            Assert.True(od.IsYoloEngine());
        }

        [Fact]
        public void DetectObjectsFromImageWritesBoxedImage()
        {
            var output = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            Assert.True(Loaded().DetectObjectsFromImage(PictureFile(), output));
            using (var bitmap = SKBitmap.Decode(output))
            {
                // (16, 12) is the top-left corner of the second white box, so red there shows its
                // outline was drawn on the box's outer pixels.
                Assert.Equal(SKColors.Red, bitmap.GetPixel(16, 12));
            }
        }

        [Fact]
        public void DetectObjectsFromImageIntoArrays()
        {
            Assert.True(Loaded().DetectObjectsFromImage(PictureFile(), ref _boxes, ref _scores, ref _classes));
            // The boxes read back from the PNG must equal the painted rectangles exactly, listed
            // top to bottom.
            Assert.Equal(PictureBoxes, _boxes);
        }

        [Fact]
        public void DetectObjectsFindsBlobs()
        {
            var od = new ANSOD(2, AppContext.BaseDirectory);
            // An L of 12 pixels in a 4 x 4 box, bright, and a dim 3 x 2 rectangle
            var data = Pixels(10, 12, 3, new[] { 2, 1, 4, 2, 255 }, new[] { 2, 3, 2, 2, 255 }, new[] { 8, 6, 3, 2, 150 });
            var loadMessage = od.GetMessage();
            // Without Initialise the call fails and changes the message.
            Assert.False(od.DetectObjects(data, 10, 12, ref _boxes, ref _scores, ref _classes));
            Assert.NotEqual(loadMessage, od.GetMessage());

            Assert.Equal(0, od.Initialise(Model, "stand-in"));
            Assert.True(od.DetectObjects(data, 10, 12, ref _boxes, ref _scores, ref _classes));
            // Boxes come in the order their first pixel is met scanning rows from the top: the L
            // starts on row 1, the dim block on row 6.
            Assert.Equal(new double[,] { { 2, 1, 4, 4 }, { 8, 6, 3, 2 } }, _boxes);
            // Scores fit blob pixels over box area: 12 / 16 = 0.75 for the L and 6 / 6 = 1.0 for
            // the full rectangle.
            Assert.Equal(new[] { 0.75, 1.0 }, _scores);
            // The bright L lands in a higher class than the block of value 150.
            Assert.Equal(new double[] { 1, 0 }, _classes);
        }

        [Fact]
        public void DetectLVObjectsOnFourBytePixels()
        {
            Assert.True(Loaded().DetectLVObjects(PicturePixels, 24, 32, ref _boxes, ref _scores, ref _classes));
            Assert.Equal(PictureBoxes, _boxes);
        }

        [Fact]
        public void DetectJpegStreamObjectsDecodes()
        {
            var jpeg = Picture(SKEncodedImageFormat.Jpeg);
            // The row and column counts are passed alongside the encoded bytes, and exact boxes
            // are expected even though JPEG encoding is lossy.
            Assert.True(Loaded().DetectJpegStreamObjects(jpeg, 24, 32, ref _boxes, ref _scores, ref _classes));
            Assert.Equal(PictureBoxes, _boxes);
        }

        [Fact]
        public void DisposeUnloadsModel()
        {
            var od = Loaded();
            od.Dispose();
            // After Dispose a detection returns false rather than throwing.
            Assert.False(od.DetectObjects(new byte[12], 2, 2, ref _boxes, ref _scores, ref _classes));
        }
    }
}
