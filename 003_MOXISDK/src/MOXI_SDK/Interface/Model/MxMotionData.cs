/*
 * Stores a w-first quaternion and provides static inverse, product, normalization and slerp
 * methods that write into a result object the caller supplies. Each method reads all its inputs
 * before calling SetData, so result may be the same object as an input.
 */
using System;

namespace MoxiSdk.Model
{
    /// <summary>
    /// A sensor's orientation as a quaternion (w, x, y, z); a new one is the identity
    /// </summary>
    public class MxMotionData
    {
        public float w = 1f;
        public float x;
        public float y;
        public float z;

        public MxMotionData()
        {
        }

        public MxMotionData(float w, float x, float y, float z)
        {
            SetData(w, x, y, z);
        }

        public static MxMotionData identity { get { return new MxMotionData(); } }

        public void SetData(float w, float x, float y, float z)
        {
            this.w = w;
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override bool Equals(object obj)
        {
            var o = obj as MxMotionData;
            // The comparison is exact, so values that differ only by float rounding are unequal.
            return o != null && o.w == w && o.x == x && o.y == y && o.z == z;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(w, x, y, z);
        }

        public static void Inverse(MxMotionData a, ref MxMotionData result)
        {
            // Divides the conjugate by the squared norm: for (2, 0, 0, 0), n = 4 gives (0.5, 0, 0,
            // 0). A zero quaternion yields the identity.
            float n = a.w * a.w + a.x * a.x + a.y * a.y + a.z * a.z;
            if (n <= 0f)
            {
                result.SetData(1f, 0f, 0f, 0f);
                return;
            }
            result.SetData(a.w / n, -a.x / n, -a.y / n, -a.z / n);
        }

        public static void Multi(MxMotionData a, MxMotionData b, ref MxMotionData result)
        {
            // Hamilton product a × b: when the result rotates a vector, b's rotation is applied
            // first.
            result.SetData(
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z,
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x);
        }

        public static void NormalizeQuaternion(MxMotionData a, ref MxMotionData result)
        {
            float m = (float)Math.Sqrt(a.w * a.w + a.x * a.x + a.y * a.y + a.z * a.z);
            if (m <= 0f)
            {
                result.SetData(1f, 0f, 0f, 0f);
                return;
            }
            result.SetData(a.w / m, a.x / m, a.y / m, a.z / m);
        }

        public static void Slerp(MxMotionData a, MxMotionData b, float t, ref MxMotionData result)
        {
            float bw = b.w, bx = b.x, by = b.y, bz = b.z;
            float cos = a.w * bw + a.x * bx + a.y * by + a.z * bz;
            // A negative dot product means b lies on the far hemisphere, and negating it takes the
            // shorter arc.
            if (cos < 0f)
            {
                cos = -cos; bw = -bw; bx = -bx; by = -by; bz = -bz;
            }
            float ka, kb;
            // For nearly parallel inputs the code would divide by a sine near zero, so it uses
            // plain linear weights, and the normalization below restores unit length.
            if (cos > 0.9995f)
            {
                ka = 1f - t;
                kb = t;
            }
            else
            {
                // For example, a = identity, b = (0.7071, 0.7071, 0, 0) and t = 0.5 give theta =
                // π/4 and ka = kb = 0.5412, so the result is (0.9239, 0.3827, 0, 0): half of the
                // 90° turn about x.
                float theta = (float)Math.Acos(cos);
                float sin = (float)Math.Sin(theta);
                ka = (float)Math.Sin((1f - t) * theta) / sin;
                kb = (float)Math.Sin(t * theta) / sin;
            }
            result.SetData(ka * a.w + kb * bw, ka * a.x + kb * bx, ka * a.y + kb * by, ka * a.z + kb * bz);
            NormalizeQuaternion(result, ref result);
        }

        public override string ToString()
        {
            return string.Format("({0}, {1}, {2}, {3})", w, x, y, z);
        }
    }
}
