// Stand-in for the finger-vein sensor SDK (Itworks.Idworks): only the members Connect Finger calls.
// The connected sensors are the comma-separated IDs in IDWORKS_SENSORS; the finger on the sensor is
// the image file named by IDWORKS_FINGER (no file: no finger). A template is the SHA-256 of its bytes.
namespace Itworks.Idworks
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Threading;

    public enum SensorTypes { IDWORK_IDI_SENSORTYPE_VT }

    public enum IslResultTypes { IDWISL_RESULT_OK, IDWISL_RESULT_INVALID_PARAM_VALUES, IDWISL_RESULT_VALUE_OUT_OF_RANGE }

    public enum IdiResultTypes
    {
        IDWIDI_RESULT_OK, IDWIDI_RESULT_INVALID_PARAM_VALUES, IDWIDI_RESULT_INVALID_PARAM_SIZE, IDWIDI_RESULT_VALUE_OUT_OF_RANGE,
        IDWIDI_RESULT_NOT_ENOUGH_MEMORY, IDWIDI_RESULT_NONE_OPENED, IDWIDI_RESULT_CONDITION_MISS_MATCH,
        IDWIDI_RESULT_CALLING_SEQUENCE_ERROR, IDWIDI_RESULT_INVALID_HANDLE_VALUE
    }

    public enum FpeResultTypes
    {
        IDWFPE_RESULT_OK, IDWFPE_RESULT_FAIL, IDWFPE_RESULT_INVALID_PARAM_VALUES, IDWFPE_RESULT_INVALID_PARAM_SIZE,
        IDWFPE_RESULT_VALUE_OUT_OF_RANGE, IDWFPE_RESULT_NONE_OPENED
    }

    public class FingerprintInfo
    {
        public int Tag;
        public int FingerIndex;
        public int IndexingValue;
        public byte[] FingerData;
    }

    public class IdentMessage
    {
        public IslWrapper.DeviceInfo SensorInfo;
        public int MsgID;
        public string Tag;
        public int QualityScore;
    }

    public class IdentEventArgs : EventArgs
    {
        public IdentMessage IdentMessage;
    }

    public class ImageCaptureEventArgs : EventArgs
    {
        public Image FingerImage;
    }

    // The finger now on the sensor: the file's bytes, image, template and quality, or null.
    internal class Finger
    {
        public long Stamp;
        public Image Image;
        public byte[] Template;
        public int Quality;

        public static Finger Read()
        {
            string path = Environment.GetEnvironmentVariable("IDWORKS_FINGER");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }
            try
            {
                Finger finger = new Finger();
                finger.Stamp = File.GetLastWriteTimeUtc(path).Ticks;
                byte[] bytes = File.ReadAllBytes(path);
                Bitmap image = new Bitmap(new MemoryStream(bytes));
                finger.Image = image;
                finger.Template = SHA256.Create().ComputeHash(bytes);
                // Quality: the spread of the grey levels (0..100), sampled on a grid.
                List<double> grey = new List<double>();
                for (int y = 0; y < image.Height; y += Math.Max(1, image.Height / 32))
                {
                    for (int x = 0; x < image.Width; x += Math.Max(1, image.Width / 32))
                    {
                        grey.Add(image.GetPixel(x, y).GetBrightness());
                    }
                }
                double mean = grey.Average();
                finger.Quality = (int)Math.Min(100, 200 * Math.Sqrt(grey.Sum(g => (g - mean) * (g - mean)) / grey.Count));
                return finger;
            }
            catch (Exception)
            {
                return null; // being written, or not an image: no finger yet
            }
        }
    }

    public static class IslWrapper
    {
        public class DeviceInfo
        {
            public string SensorID;
        }

        internal static string[] Sensors()
        {
            return (Environment.GetEnvironmentVariable("IDWORKS_SENSORS") ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
        }

        public static void InitializeIslLibrary() { }

        public static void DeInitializeIslLibrary() { }

        public static IslResultTypes GetIslState()
        {
            return IslResultTypes.IDWISL_RESULT_OK;
        }

        public static IslResultTypes GetNumberOfConnectedDevices(ref int numbers)
        {
            numbers = Sensors().Length;
            return IslResultTypes.IDWISL_RESULT_OK;
        }

        public static IslResultTypes GetConnectedDeviceInfo(ref DeviceInfo[] deviceInfo, int numbers)
        {
            string[] sensors = Sensors();
            if (numbers < 0 || numbers > sensors.Length)
            {
                return IslResultTypes.IDWISL_RESULT_VALUE_OUT_OF_RANGE;
            }
            deviceInfo = sensors.Take(numbers).Select(s => new DeviceInfo { SensorID = s }).ToArray();
            return IslResultTypes.IDWISL_RESULT_OK;
        }
    }

    public static class IdiWrapper
    {
        public delegate void IdentReceiveDataEventHandler(IdentEventArgs e);
        public delegate void ImageCaptureEventHandler(ImageCaptureEventArgs e);

        private static readonly object sync = new object();
        private static bool initialized;
        private static uint lastContext;
        private static readonly HashSet<uint> contexts = new HashSet<uint>();
        private static readonly List<FingerprintInfo> templates = new List<FingerprintInfo>();
        private static IdentReceiveDataEventHandler identHandler;
        private static ImageCaptureEventHandler captureHandler;
        private static Timer watch;

        public static void InitializeIdiLibrary()
        {
            initialized = true;
        }

        public static void DeInitializeIdiLibrary()
        {
            initialized = false;
        }

        public static IdiResultTypes IdiInit(ref uint context)
        {
            if (!initialized)
            {
                return IdiResultTypes.IDWIDI_RESULT_NONE_OPENED;
            }
            context = ++lastContext;
            contexts.Add(context);
            return IdiResultTypes.IDWIDI_RESULT_OK;
        }

        public static IdiResultTypes IdiTerminate(uint context)
        {
            IdiResultTypes result = StopIdentify(context, null);
            contexts.Remove(context);
            return result;
        }

        private static IdiResultTypes Check(uint context, string sensor)
        {
            if (!initialized || !contexts.Contains(context))
            {
                return IdiResultTypes.IDWIDI_RESULT_NONE_OPENED;
            }
            return sensor == null || IslWrapper.Sensors().Contains(sensor) ? IdiResultTypes.IDWIDI_RESULT_OK : IdiResultTypes.IDWIDI_RESULT_INVALID_PARAM_VALUES;
        }

        public static IdiResultTypes SetPreviewFinger(uint context, SensorTypes type, string sensor, string name, string userId)
        {
            return Check(context, sensor);
        }

        public static IdiResultTypes ResetPreviewFinger(uint context, SensorTypes type, string sensor)
        {
            return Check(context, sensor);
        }

        public static IdiResultTypes SetIdiEventHandler(IdentReceiveDataEventHandler handler)
        {
            identHandler = handler;
            return IdiResultTypes.IDWIDI_RESULT_OK;
        }

        public static IdiResultTypes SetIdiCaptureEventHandler(ImageCaptureEventHandler handler)
        {
            captureHandler = handler;
            return IdiResultTypes.IDWIDI_RESULT_OK;
        }

        public static IdiResultTypes RegisterTemplate(uint context, FingerprintInfo info)
        {
            IdiResultTypes result = Check(context, null);
            if (result == IdiResultTypes.IDWIDI_RESULT_OK)
            {
                lock (sync)
                {
                    templates.Add(info);
                }
            }
            return result;
        }

        public static IdiResultTypes DeleteAllTemplates(uint context)
        {
            IdiResultTypes result = Check(context, null);
            if (result == IdiResultTypes.IDWIDI_RESULT_OK)
            {
                lock (sync)
                {
                    templates.Clear();
                }
            }
            return result;
        }

        // Captures each new finger (the file written again) and posts its image and identification
        // to the synchronization context of the caller, so that the handlers run on its UI thread.
        public static IdiResultTypes StartIdentify(uint context, string sensor)
        {
            IdiResultTypes result = Check(context, sensor);
            if (result != IdiResultTypes.IDWIDI_RESULT_OK)
            {
                return result;
            }
            StopIdentify(context, null);
            SynchronizationContext ui = SynchronizationContext.Current ?? new SynchronizationContext();
            long last = 0;
            watch = new Timer(delegate
            {
                Finger finger = Finger.Read();
                if (finger == null || finger.Stamp == last)
                {
                    return;
                }
                last = finger.Stamp;
                IdentMessage message = new IdentMessage { SensorInfo = new IslWrapper.DeviceInfo { SensorID = sensor }, MsgID = 1, QualityScore = finger.Quality };
                lock (sync)
                {
                    FingerprintInfo match = templates.FirstOrDefault(t => t.FingerData != null && t.FingerData.SequenceEqual(finger.Template));
                    if (match != null)
                    {
                        message.MsgID = 0;
                        message.Tag = match.Tag.ToString();
                    }
                }
                ImageCaptureEventHandler capture = captureHandler;
                IdentReceiveDataEventHandler ident = identHandler;
                ui.Post(delegate
                {
                    if (capture != null)
                    {
                        capture(new ImageCaptureEventArgs { FingerImage = finger.Image });
                    }
                    if (ident != null)
                    {
                        ident(new IdentEventArgs { IdentMessage = message });
                    }
                }, null);
            }, null, 0, 100);
            return result;
        }

        public static IdiResultTypes StopIdentify(uint context, string sensor)
        {
            if (watch != null)
            {
                watch.Dispose();
                watch = null;
            }
            return Check(context, sensor);
        }
    }

    public static class FpeWrapper
    {
        private static bool initialized;
        private static uint lastDevice;
        private static readonly Dictionary<uint, Finger> devices = new Dictionary<uint, Finger>();

        public static FpeResultTypes FpInitialize()
        {
            initialized = true;
            return FpeResultTypes.IDWFPE_RESULT_OK;
        }

        public static FpeResultTypes FpTerminate()
        {
            initialized = false;
            devices.Clear();
            return FpeResultTypes.IDWFPE_RESULT_OK;
        }

        public static FpeResultTypes FpOpenDevice(ref uint device)
        {
            if (!initialized)
            {
                return FpeResultTypes.IDWFPE_RESULT_NONE_OPENED;
            }
            device = ++lastDevice;
            devices[device] = null;
            return FpeResultTypes.IDWFPE_RESULT_OK;
        }

        public static FpeResultTypes FpCloseDevice(uint device)
        {
            return devices.Remove(device) ? FpeResultTypes.IDWFPE_RESULT_OK : FpeResultTypes.IDWFPE_RESULT_NONE_OPENED;
        }

        public static int FpGetMaxTemplateSize()
        {
            return 1024;
        }

        public static FpeResultTypes FpBeginEnrollment(uint device, SensorTypes type, string sensor, string name, string userId)
        {
            if (!devices.ContainsKey(device))
            {
                return FpeResultTypes.IDWFPE_RESULT_NONE_OPENED;
            }
            if (!IslWrapper.Sensors().Contains(sensor))
            {
                return FpeResultTypes.IDWFPE_RESULT_INVALID_PARAM_VALUES;
            }
            devices[device] = Finger.Read();
            return devices[device] == null ? FpeResultTypes.IDWFPE_RESULT_FAIL : FpeResultTypes.IDWFPE_RESULT_OK;
        }

        public static FpeResultTypes FpGetEnrolledTemplate(uint device, int fingerIndex, byte[] template, int maxSize, ref uint templateSize, ref int qualityScore)
        {
            Finger finger;
            if (!devices.TryGetValue(device, out finger))
            {
                return FpeResultTypes.IDWFPE_RESULT_NONE_OPENED;
            }
            if (finger == null)
            {
                return FpeResultTypes.IDWFPE_RESULT_FAIL;
            }
            if (maxSize < finger.Template.Length || template.Length < finger.Template.Length)
            {
                return FpeResultTypes.IDWFPE_RESULT_INVALID_PARAM_SIZE;
            }
            finger.Template.CopyTo(template, 0);
            templateSize = (uint)finger.Template.Length;
            qualityScore = finger.Quality;
            return FpeResultTypes.IDWFPE_RESULT_OK;
        }
    }
}
