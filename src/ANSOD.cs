/*
 * Wraps an object detection engine that is loaded at run time from an assembly, and forwards each
 * call through reflection to one instance of a type from that assembly. The constructor loads the
 * assembly, creates the instance and records a status and message. Every other method looks up an
 * engine method by name on the stored type and invokes it on that instance. The detection methods
 * unpack the engine's object array into boxes, scores and classes passed by ref, return false on
 * failure and keep the exception text for GetMessage. Construction must succeed before other
 * calls, because type and ObjectInstance stay null otherwise.
 */
using System;
using System.IO;
using System.Reflection;

namespace DRAVEZA
{
    public class ANSOD
    {
        /// <summary>
        /// Set only by the constructor. Both stay null if loading fails, so later calls throw: the
        /// try-guarded ones report the failure, the others pass the exception to the caller.
        /// </summary>
        object ObjectInstance;
        Type type;
        /// <summary>
        /// Gates the console trace lines in UpdateLabelMap, GetLicenseInformation and IsYoloEngine.
        /// </summary>
        private bool _debug;
        private int _engineType;
        /// <summary>
        /// 0 after a successful load, -1 after a failed one. Later calls never change it.
        /// </summary>
        private int _status;
        /// <summary>
        /// Holds the load message or the latest caught exception message. A later successful call
        /// never clears it.
        /// </summary>
        private string _message;


        /// <summary>
        /// EngineType is passed as the only constructor argument of DRAVEZA.ODHUB, loaded from
        /// ANSODS.dll under EnginePath. If that type is missing, GetType returns null,
        /// CreateInstance throws, and the catch sets status -1.
        /// </summary>
        public ANSOD(int EngineType = 2, string EnginePath = @"C:\ProgramData\mt5P9nTe5vG\Engine\CUDA11")
        {
            _engineType = EngineType;
            try
            {
                object[] arguments = { _engineType };
                var engineFile = Path.Combine(EnginePath, "ANSODS.dll");
                type = Assembly.LoadFrom(engineFile).GetType("DRAVEZA.ODHUB");
                ObjectInstance = Activator.CreateInstance(type, arguments);
                _status = 0; // Successful
                _message = "Successful loading engine: " + engineFile;
            }
            catch (Exception e)
            {
                _message = e.Message;
                _status = -1; // Failed
                Console.WriteLine("ANSOD:ANSOD, failed to load object detection engine. " + e.Message);
            }
        }
        /// <summary>
        /// Returns whatever int DynamicInitialise returns, or -3 if the lookup or call throws.
        /// Errors thrown inside the engine reach here wrapped in TargetInvocationException, so
        /// _message gets the wrapper's text, not the engine's.
        /// </summary>
        public int Initialise(string modelFile, string modelZipPassword)
        {
            try
            {
                object[] arguments = { modelFile, modelZipPassword };
                return (int)type.GetMethod("DynamicInitialise").Invoke(ObjectInstance, arguments);
            }
            catch (Exception e)
            {
                _message = e.Message;
                return -3; // Error
            }
        }
        /// <summary>
        /// Has no try block, so it throws if construction failed.
        /// </summary>
        public void Dispose()
        {
            type.GetMethod("Dispose").Invoke(ObjectInstance, null);
        }
        /// <summary>
        /// The finaliser is empty, so the engine's Dispose runs only when Dispose is called.
        /// </summary>
        ~ANSOD()
        {

        }
        public int GetStatus()
        {
            return _status;
        }

        public string GetMessage()
        {
            return _message;
        }

        /// <summary>
        /// Failures are logged and stored in _message, but the caller gets no return value to
        /// check.
        /// </summary>
        public void UpdateLabelMap(string[] labelMap)
        {
            try
            {
                object[] arguments = { labelMap };
                type.GetMethod("UpdateLabelMap").Invoke(ObjectInstance, arguments);
                if (_debug)
                {
                    Console.WriteLine("UpdateLabelMap:ANSOD, update label map");
                }
            }
            catch (Exception e)
            {
                _message = e.Message;
                Console.WriteLine("UpdateLabelMap:ANSOD, failed to update label map. " + e.Message);
            }
        }

        /// <summary>
        /// Has no try block: lookup or engine exceptions go straight to the caller, unlike in the
        /// detection methods.
        /// </summary>
        public string GetLicenseInformation()
        {
            // Get the method information using the method info class
            MethodInfo method = type.GetMethod("GetLicenseInformation");
            if (_debug)
            {
                Console.WriteLine("GetLicenseInformation:ANSOD, get license information");
            }
            // Invoke the method
            return (string)method.Invoke(ObjectInstance, null);
        }

        /// <summary>
        /// The engine's return value is unboxed to bool, so a non-bool result throws
        /// InvalidCastException to the caller.
        /// </summary>
        public bool IsYoloEngine()
        {
            // Get the method information using the method info class
            MethodInfo method = type.GetMethod("IsYoloEngine");
            if (_debug)
            {
                Console.WriteLine("IsYoloEngine:ANSOD, check yolo engine");
            }
            // Invoke the method
            return (bool)method.Invoke(ObjectInstance, null);
        }
        /// <summary>
        /// Has no try block either, and casts the engine result straight to string[].
        /// </summary>
        public string[] GetLicenseContentInformation()

        {
            return (string[])type.GetMethod("GetLicenseContentInformation").Invoke(ObjectInstance, null);
        }
        /// <summary>
        /// The engine's return value is discarded. True only means the invocation did not throw.
        /// </summary>
        public bool DetectObjectsFromImage(string inputImagePath, string outputImagePath, double minScore = 0.5)
        {
            try
            {
                object[] arguments = { inputImagePath, outputImagePath, minScore };
                type.GetMethod("DetectObjectsFromImageToImage").Invoke(ObjectInstance, arguments);
                return true;
            }
            catch (Exception e)
            {
                _message = e.Message;
                return false;
            }
        }
        /// <summary>
        /// Expects an object array with at least three items: [0] a 2D box array, [1] scores, [2]
        /// classes. The refs are assigned in order, so if the scores cast fails, boundingBoxes has
        /// already been replaced before false is returned.
        /// </summary>
        public bool DetectObjectsFromImage(string inputImagePath,
            ref double[,] boundingBoxes,
            ref double[] predScores,
            ref double[] predClasses)
        {
            try
            {
                object[] arguments = { inputImagePath };
                object[] results = (object[])type.GetMethod("DynamicDetectObjectsFromImage")
                    .Invoke(ObjectInstance, arguments);
                boundingBoxes = (double[,])results[0];
                predScores = (double[])results[1];
                predClasses = (double[])results[2];

                return true;
            }
            catch (Exception e)
            {
                _message = e.Message;
                Console.WriteLine("DetectObjectsFromImage:ANSOD, failed to perform detection. " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Row and Col go to DynamicDetectObjects as given. Nothing here checks them against the
        /// ByteData length.
        /// </summary>
        public bool DetectObjects(byte[] ByteData,
            int Row,
            int Col,
            ref double[,] boundingBoxes,
            ref double[] predScores,
            ref double[] predClasses)
        {
            try
            {
                object[] arguments = { ByteData, Row, Col };
                object[] results = (object[])type.GetMethod("DynamicDetectObjects")
                    .Invoke(ObjectInstance, arguments);
                boundingBoxes = (double[,])results[0];
                predScores = (double[])results[1];
                predClasses = (double[])results[2];
                return true;
            }
            catch (Exception e)
            {
                _message = e.Message;
                Console.WriteLine("DetectObjects:ANSOD, failed to perform detection. " + e.Message);
                return false;
            }
        }



        /// <summary>
        /// Same unpacking and failure handling as DetectObjects, but calls DynamicDetectLVObjects.
        /// </summary>
        public bool DetectLVObjects(byte[] ByteData,
             int Row,
             int Col,
             ref double[,] boundingBoxes,
             ref double[] predScores,
             ref double[] predClasses)
        {
            try
            {
                object[] arguments = { ByteData, Row, Col };
                object[] results = (object[])type.GetMethod("DynamicDetectLVObjects")
                    .Invoke(ObjectInstance, arguments);
                boundingBoxes = (double[,])results[0];
                predScores = (double[])results[1];
                predClasses = (double[])results[2];
                return true;
            }
            catch (Exception e)
            {
                _message = e.Message;
                Console.WriteLine("DetectLVObjects:ANSOD, failed to perform detection. " + e.Message);
                return false;
            }

        }
        /// <summary>
        /// Same pattern again, forwarding the bytes and dimensions to
        /// DynamicDetectJpegStreamObjects.
        /// </summary>
        public bool DetectJpegStreamObjects(byte[] ByteData,
     int Row,
     int Col,
     ref double[,] boundingBoxes,
     ref double[] predScores,
     ref double[] predClasses)
        {
            try
            {
                object[] arguments = { ByteData, Row, Col };
                object[] results = (object[])type.GetMethod("DynamicDetectJpegStreamObjects")
                    .Invoke(ObjectInstance, arguments);
                boundingBoxes = (double[,])results[0];
                predScores = (double[])results[1];
                predClasses = (double[])results[2];
                return true;
            }
            catch (Exception e)
            {
                _message = e.Message;
                Console.WriteLine("DetectObjects:ANSOD, failed to perform detection. " + e.Message);
                return false;
            }

        }

    }
}
