// Stand-in for the PlayStation Mobile SDK's imaging (Sce.PlayStation.Core.Imaging). Images decode PNG, GIF and
// JPEG through StbImageSharp. Text drawing is the renderer's and is not rebuilt: a Font gives metrics and widths
// worked out from its size (half-width characters half as wide as full-width ones), and DrawText draws no glyphs.
using System;
using StbImageSharp;

namespace Sce.PlayStation.Core.Imaging
{
	public enum ImageMode { Rgba }
	public enum FontAlias { System }
	public enum FontStyle { Regular }

	public struct ImageSize
	{
		public int Width;
		public int Height;

		public ImageSize(int width, int height)
		{
			Width = width;
			Height = height;
		}
	}

	public struct ImageColor
	{
		public int R, G, B, A;

		public ImageColor(int r, int g, int b, int a)
		{
			R = r;
			G = g;
			B = b;
			A = a;
		}
	}

	public struct ImagePosition
	{
		public int X, Y;

		public ImagePosition(int x, int y)
		{
			X = x;
			Y = y;
		}
	}

	public class Image : IDisposable
	{
		private byte[] encoded;
		private byte[] pixels;

		public ImageSize Size { get; private set; }

		/// <summary>An image of encoded bytes (PNG, GIF or JPEG); Decode reads them.</summary>
		public Image(byte[] bytes)
		{
			encoded = bytes;
		}

		/// <summary>A blank image of one colour.</summary>
		public Image(ImageMode mode, ImageSize size, ImageColor color)
		{
			Size = size;
			pixels = new byte[size.Width * size.Height * 4];
			for (int i = 0; i < pixels.Length; i += 4) {
				pixels[i] = (byte)color.R;
				pixels[i + 1] = (byte)color.G;
				pixels[i + 2] = (byte)color.B;
				pixels[i + 3] = (byte)color.A;
			}
		}

		public void Decode()
		{
			ImageResult result = ImageResult.FromMemory(encoded, ColorComponents.RedGreenBlueAlpha);
			Size = new ImageSize(result.Width, result.Height);
			pixels = result.Data;
		}

		/// <summary>Copies the RGBA pixels into <paramref name="buffer"/>.</summary>
		public void ReadBuffer(byte[] buffer)
		{
			Array.Copy(pixels, buffer, Math.Min(pixels.Length, buffer.Length));
		}

		public byte[] ToBuffer()
		{
			return (byte[])pixels.Clone();
		}

		public void DrawText(string text, ImageColor color, Font font, ImagePosition position)
		{
		}

		public void Dispose()
		{
			pixels = null;
		}
	}

	public struct FontMetrics
	{
		public int Ascent;
		public int Descent;
		public int Height;
	}

	public class Font : IDisposable
	{
		private readonly int size;

		public FontMetrics Metrics { get; private set; }

		public Font(FontAlias alias, int size, FontStyle style)
		{
			this.size = size;
			Metrics = new FontMetrics { Ascent = size - size / 5, Descent = size / 5, Height = size };
		}

		public int GetTextWidth(string text, int offset, int length)
		{
			int width = 0;
			for (int i = offset; i < offset + length; i++) {
				char c = text[i];
				bool half = c < 0x100 || (c >= '\uFF61' && c <= '\uFF9F');
				width += half ? (size + 1) / 2 : size;
			}
			return width;
		}

		public void Dispose()
		{
		}
	}
}
