/*
 * Loads a detection engine from the program's folder, initialises it with model.zip, prints four
 * box values, the score and the class for each detection in the image named by the first argument,
 * and then writes a boxed copy of that image to the second argument.
 */
using System;
using System.IO;
using DRAVEZA;

// Usage: dotnet run --project example -- IMAGE OUTPUT
class Program
{
    static void Main(string[] args)
    {
        var od = new ANSOD(2, AppContext.BaseDirectory);
        Console.WriteLine(od.GetMessage());
        int code = od.Initialise(Path.Combine(AppContext.BaseDirectory, "model.zip"), "stand-in");
        Console.WriteLine("Initialise: " + code + ", YOLO: " + od.IsYoloEngine());
        double[,] boxes = null;
        double[] scores = null, classes = null;
        if (od.DetectObjectsFromImage(args[0], ref boxes, ref scores, ref classes))
        {
            for (int i = 0; i < scores.Length; i++)
            {
                Console.WriteLine(boxes[i, 0] + " " + boxes[i, 1] + " " + boxes[i, 2] + " " + boxes[i, 3] + " "
                    + scores[i] + " " + classes[i]);
            }
        }
        od.DetectObjectsFromImage(args[0], args[1]);
        od.Dispose();
    }
}
