using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace ALBELOR.AV.Metadata
{
    public class Metaparse
    {
        /// <summary>
        /// Cdecl must match the native callback. The byte pointer stays valid only for the duration
        /// of the call, so copy the bytes out before returning.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate void BufferCallback(byte* ptr, int len, ParseFlags flag);

        [Flags]
        public enum ParseFlags : byte
        {
            /// <summary>
            /// Error is zero, so a HasFlag(Error) test is true for every value. Compare with
            /// equality instead.
            /// </summary>
            Error  = 0, /**< Error flag */
            Imu    = 1, /**< IMU (gyroscope, accelerometer, magnetometer) flag */
            Tags   = 2, /**< Text information key-value flag */
            ImuBad = 4  /**< IMU (gyroscope, accelerometer, magnetometer) bad block flag */
        }

        private const string LibName = "metaparse";

        [DllImport(LibName, EntryPoint = "parsebuffer", ExactSpelling = true)]
        internal static extern unsafe int parsebuffer(byte* buffer, int len, IntPtr cb, ParseFlags flags);
        [DllImport(LibName, EntryPoint = "parsefile", ExactSpelling = true)]
        internal static extern unsafe int parsefile(byte* pathPtr, int pathLen, IntPtr cb, ParseFlags flags);
    }

    /// <summary>
    /// IMUVector is a directional vector
    /// from the imu
    /// </summary>
    public struct IMUVector
    {
        public double X;
        
        public double Y;
        
        public double Z;

        /// <summary>
        /// Kept out of JSON because it is derived from X, Y and Z. For example, (3, 4, 0) gives 5.
        /// </summary>
        [JsonIgnore]
        public double Magnitude => 
            Math.Sqrt(X*X + Y*Y + Z*Z);
    }

    /// <summary>
    /// IMUVectorConverter converts the IMUVector to JSON array format instead of obj.
    /// The structure of the array is as follows:
    /// [x,y,z:double]
    /// </summary>
    public class IMUVectorConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            var vector = (IMUVector)value!;
            serializer.Serialize(writer, new[] { vector.X, vector.Y, vector.Z });
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            // A JSON null yields null, which is why the vector fields on IMUData are nullable.
            if(reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            if(reader.TokenType == JsonToken.StartArray)
            {
                // read X
                reader.Read();
                var x = Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture);

                // read Y
                reader.Read();
                var y = Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture);


                // read Z
                reader.Read();
                // Reads exactly three values, so the array must hold exactly three numbers in x,
                // y, z order. Any other count fails the end check or throws in Convert.
                var z = Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture);

                // read end
                reader.Read();

                // check end
                if (reader.TokenType != JsonToken.EndArray)
                {
                    throw new Exception("end array expected");
                }

                return new IMUVector()
                {
                    X = x,
                    Y = y,
                    Z = z
                };
            }
            
            // An object form such as {"X":1} is rejected, so data written as an object cannot be
            // read back through this converter.
            throw new Exception("can only read imuvector as array");
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(IMUVector);
        }
    }

    /// <summary>
    /// IMUData export to a json
    /// </summary>
    public struct IMUData
    {
        public double timestamp_ms;

        /// filtered gyro
        [JsonConverter(typeof(IMUVectorConverter))]
        public IMUVector? gyro;

        /// filtered accl
        [JsonConverter(typeof(IMUVectorConverter))]
        public IMUVector? accl;

        /// filtered magn
        [JsonConverter(typeof(IMUVectorConverter))]
        public IMUVector? magn;
    }
}
