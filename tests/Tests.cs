/*
 * Tests for the JSON mapping of IMU samples and for both native parse entry points. Parse makes
 * each call as the example program does and records every callback as "flag text", then appends
 * the return value, so assertions check one ordered list. The shared log includes a row with too
 * few columns, which exercises the ImuBad path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using Xunit;
using static ALBELOR.AV.Metadata.Metaparse;

namespace ALBELOR.AV.Metadata.Tests
{
    public class IMUDataTests
    {
        [Fact]
        public void ReadsSamplesAndRejectsBadVectors()
        {
            var samples = JsonConvert.DeserializeObject<IMUData[]>(
                "[{\"timestamp_ms\":1.5,\"gyro\":[1,2,3],\"accl\":[3,4,0],\"magn\":null}]")!;

            Assert.Equal(1.5, samples[0].timestamp_ms);
            Assert.Equal(new IMUVector { X = 1, Y = 2, Z = 3 }, samples[0].gyro);
            Assert.Null(samples[0].magn);
            // The magnitude of (3,4,0) is sqrt(9+16) = 5.
            Assert.Equal(5, samples[0].accl!.Value.Magnitude);
            // Vectors are read only from a JSON array: an object form throws, and a fourth element
            // throws because the array must end after three values.
            Assert.Equal("can only read imuvector as array", Assert.Throws<Exception>(() => JsonConvert.DeserializeObject<IMUData>("{\"gyro\":{\"X\":1}}")).Message);
            Assert.Equal("end array expected", Assert.Throws<Exception>(() => JsonConvert.DeserializeObject<IMUData>("{\"gyro\":[1,2,3,4]}")).Message);
        }

        [Fact]
        public void WritesVectorsAsArraysThatReadBack()
        {
            var gyro = new IMUVector { X = 1, Y = 2, Z = 3 };
            var json = JsonConvert.SerializeObject(new IMUData { gyro = gyro });

            // Components are written as doubles, and a null vector is written as null rather than
            // omitted.
            Assert.Contains("\"gyro\":[1.0,2.0,3.0]", json);
            Assert.Contains("\"magn\":null", json);
            var sample = JsonConvert.DeserializeObject<IMUData>(json);
            Assert.Equal(gyro, sample.gyro);
        }

        [Fact]
        public void MagnitudeIsKeptOutOfJson()
        {
            Assert.DoesNotContain("Magnitude", JsonConvert.SerializeObject(new IMUVector { X = 3, Y = 4 }));
        }
    }

    public class MetaparseTests
    {
        private const string Log = "GYROFLOW IMU LOG\ntscale,0.001\ngscale,0.5\nt,gx,gy,gz,ax,ay,az\n1000,2,4,6,1,2,3\n1500,1,2\n2000,0,0,2,3,4,0\n";

        private static unsafe List<string> Parse(string input, bool file)
        {
            var buffers = new List<string>();
            BufferCallback callback = (ptr, len, flag) => buffers.Add($"{flag} {Encoding.UTF8.GetString(ptr, len)}");
            var pointer = Marshal.GetFunctionPointerForDelegate(callback);
            var flags = ParseFlags.Imu | ParseFlags.Tags | ParseFlags.ImuBad;
            var bytes = Encoding.UTF8.GetBytes(input);
            fixed (byte* ptr = bytes)
            {
                // The return value is added after all callbacks, so it is always the last entry.
                buffers.Add($"{(file ? parsefile(ptr, bytes.Length, pointer, flags) : parsebuffer(ptr, bytes.Length, pointer, flags))}");
            }
            GC.KeepAlive(callback);
            return buffers;
        }

        [Fact]
        public void ParsesBufferAndRejectsOneThatIsNoLog()
        {
            var buffers = Parse(Log, false);

            // Callbacks arrive as bad rows first, then tags, then samples, and the return value 0
            // follows them.
            Assert.Equal("ImuBad 1500,1,2", buffers[0]);
            Assert.Equal("Tags {\"tscale\":\"0.001\",\"gscale\":\"0.5\"}", buffers[1]);
            // Substring(4) removes the "Imu " prefix added by Parse.
            var samples = JsonConvert.DeserializeObject<IMUData[]>(buffers[2].Substring(4))!;
            Assert.Equal(1000, samples[0].timestamp_ms);
            // Raw gyro 2,4,6 comes back as 1,2,3, half of each value, in line with gscale 0.5,
            // while the 2000 row's accelerometer values 3,4,0 are expected unchanged.
            Assert.Equal(new IMUVector { X = 1, Y = 2, Z = 3 }, samples[0].gyro);
            Assert.Equal(new IMUVector { X = 3, Y = 4, Z = 0 }, samples[1].accl);
            Assert.Null(samples[1].magn);
            Assert.Equal("0", buffers[3]);
            Assert.Equal(new[] { "Error not a GYROFLOW IMU LOG", "-1" }, Parse("t,1,2", false));
        }

        [Fact]
        public void ParsesFileByPathAndReportsOneThatCannotBeRead()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, Log);

            // Reading the file by path must give the same callbacks and result as parsing its
            // contents from memory.
            Assert.Equal(Parse(Log, false), Parse(path, true));
            File.Delete(path);
            // Once the file is deleted the read fails, which gives an Error callback and -1.
            Assert.Equal(new[] { "Error cannot read file", "-1" }, Parse(path, true));
        }
    }
}
