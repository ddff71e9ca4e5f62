/*
 * Decodes one fixed-layout binary telemetry packet into a mutable object of orientation
 * quaternions, sensor vectors, six-value raw arrays and angle fields. TryParse checks the length
 * and header bytes before reading anything. It then reads every payload value as a little-endian
 * 32-bit float widened to double. A frame is rejected only when neither quaternion has a plausible
 * magnitude, and the game orientation stands in for an unusable absolute one.
 */
using System.IO;
using System.Windows.Media.Media3D;

namespace ZenraTix.Desktop
{
    internal sealed class TelemetryFrame
    {
        public int Sequence;
        public long SensorTimestampNs;
        public byte Flags;
        public Quaternion AbsoluteOrientation;
        public Quaternion GameOrientation;
        public Vector3D Gyro;
        /// <summary>
        /// These arrays are fixed at six entries, and ReadArray fills them by length, so this size
        /// is part of the packet layout.
        /// </summary>
        public readonly double[] GyroUncalibrated = new double[6];
        public Vector3D Accelerometer;
        public readonly double[] AccelerometerUncalibrated = new double[6];
        public Vector3D LinearAcceleration;
        public Vector3D Gravity;
        public Vector3D Magnetic;
        public readonly double[] MagneticUncalibrated = new double[6];
        public double Heading;
        public double Pitch;
        public double Roll;
        public double CalibrationYaw;
        public int MagneticAccuracy;
        public int OrientationAccuracy;
        /// <summary>
        /// TryParse never sets this field, so it stays 0 unless the caller assigns it.
        /// </summary>
        public long ReceivedStopwatchTicks;

        public bool Calibrated { get { return (Flags & 0x02) != 0; } }
        public bool MagneticReliable { get { return (Flags & 0x04) != 0; } }
        public bool UsbTransport { get { return (Flags & 0x08) != 0; } }

        public static bool TryParse(byte[] buffer, int length, out TelemetryFrame frame)
        {
            frame = null;
            // 208 is exactly what the reads consume: 20 header bytes (4 + 1 + 1 + 2 + 4 + 8), 32
            // for two quaternions, 60 for five vectors, 72 for three six-float arrays and 24 for
            // six trailing floats. Longer buffers pass, and the extra bytes are ignored.
            const int expected = 208;
            // The length test runs first and short-circuits, which guards the direct index reads
            // of the first five bytes.
            if (length < expected ||
                buffer[0] != 'T' || buffer[1] != 'R' || buffer[2] != 'K' || buffer[3] != '1' ||
                buffer[4] != 1)
            {
                return false;
            }
            try
            {
                var parsed = new TelemetryFrame();
                using (var reader = new BinaryReader(new MemoryStream(buffer, 0, length, false)))
                {
                    // The header bytes already checked above are skipped so that the reader's
                    // position lines up with the layout.
                    reader.ReadBytes(4);
                    reader.ReadByte();
                    parsed.Flags = reader.ReadByte();
                    reader.ReadUInt16();
                    parsed.Sequence = reader.ReadInt32();
                    parsed.SensorTimestampNs = reader.ReadInt64();
                    parsed.AbsoluteOrientation = ReadQuaternion(reader);
                    parsed.GameOrientation = ReadQuaternion(reader);
                    parsed.Gyro = ReadVector(reader);
                    ReadArray(reader, parsed.GyroUncalibrated);
                    parsed.Accelerometer = ReadVector(reader);
                    ReadArray(reader, parsed.AccelerometerUncalibrated);
                    parsed.LinearAcceleration = ReadVector(reader);
                    parsed.Gravity = ReadVector(reader);
                    parsed.Magnetic = ReadVector(reader);
                    ReadArray(reader, parsed.MagneticUncalibrated);
                    parsed.Heading = reader.ReadSingle();
                    parsed.Pitch = reader.ReadSingle();
                    parsed.Roll = reader.ReadSingle();
                    parsed.CalibrationYaw = reader.ReadSingle();
                    // The accuracy values arrive as floats, and the cast truncates them toward
                    // zero.
                    parsed.MagneticAccuracy = (int)reader.ReadSingle();
                    parsed.OrientationAccuracy = (int)reader.ReadSingle();
                }
                if (!IsValid(parsed.AbsoluteOrientation))
                {
                    if (IsValid(parsed.GameOrientation))
                    {
                        parsed.AbsoluteOrientation = parsed.GameOrientation;
                    }
                    else
                    {
                        return false;
                    }
                }
                frame = parsed;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static Quaternion ReadQuaternion(BinaryReader reader)
        {
            return new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        private static Vector3D ReadVector(BinaryReader reader)
        {
            return new Vector3D(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        private static void ReadArray(BinaryReader reader, double[] target)
        {
            for (int i = 0; i < target.Length; i++)
            {
                target[i] = reader.ReadSingle();
            }
        }

        /// <summary>
        /// This checks the squared length, so the bounds 0.25 and 2.0 correspond to magnitudes of
        /// 0.5 and about 1.414. A unit quaternion (1) passes, while a zero quaternion, or any with
        /// a NaN component, fails.
        /// </summary>
        private static bool IsValid(Quaternion value)
        {
            double length = value.X * value.X + value.Y * value.Y + value.Z * value.Z + value.W * value.W;
            return !double.IsNaN(length) && length > 0.25 && length < 2.0;
        }
    }
}
