/*
 * Builds an image's RGBA pixels in memory, four bytes per pixel, from encoded bytes, a solid
 * color, a single character or a tokenized string, and each constructor reserves a region of a
 * Context atlas texture for them. The pixels reach the GPU only when SetPixels is called, which
 * also fetches the atlas texture's framebuffer and drops the byte array. Dispose returns the
 * region to the atlas through the same Context.
 */
using System;
using Sce.PlayStation.Core; 
using Sce.PlayStation.Core.Graphics; 
using Sce.PlayStation.Core.Imaging;

namespace iGraphics
{
	public class ImageForPSM : Image
	{
		private Context m_ctx;
		private FrameBuffer framebuffer;
		private Texture2D texture;
		private Rectangle uv;
		private byte[] image;
		/// <summary>
		/// texIndex selects the atlas texture and uvIndex the reserved region inside it; both,
		/// together with uv, are passed back when the region is released.
		/// </summary>
		private int texIndex;
		private int uvIndex;
		private int width;
		private int height;

		internal ImageForPSM() {
		}

		internal ImageForPSM(Context ctx, int id, byte[] bytes,string hash) : base(ctx, id, bytes, hash)
		{
			m_ctx = ctx;
			Sce.PlayStation.Core.Imaging.Image img = new Sce.PlayStation.Core.Imaging.Image(bytes);
			img.Decode();
			this.width  = img.Size.Width;
			this.height = img.Size.Height;
			this.image  = new byte[this.width * this.height * 4];
			img.ReadBuffer(this.image);

			texIndex = ctx.AddAtlasTexture(out uv, this.width, this.height, out uvIndex, 0);
			
			img.Dispose();
		}

		internal ImageForPSM(Context ctx, int id, int w, int h, int color,string hash) : base(ctx, id, w, h, color,hash)
		{
			m_ctx = ctx;
			this.width  = w;
			this.height = h;
			this.image  = new byte[this.width * this.height * 4];
			// color is packed as ARGB: 0x80FF0000 gives alpha 128, red 255, green 0 and blue 0.
			byte r = (byte)((color >> 16) & 0xFF);
			byte g = (byte)((color >>  8) & 0xFF);
			byte b = (byte)((color >>  0) & 0xFF);
			byte a = (byte)((color >> 24) & 0xFF);
			for (int i = 0; i < this.image.Length; i += 4)
			{
				this.image[i]   = r;		//red
				this.image[i+1] = g;		//green
				this.image[i+2] = b;		//blue
				this.image[i+3] = a;		//alpha
			}
			
			texIndex = ctx.AddAtlasTexture(out uv, this.width, this.height, out uvIndex, 0);
		}

		internal ImageForPSM(Context ctx, int id, Font ifont, char c,string hash) : base(ctx, id, ifont, c, hash)
		{
			m_ctx = ctx;
			// The cast throws InvalidCastException for any Font that is not a FontForPSM.
			Sce.PlayStation.Core.Imaging.Font psPf = ((FontForPSM)ifont).PSFont;
			String charStr = c.ToString();
			this.width  = psPf.GetTextWidth(charStr, 0, charStr.Length);
			this.height = psPf.Metrics.Height;
			Sce.PlayStation.Core.Imaging.Image img = new Sce.PlayStation.Core.Imaging.Image(
				ImageMode.Rgba, 
				new ImageSize(this.width, this.height), 
				new ImageColor(0, 0, 0, 0)
			);
			// The glyph is drawn opaque white on a transparent background, in an image sized to
			// the character's width and the font height.
			img.DrawText( 
				charStr,
				new ImageColor(255, 255, 255, 255),
				psPf,
				new ImagePosition(0, 0)
			);
			this.image = new byte[this.width * this.height * 4];
			img.ReadBuffer(this.image);

			texIndex = ctx.AddAtlasTexture(out uv, this.width, this.height, out uvIndex, 0);
			
			img.Dispose();
		}
		
		internal ImageForPSM(Context ctx, int id, Font ifont, string text,string hash) : base(ctx, id, ifont, text, hash)
		{
			m_ctx = ctx;
			int offsetX;
			int sizeX;
			text = Font.ScriptCheck(text, out offsetX, out sizeX);
			Sce.PlayStation.Core.Imaging.Font psPf = ((FontForPSM)ifont).PSFont;
			// The width is the stripped text's width plus the $x offset, raised to the $w width if
			// that is larger. For example, "$x<4>$w<50>Hi" with "Hi" 20 pixels wide gives 24, then
			// 50, and the text is drawn starting at x 4.
			this.width = psPf.GetTextWidth(text, 0, text.Length) + offsetX;
			if (this.width < sizeX) this.width = sizeX;
			this.height = psPf.Metrics.Height;
			Sce.PlayStation.Core.Imaging.Image img = new Sce.PlayStation.Core.Imaging.Image(
				ImageMode.Rgba, 
				new ImageSize(this.width, this.height), 
				new ImageColor(0, 0, 0, 0)
			);
			img.DrawText( 
				text,
				new ImageColor(255, 255, 255, 255),
				psPf,
				new ImagePosition(offsetX, 0)
			);
			this.image = new byte[this.width * this.height * 4];
			img.ReadBuffer(this.image);

			texIndex = ctx.AddAtlasTexture(out uv, this.width, this.height, out uvIndex, 0);
			
			img.Dispose();
		}

		public override void Dispose(bool disposing)
		{
			// m_ctx is cleared afterwards, so a repeated Dispose does not release the region
			// again.
			m_ctx?.ReleaseAtlasTexture(uv, texIndex, uvIndex);
			if ( disposing )
			{
				this.texture = null;
				this.image = null;
			}
			m_ctx = null; 
		}

		override public void SetPixels(Context ctx)
		{
			if ( this.image != null)
			{
				texture = (Texture2D)ctx.SetAtlasTexturePixels(texIndex, this.image, uv);
				framebuffer = (FrameBuffer)ctx.GetFrameBuffer(texIndex);
				// Clearing the array makes later calls do nothing, so each image uploads only
				// once.
				this.image = null;
			}
		}

		override public int ID
		{
			get{ return texIndex; } 
		}

		override public Rectangle UV
		{
			get{ return this.uv; } 
		}
		override public int Width
		{
			get{ return this.width; } 
		}
		override public int Height
		{
			get{ return this.height; } 
		}
		public Texture2D Texture
		{
			get{ return this.texture; } 
		}
		public FrameBuffer Fbo
		{
			get{ return this.framebuffer; } 
		}

	}

}
