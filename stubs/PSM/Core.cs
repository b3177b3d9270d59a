// Stand-in for the PlayStation Mobile SDK (Sce.PlayStation.Core): the math types that iGraphics uses,
// computing for real. Matrices are column-major as in PSM: Mcr is column c, row r, translation in M41..M43.
using System;

namespace Sce.PlayStation.Core
{
	public struct Rectangle
	{
		public float X;
		public float Y;
		public float Width;
		public float Height;

		/// <summary>The whole texture, (0, 0, 1, 1).</summary>
		public static readonly Rectangle Identity = new Rectangle(0, 0, 1, 1);

		public Rectangle(float x, float y, float width, float height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}
	}

	public struct Vector3
	{
		public float X;
		public float Y;
		public float Z;

		public static readonly Vector3 Zero = new Vector3(0, 0, 0);

		public Vector3(float x, float y, float z)
		{
			X = x;
			Y = y;
			Z = z;
		}
	}

	public struct Vector4
	{
		public float R;
		public float G;
		public float B;
		public float A;

		public static readonly Vector4 Zero = new Vector4(0, 0, 0, 0);

		public Vector4(float r, float g, float b, float a)
		{
			R = r;
			G = g;
			B = b;
			A = a;
		}
	}

	public struct Matrix4
	{
		public float M11, M12, M13, M14;
		public float M21, M22, M23, M24;
		public float M31, M32, M33, M34;
		public float M41, M42, M43, M44;

		public static readonly Matrix4 Identity = FromArray(new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

		public static Matrix4 Ortho(float left, float right, float bottom, float top, float near, float far)
		{
			Matrix4 m = Identity;
			m.M11 = 2 / (right - left);
			m.M22 = 2 / (top - bottom);
			m.M33 = -2 / (far - near);
			m.M41 = -(right + left) / (right - left);
			m.M42 = -(top + bottom) / (top - bottom);
			m.M43 = -(far + near) / (far - near);
			return m;
		}

		public static Matrix4 Translation(Vector3 v)
		{
			Matrix4 m = Identity;
			m.M41 = v.X;
			m.M42 = v.Y;
			m.M43 = v.Z;
			return m;
		}

		public static Matrix4 operator *(Matrix4 a, Matrix4 b)
		{
			float[] x = a.ToArray(), y = b.ToArray(), r = new float[16];
			for (int c = 0; c < 4; c++)
				for (int row = 0; row < 4; row++)
					for (int k = 0; k < 4; k++)
						r[c * 4 + row] += x[k * 4 + row] * y[c * 4 + k];
			return FromArray(r);
		}

		public Vector3 TransformPoint(Vector3 v)
		{
			return new Vector3(M11 * v.X + M21 * v.Y + M31 * v.Z + M41,
							   M12 * v.X + M22 * v.Y + M32 * v.Z + M42,
							   M13 * v.X + M23 * v.Y + M33 * v.Z + M43);
		}

		private float[] ToArray()
		{
			return new float[] { M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44 };
		}

		private static Matrix4 FromArray(float[] a)
		{
			return new Matrix4 {
				M11 = a[0], M12 = a[1], M13 = a[2], M14 = a[3],
				M21 = a[4], M22 = a[5], M23 = a[6], M24 = a[7],
				M31 = a[8], M32 = a[9], M33 = a[10], M34 = a[11],
				M41 = a[12], M42 = a[13], M43 = a[14], M44 = a[15] };
		}
	}
}
