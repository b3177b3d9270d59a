/*
 * Defines the base image type that callers create through static factories, each of which builds
 * an ImageForPSM, together with a GIF cleanup helper. The base holds only id, hash, a usage count
 * and a pending-dispose flag, and its virtual members return placeholder values that the subclass
 * overrides.
 */
using System;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Imaging;

namespace iGraphics
{
	
	public class Image : IDisposable
	{
		internal int id;
		internal int count;
		internal string hash;
		internal bool dispose;

		public static Image CreateImage(Context ctx, int id, byte[] bytes, string hash)
		{		
			return new ImageForPSM(ctx, id, bytes, hash);
		}

		public static Image CreateImage(Context ctx, int id, int width, int height, int color, string hash)
		{
			return new ImageForPSM(ctx, id, width, height, color, hash);
		}

		public static Image CreateCharImage(Context ctx, int id, Font font, char c, string hash)
		{
			return new ImageForPSM(ctx, id, font, c, hash);
		}

		public static Image CreateTextImage(Context ctx, int id, Font font, string text, string hash)
		{
			return new ImageForPSM(ctx, id, font, text, hash);
		}

		/// <summary>
		/// For arrays starting with GIF87a or GIF89a, zeroes in place every byte after the last
		/// ';'; if there is no ';', the whole array is zeroed. The array needs at least six bytes.
		/// </summary>
		public static void CleanGifImage(byte[] bytes)
		{
			if (bytes[0] == 'G' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == '8' && bytes[5] == 'a')
			{
				if (bytes[4] == '7' || bytes[4] == '9')
				{
					for (int j = bytes.Length - 1; j >= 0; j--)
					{
						if (bytes[j] == ';')
						{
							return;
						}
						bytes[j] = 0;
					}
				}
			}
		}

		internal Image() {
		}

		internal Image(Context ctx, int id, byte[] bytes, string hash)
		{
			this.id = id;
			this.hash = hash;
		}

		internal Image(Context ctx, int id, int width, int height, int color, string hash)
		{
			this.id = id;
			this.count = 0;
			this.hash = hash;
			this.dispose = false;
		}

		internal Image(Context ctx, int id, Font font, char c, string hash)
		{
			this.id = id;
			this.count = 0;
			this.hash = hash;
			this.dispose = false;
		}

		internal Image(Context ctx, int id, Font font, string text, string hash)
		{
			this.id = id;
			this.count = 0;
			this.hash = hash;
			this.dispose = false;
		}

		/// <summary>
		/// Always sets the flag, but calls Dispose(bool) only when count is zero.
		/// </summary>
		public void Dispose()
		{
			this.dispose = true;
			if (this.count == 0)
			{
				this.Dispose(this.dispose);
			}
		}

		virtual public void Dispose(bool disposing)
		{
		}

		virtual public void SetPixels(Context ctx)
		{
		}

		/// <summary>
		/// Placeholders: -1 as the ID, a 16 by 16 size and the identity UV rectangle.
		/// </summary>
		virtual public int ID
		{
			get{ return -1; }
		}

		virtual public Rectangle UV
		{
			get{ return Sce.PlayStation.Core.Rectangle.Identity; }
		}
		virtual public int Width
		{
			get{ return 16; }
		}
		virtual public int Height
		{
			get{ return 16; }
		}
		public string Hash
		{
			get{ return hash; }
		}
	}
}
