// Stand-in for UnityEngine (engine): Matrix4x4 (column vectors, real maths: TRS, product, inverse).
using System;

namespace UnityEngine
{
    public struct Matrix4x4
    {
        // m{row}{column}
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;

        public Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3)
        {
            m00 = column0.x; m10 = column0.y; m20 = column0.z; m30 = column0.w;
            m01 = column1.x; m11 = column1.y; m21 = column1.z; m31 = column1.w;
            m02 = column2.x; m12 = column2.y; m22 = column2.z; m32 = column2.w;
            m03 = column3.x; m13 = column3.y; m23 = column3.z; m33 = column3.w;
        }

        public float this[int row, int column]
        {
            get => this[row + column * 4];
            set => this[row + column * 4] = value;
        }
        public float this[int index]
        {
            get => index switch
            {
                0 => m00, 1 => m10, 2 => m20, 3 => m30, 4 => m01, 5 => m11, 6 => m21, 7 => m31,
                8 => m02, 9 => m12, 10 => m22, 11 => m32, 12 => m03, 13 => m13, 14 => m23, 15 => m33,
                _ => throw new IndexOutOfRangeException("Invalid matrix index!"),
            };
            set
            {
                switch (index)
                {
                    case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
                    case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
                    case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
                    case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
        }

        public static Matrix4x4 identity => new(new Vector4(1, 0, 0, 0), new Vector4(0, 1, 0, 0), new Vector4(0, 0, 1, 0), new Vector4(0, 0, 0, 1));
        public static Matrix4x4 zero => default;

        public Vector4 GetColumn(int i) => new(this[0, i], this[1, i], this[2, i], this[3, i]);
        public Vector4 GetRow(int i) => new(this[i, 0], this[i, 1], this[i, 2], this[i, 3]);

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            var x = q * Vector3.right * s.x; var y = q * Vector3.up * s.y; var z = q * Vector3.forward * s.z;
            return new Matrix4x4(new Vector4(x.x, x.y, x.z, 0f), new Vector4(y.x, y.y, y.z, 0f), new Vector4(z.x, z.y, z.z, 0f), new Vector4(pos.x, pos.y, pos.z, 1f));
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new Matrix4x4();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    float sum = 0f;
                    for (int k = 0; k < 4; k++) sum += a[i, k] * b[k, j];
                    r[i, j] = sum;
                }
            return r;
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => new(m00 * p.x + m01 * p.y + m02 * p.z + m03, m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);

        public Matrix4x4 inverse
        {
            get
            {
                // Gauss-Jordan elimination with partial pivoting.
                var a = new float[4, 8];
                for (int i = 0; i < 4; i++) { for (int j = 0; j < 4; j++) a[i, j] = this[i, j]; a[i, 4 + i] = 1f; }
                for (int c = 0; c < 4; c++)
                {
                    int p = c;
                    for (int r = c + 1; r < 4; r++) if (MathF.Abs(a[r, c]) > MathF.Abs(a[p, c])) p = r;
                    if (MathF.Abs(a[p, c]) < 1E-12f) return zero;
                    if (p != c) for (int j = 0; j < 8; j++) (a[p, j], a[c, j]) = (a[c, j], a[p, j]);
                    float d = a[c, c];
                    for (int j = 0; j < 8; j++) a[c, j] /= d;
                    for (int r = 0; r < 4; r++)
                    {
                        if (r == c) continue;
                        float f = a[r, c];
                        if (f == 0f) continue;
                        for (int j = 0; j < 8; j++) a[r, j] -= f * a[c, j];
                    }
                }
                var m = new Matrix4x4();
                for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) m[i, j] = a[i, 4 + j];
                return m;
            }
        }

        public Vector3 lossyScale
        {
            get
            {
                var x = (Vector3)GetColumn(0); var y = (Vector3)GetColumn(1); var z = (Vector3)GetColumn(2);
                float sx = x.magnitude, sy = y.magnitude, sz = z.magnitude;
                if (Vector3.Dot(Vector3.Cross(x, y), z) < 0f) sx = -sx;
                return new Vector3(sx, sy, sz);
            }
        }
        public Quaternion rotation
        {
            get
            {
                var f = (Vector3)GetColumn(2); var u = (Vector3)GetColumn(1);
                return Quaternion.LookRotation(f, u);
            }
        }

        /// <summary>
        /// Compares all sixteen floats exactly in this stub; Unity's operator compares columns as
        /// Vector4 values, which allows a small tolerance.
        /// </summary>
        public static bool operator ==(Matrix4x4 a, Matrix4x4 b) { for (int i = 0; i < 16; i++) if (a[i] != b[i]) return false; return true; }
        public static bool operator !=(Matrix4x4 a, Matrix4x4 b) => !(a == b);
        public override bool Equals(object? other) => other is Matrix4x4 m && this == m;
        public override int GetHashCode() => HashCode.Combine(GetColumn(0), GetColumn(1), GetColumn(2), GetColumn(3));
        /// <summary>
        /// Rows print through Vector4's own format here; Unity prints the sixteen values
        /// tab-separated with five decimals.
        /// </summary>
        public override string ToString() => $"{GetRow(0)}\n{GetRow(1)}\n{GetRow(2)}\n{GetRow(3)}";
    }
}
