using System;
using Newtonsoft.Json;
using Xunit;

namespace ALBELOR.AV.Metadata.Tests
{
    public class IMUDataTests
    {
        [Fact]
        public void ReadsSamplesAndRejectsVectorsThatAreNotThreeNumbers()
        {
            var samples = JsonConvert.DeserializeObject<IMUData[]>(
                "[{\"timestamp_ms\":1.5,\"gyro\":[1,2,3],\"accl\":[3,4,0],\"magn\":null}]")!;

            Assert.Equal(1.5, samples[0].timestamp_ms);
            Assert.Equal(new IMUVector { X = 1, Y = 2, Z = 3 }, samples[0].gyro);
            Assert.Null(samples[0].magn);
            Assert.Equal(5, samples[0].accl!.Value.Magnitude);
            var asObject = Assert.Throws<Exception>(() => JsonConvert.DeserializeObject<IMUData>("{\"gyro\":{\"X\":1,\"Y\":2,\"Z\":3}}"));
            Assert.Equal("can only read imuvector as array", asObject.Message);
            var wrongCount = Assert.Throws<Exception>(() => JsonConvert.DeserializeObject<IMUData>("{\"gyro\":[1,2,3,4]}"));
            Assert.Equal("end array expected", wrongCount.Message);
        }

        [Fact]
        public void WritesVectorsAsArraysThatReadBack()
        {
            var json = JsonConvert.SerializeObject(new IMUData { timestamp_ms = 2, gyro = new IMUVector { X = 1, Y = 2, Z = 3 } });

            Assert.Contains("\"gyro\":[1.0,2.0,3.0]", json);
            Assert.Contains("\"magn\":null", json);
            var sample = JsonConvert.DeserializeObject<IMUData>(json);
            Assert.Equal(2, sample.timestamp_ms);
            Assert.Equal(new IMUVector { X = 1, Y = 2, Z = 3 }, sample.gyro);
            Assert.Null(sample.magn);
        }

        [Fact]
        public void MagnitudeIsKeptOutOfJson()
        {
            Assert.Equal("{\"X\":3.0,\"Y\":4.0,\"Z\":0.0}", JsonConvert.SerializeObject(new IMUVector { X = 3, Y = 4 }));
        }
    }
}
