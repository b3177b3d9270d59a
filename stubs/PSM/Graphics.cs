// Stand-in for the PlayStation Mobile SDK's GPU (Sce.PlayStation.Core.Graphics). It renders nothing: it keeps
// what it is told and every DrawArrays call with its primitives and the vertex data it drew, so that a caller
// can read back what was drawn. Textures keep their RGBA pixels.
using System;
using System.Collections.Generic;

namespace Sce.PlayStation.Core.Graphics
{
	/// <summary>
	/// GraphicsContext keeps whatever its setters are given, and DrawArrays snapshots that state
	/// into a DrawCall together with each vertex stream's floats up to the furthest vertex its
	/// primitives reach, which DrawCall.Vertex then reads back.
	/// </summary>
	public enum PixelFormat { Rgba }
	public enum PixelBufferOption { None, Renderable }
	public enum TextureFilterMode { Nearest, Linear }
	public enum TextureWrapMode { ClampToEdge, Repeat }
	public enum VertexFormat { Float2 = 2, Float3 = 3, Float4 = 4 }
	public enum DrawMode { Lines, LineStrip, TriangleStrip, TriangleFan }
	public enum BlendFuncMode { Add, ReverseSubtract }
	public enum BlendFuncFactor { One, SrcAlpha, OneMinusSrcAlpha }

	public struct Primitive
	{
		public DrawMode Mode;
		public ushort First;
		public ushort Count;
	}

	public class Texture2D : IDisposable
	{
		public int Width { get; private set; }
		public int Height { get; private set; }
		/// <summary>RGBA, row by row.</summary>
		public byte[] Pixels { get; private set; }
		public TextureFilterMode Filter { get; private set; }
		public bool IsDisposed { get; private set; }

		public Texture2D(int width, int height, bool mipmap, PixelFormat format) : this(width, height, mipmap, format, PixelBufferOption.None)
		{
		}

		/// <summary>
		/// Unlike the PSM SDK, this stub ignores mipmap, format and option and always keeps a
		/// single RGBA level.
		/// </summary>
		public Texture2D(int width, int height, bool mipmap, PixelFormat format, PixelBufferOption option)
		{
			Width = width;
			Height = height;
			Pixels = new byte[width * height * 4];
		}

		public void SetFilter(TextureFilterMode filter)
		{
			Filter = filter;
		}

		/// <summary>
		/// Wrap modes are dropped here, while the PSM SDK applies them when sampling.
		/// </summary>
		public void SetWrap(TextureWrapMode s, TextureWrapMode t)
		{
		}

		/// <summary>Writes RGBA pixels into the rectangle (x, y, width, height).</summary>
		public void SetPixels(int level, byte[] pixels, int x, int y, int width, int height)
		{
			for (int row = 0; row < height; row++)
				Array.Copy(pixels, row * width * 4, Pixels, ((y + row) * Width + x) * 4, width * 4);
		}

		public void Dispose()
		{
			IsDisposed = true;
		}
	}

	public class FrameBuffer : IDisposable
	{
		public Texture2D ColorTarget { get; private set; }

		public void SetColorTarget(Texture2D texture, int level)
		{
			ColorTarget = texture;
		}

		public void SetDepthTarget(Texture2D texture)
		{
		}

		public void Dispose()
		{
		}
	}

	public class VertexBuffer : IDisposable
	{
		internal readonly float[][] streams;
		internal readonly int[] sizes;

		public VertexBuffer(int vertexCount, params VertexFormat[] formats)
		{
			streams = new float[formats.Length][];
			sizes = new int[formats.Length];
			for (int i = 0; i < formats.Length; i++) {
				sizes[i] = (int)formats[i];
				streams[i] = new float[vertexCount * sizes[i]];
			}
		}

		/// <summary>Copies the vertices into the buffer, as an upload to the GPU does.</summary>
		public void SetVertices(int stream, float[] vertices)
		{
			Array.Copy(vertices, streams[stream], Math.Min(vertices.Length, streams[stream].Length));
		}

		public void Dispose()
		{
		}
	}

	public class ShaderProgram : IDisposable
	{
		public byte[] Code { get; private set; }
		public Dictionary<int, string> Attributes = new Dictionary<int, string>();
		public Dictionary<int, string> Uniforms = new Dictionary<int, string>();
		public Dictionary<int, Matrix4> UniformValues = new Dictionary<int, Matrix4>();

		public ShaderProgram(byte[] code)
		{
			Code = code;
		}

		public void SetAttributeBinding(int index, string name)
		{
			Attributes[index] = name;
		}

		public void SetUniformBinding(int index, string name)
		{
			Uniforms[index] = name;
		}

		public void SetUniformValue(int index, ref Matrix4 value)
		{
			UniformValues[index] = value;
		}

		public void Dispose()
		{
		}
	}

	/// <summary>One DrawArrays call, with the state and the vertex data it drew.</summary>
	public class DrawCall
	{
		public Primitive[] Primitives;
		public Texture2D Texture;
		public FrameBuffer FrameBuffer;
		public Matrix4 Transform;
		public BlendFuncMode BlendMode;
		public BlendFuncFactor BlendSrc;
		public BlendFuncFactor BlendDst;
		public float LineWidth;
		public int[] Scissor;
		public int[] Viewport;
		internal float[][] streams;
		internal int[] sizes;

		/// <summary>The components of vertex <paramref name="index"/> in a stream (0 position, 1 texture coordinate, 2 colour).</summary>
		public float[] Vertex(int stream, int index)
		{
			float[] v = new float[sizes[stream]];
			Array.Copy(streams[stream], index * v.Length, v, 0, v.Length);
			return v;
		}
	}

	public class GraphicsContext
	{
		public readonly List<DrawCall> DrawCalls = new List<DrawCall>();
		public int[] Scissor = new int[4];
		public int[] Viewport = new int[4];
		public float LineWidth = 1;
		public FrameBuffer FrameBuffer;
		public BlendFuncMode BlendMode = BlendFuncMode.Add;
		public BlendFuncFactor BlendSrc = BlendFuncFactor.SrcAlpha;
		public BlendFuncFactor BlendDst = BlendFuncFactor.OneMinusSrcAlpha;
		public ShaderProgram ShaderProgram;
		public VertexBuffer VertexBuffer;
		public Texture2D Texture;

		public void SetScissor(int x, int y, int width, int height)
		{
			Scissor = new int[] { x, y, width, height };
		}

		public void SetViewport(int x, int y, int width, int height)
		{
			Viewport = new int[] { x, y, width, height };
		}

		public void SetLineWidth(float width)
		{
			LineWidth = width;
		}

		public void SetFrameBuffer(FrameBuffer buffer)
		{
			FrameBuffer = buffer;
		}

		public void SetBlendFunc(BlendFuncMode mode, BlendFuncFactor src, BlendFuncFactor dst)
		{
			BlendMode = mode;
			BlendSrc = src;
			BlendDst = dst;
		}

		public void SetShaderProgram(ShaderProgram program)
		{
			ShaderProgram = program;
		}

		/// <summary>
		/// The slot index is ignored, so only the last buffer bound counts, unlike the PSM SDK's
		/// binding per slot.
		/// </summary>
		public void SetVertexBuffer(int index, VertexBuffer buffer)
		{
			VertexBuffer = buffer;
		}

		/// <summary>
		/// As with vertex buffers, the texture unit index is ignored.
		/// </summary>
		public void SetTexture(int index, Texture2D texture)
		{
			Texture = texture;
		}

		public void DrawArrays(Primitive[] primitives, int first, int count)
		{
			DrawCall call = new DrawCall {
				Primitives = new Primitive[count], Texture = Texture, FrameBuffer = FrameBuffer,
				BlendMode = BlendMode, BlendSrc = BlendSrc, BlendDst = BlendDst, LineWidth = LineWidth,
				Scissor = Scissor, Viewport = Viewport, sizes = VertexBuffer.sizes,
				streams = new float[VertexBuffer.streams.Length][] };
			Array.Copy(primitives, first, call.Primitives, 0, count);
			if (ShaderProgram != null && ShaderProgram.UniformValues.ContainsKey(0))
				call.Transform = ShaderProgram.UniformValues[0];
			int end = 0;
			foreach (Primitive p in call.Primitives)
				end = Math.Max(end, p.First + p.Count);
			for (int s = 0; s < call.streams.Length; s++) {
				call.streams[s] = new float[end * call.sizes[s]];
				Array.Copy(VertexBuffer.streams[s], call.streams[s], call.streams[s].Length);
			}
			DrawCalls.Add(call);
		}
	}
}
