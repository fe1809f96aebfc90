// Stand-in for the ANSODS engine, a GPU detector that cannot be had here: it loads a zipped model
// of class names and detects each blob of pixels brighter than 127 (see the README).
using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using SkiaSharp;

namespace DRAVEZA
{
    public class ODHUB
    {
        private int _engineType;
        private string[] _classes;
        private bool _yolo;

        public ODHUB(int engineType)
        {
            _engineType = engineType;
        }

        public int DynamicInitialise(string modelFile, string modelZipPassword)
        {
            try
            {
                using (var zip = new ZipFile(modelFile))
                {
                    zip.Password = modelZipPassword;
                    var entry = zip.GetEntry("classes.names");
                    if (entry == null)
                    {
                        return -1;
                    }
                    using (var reader = new StreamReader(zip.GetInputStream(entry)))
                    {
                        _classes = reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    }
                    _yolo = zip.GetEntry("yolo.cfg") != null;
                    return 0;
                }
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public void UpdateLabelMap(string[] labelMap)
        {
            if (labelMap.Length == 0)
            {
                throw new ArgumentException("The label map is empty.");
            }
            _classes = labelMap;
        }

        public string GetLicenseInformation()
        {
            return "No licence: stand-in engine, type " + _engineType;
        }

        public string[] GetLicenseContentInformation()
        {
            return new[] { GetLicenseInformation() };
        }

        public bool IsYoloEngine()
        {
            return _classes != null && _yolo;
        }

        public void Dispose()
        {
            _classes = null;
        }

        public object[] DynamicDetectObjects(byte[] data, int row, int col)
        {
            return Detect(data, row, col);
        }

        public object[] DynamicDetectLVObjects(byte[] data, int row, int col)
        {
            return Detect(data, row, col);
        }

        public object[] DynamicDetectJpegStreamObjects(byte[] data, int row, int col)
        {
            return Detect(SKBitmap.Decode(data));
        }

        public object[] DynamicDetectObjectsFromImage(string inputImagePath)
        {
            return Detect(SKBitmap.Decode(inputImagePath));
        }

        public void DetectObjectsFromImageToImage(string inputImagePath, string outputImagePath, double minScore)
        {
            using (var bitmap = SKBitmap.Decode(inputImagePath))
            {
                var results = Detect(bitmap);
                var boxes = (double[,])results[0];
                var scores = (double[])results[1];
                using (var canvas = new SKCanvas(bitmap))
                using (var paint = new SKPaint { Color = SKColors.Red, Style = SKPaintStyle.Stroke, StrokeWidth = 1 })
                {
                    for (int i = 0; i < scores.Length; i++)
                    {
                        if (scores[i] >= minScore)
                        {
                            // Half a pixel in, on the box's outer pixels
                            canvas.DrawRect((float)boxes[i, 0] + 0.5f, (float)boxes[i, 1] + 0.5f,
                                (float)boxes[i, 2] - 1, (float)boxes[i, 3] - 1, paint);
                        }
                    }
                }
                var format = outputImagePath.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                    ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg;
                using (var stream = File.Create(outputImagePath))
                {
                    bitmap.Encode(stream, format, 90);
                }
            }
        }

        private object[] Detect(SKBitmap bitmap)
        {
            return Detect(bitmap.Bytes, bitmap.Height, bitmap.Width);
        }

        private object[] Detect(byte[] data, int row, int col)
        {
            if (_classes == null)
            {
                throw new InvalidOperationException("No model is loaded.");
            }
            int size = data.Length / (row * col);
            int used = Math.Min(size, 3);
            var brightness = new double[row * col];
            for (int p = 0; p < brightness.Length; p++)
            {
                for (int k = 0; k < used; k++)
                {
                    brightness[p] += data[p * size + k];
                }
                brightness[p] /= used;
            }
            var seen = new bool[brightness.Length];
            var stack = new Stack<int>();
            var boxes = new List<double>();
            var scores = new List<double>();
            var classes = new List<double>();
            for (int start = 0; start < brightness.Length; start++)
            {
                if (seen[start] || brightness[start] <= 127)
                {
                    continue;
                }
                seen[start] = true;
                stack.Push(start);
                int left = col, top = row, right = 0, bottom = 0, count = 0;
                double sum = 0;
                while (stack.Count > 0)
                {
                    int p = stack.Pop(), x = p % col, y = p / col;
                    count++;
                    sum += brightness[p];
                    left = Math.Min(left, x);
                    top = Math.Min(top, y);
                    right = Math.Max(right, x);
                    bottom = Math.Max(bottom, y);
                    foreach (int q in new[] { p - col, p + col, x > 0 ? p - 1 : -1, x < col - 1 ? p + 1 : -1 })
                    {
                        if (q >= 0 && q < brightness.Length && !seen[q] && brightness[q] > 127)
                        {
                            seen[q] = true;
                            stack.Push(q);
                        }
                    }
                }
                int width = right - left + 1, height = bottom - top + 1;
                boxes.AddRange(new double[] { left, top, width, height });
                scores.Add((double)count / (width * height));
                int band = (int)((sum / count - 128) * _classes.Length / 128);
                classes.Add(Math.Max(0, Math.Min(_classes.Length - 1, band)));
            }
            var result = new double[scores.Count, 4];
            Buffer.BlockCopy(boxes.ToArray(), 0, result, 0, boxes.Count * sizeof(double));
            return new object[] { result, scores.ToArray(), classes.ToArray() };
        }
    }
}
