/*
 * Command-line demo that hands the native parser either standard input as a log (argument "-") or
 * a file path, prints each callback it receives, and then prints the parser's return value. IMU
 * callbacks carry a JSON array of samples, printed one per line with the gyro magnitude appended.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using static ALBELOR.AV.Metadata.Metaparse;

namespace ALBELOR.AV.Metadata.Example
{
    public static class Program
    {
        public static unsafe void Main(string[] args)
        {
            BufferCallback callback = (ptr, len, flag) =>
            {
                var text = Encoding.UTF8.GetString(ptr, len);
                Console.WriteLine(flag != ParseFlags.Imu ? $"{flag}: {text}" : string.Join("\n", JsonConvert.DeserializeObject<IMUData[]>(text)!
                    .Select(sample => $"{JsonConvert.SerializeObject(sample)} gyro magnitude {sample.gyro?.Magnitude}")));
            };
            var pointer = Marshal.GetFunctionPointerForDelegate(callback);
            var flags = ParseFlags.Imu | ParseFlags.Tags | ParseFlags.ImuBad;
            var buffer = args[0] == "-";
            var bytes = Encoding.UTF8.GetBytes(buffer ? Console.In.ReadToEnd() : args[0]);
            // Pinning keeps the byte array from moving while native code reads through the
            // pointer.
            fixed (byte* ptr = bytes)
            {
                Console.WriteLine(buffer ? parsebuffer(ptr, bytes.Length, pointer, flags) : parsefile(ptr, bytes.Length, pointer, flags));
            }
            // Native code holds only the function pointer, so this keeps the delegate reachable
            // until the parse call has returned.
            GC.KeepAlive(callback);
        }
    }
}
