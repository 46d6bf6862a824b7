// Stand-in for Unity: UnityEngine.Matrix4x4 (translation/rotation/scale matrices as Transform uses them).
using System;

namespace UnityEngine
{
    public struct Matrix4x4
    {
        // Row-major storage: m[row, column].
        public float m00, m01, m02, m03;
        public float m10, m11, m12, m13;
        public float m20, m21, m22, m23;
        public float m30, m31, m32, m33;

        /// <summary>
        /// The indexer is internal here, unlike Unity, where Matrix4x4[row, column] is public.
        /// </summary>
        internal float this[int row, int column]
        {
            get
            {
                switch (row * 4 + column)
                {
                    case 0: return m00; case 1: return m01; case 2: return m02; case 3: return m03;
                    case 4: return m10; case 5: return m11; case 6: return m12; case 7: return m13;
                    case 8: return m20; case 9: return m21; case 10: return m22; case 11: return m23;
                    case 12: return m30; case 13: return m31; case 14: return m32; case 15: return m33;
                    default: throw new IndexOutOfRangeException("Invalid matrix index");
                }
            }
            set
            {
                switch (row * 4 + column)
                {
                    case 0: m00 = value; break; case 1: m01 = value; break; case 2: m02 = value; break; case 3: m03 = value; break;
                    case 4: m10 = value; break; case 5: m11 = value; break; case 6: m12 = value; break; case 7: m13 = value; break;
                    case 8: m20 = value; break; case 9: m21 = value; break; case 10: m22 = value; break; case 11: m23 = value; break;
                    case 12: m30 = value; break; case 13: m31 = value; break; case 14: m32 = value; break; case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException("Invalid matrix index");
                }
            }
        }

        /// <summary>
        /// TRS is internal in this stub, unlike Unity, where Matrix4x4.TRS is public.
        /// </summary>
        internal static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 c0 = q * new Vector3(s.x, 0f, 0f);
            Vector3 c1 = q * new Vector3(0f, s.y, 0f);
            Vector3 c2 = q * new Vector3(0f, 0f, s.z);
            return FromColumns(c0, c1, c2, pos);
        }

        /// <summary>Inverse of a translation/rotation/scale matrix.</summary>
        internal static Matrix4x4 InverseTRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Quaternion qi = Quaternion.Inverse(q);
            Vector3 inv = new Vector3(SafeInv(s.x), SafeInv(s.y), SafeInv(s.z));
            Vector3 c0 = Vector3.Scale(inv, qi * new Vector3(1f, 0f, 0f));
            Vector3 c1 = Vector3.Scale(inv, qi * new Vector3(0f, 1f, 0f));
            Vector3 c2 = Vector3.Scale(inv, qi * new Vector3(0f, 0f, 1f));
            Vector3 t = -Vector3.Scale(inv, qi * pos);
            return FromColumns(c0, c1, c2, t);
        }

        /// <summary>The affine matrix with those three basis columns and that translation.</summary>
        private static Matrix4x4 FromColumns(Vector3 c0, Vector3 c1, Vector3 c2, Vector3 t)
        {
            Matrix4x4 m = new Matrix4x4();
            m.m00 = c0.x; m.m10 = c0.y; m.m20 = c0.z;
            m.m01 = c1.x; m.m11 = c1.y; m.m21 = c1.z;
            m.m02 = c2.x; m.m12 = c2.y; m.m22 = c2.z;
            m.m03 = t.x; m.m13 = t.y; m.m23 = t.z;
            m.m33 = 1f;
            return m;
        }

        private static float SafeInv(float f) => Math.Abs(f) < 1E-12f ? 0f : 1f / f;

        public Vector4 GetColumn(int index)
        {
            return new Vector4(this[0, index], this[1, index], this[2, index], this[3, index]);
        }

        public Vector3 lossyScale
        {
            get
            {
                return new Vector3(
                    new Vector3(m00, m10, m20).magnitude,
                    new Vector3(m01, m11, m21).magnitude,
                    new Vector3(m02, m12, m22).magnitude);
            }
        }

        public Quaternion rotation
        {
            get
            {
                Vector3 r = new Vector3(m00, m10, m20).normalized;
                Vector3 u = new Vector3(m01, m11, m21).normalized;
                Vector3 f = new Vector3(m02, m12, m22).normalized;
                if (r.sqrMagnitude < 1E-12f || u.sqrMagnitude < 1E-12f || f.sqrMagnitude < 1E-12f) return Quaternion.identity;
                return Quaternion.FromBasis(r, u, f);
            }
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            Matrix4x4 m = new Matrix4x4();
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
                }
            }
            return m;
        }
    }
}
