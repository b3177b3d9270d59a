/*
 * Wraps the PlayStation Mobile system font behind a base Font whose methods return zero or null,
 * with FontForPSM supplying real metrics, width measurement and rendering text to a texture. Text
 * may carry inline tokens, by default $x<n> for a horizontal offset and $w<n> for a fixed width.
 * ScriptCheck strips them and returns their values, and both StringWidth and ImageForPSM's text
 * constructor call it before measuring.
 */
using System;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using System.Collections.Generic;

namespace iGraphics
{
	public class Font : IDisposable
	{
		/// <summary>
		/// The values are used as indexes into kBeginTokn and kEndTokn, so their order must match
		/// those arrays.
		/// </summary>
		public enum TScriptType {
			kOffsetX,
			kSizeX,
		};
		private static readonly string[] kBeginTokn = { "$x<", "$w<" };
		private static readonly string[] kEndTokn = { ">", ">" };

		public static Font CreateFont(int size)
		{
			return new FontForPSM(size);
		}

		public static void DisposeFont(Font font)
		{
			if ( font != null )
			{
				font.Dispose();
				font = null;
			}
		}

		internal Font() {
		}

		internal Font(int size) {
		}


		//-----------------------------------------------------
		// public

		public void Dispose()
		{
			Dispose(true);
		}
		
		protected virtual void Dispose(bool disposing)
		{
		}

		virtual public int GetAscent()
		{
			return 0;
		}
		
		virtual public int GetDescent()
		{
			return 0;
		}
		
		virtual public int GetHeight()
		{
			return 0;
		}

		virtual public int StringWidth(String s, int offset, int length)
		{
			return 0;
		}

		virtual public object CreateStringTexture(String text, float r, float g, float b, float a)
		{
			return null;
		}

		/// <summary>
		/// Replaces one type's token pair in the shared arrays, which affects parsing for every
		/// font from then on.
		/// </summary>
		public static void SetScriptString(TScriptType type, string begin, string end)
		{
			kBeginTokn[(int)type] = begin;
			kEndTokn[(int)type] = end;
		}

		/// <summary>
		/// Handles at most the first occurrence of each token type, the offset first and then the
		/// width in the already shortened text. For example, "$x&lt;4&gt;Hi" gives x 4 and returns
		/// "Hi". A value that is not an integer makes Int32.Parse throw, and absent tokens leave x
		/// and w at 0.
		/// </summary>
		internal static string ScriptCheck(string text, out int x, out int w)
		{
			x = 0;
			w = 0;
			if(text.Length > 0) 
			{
				for(int i = 0; i < kBeginTokn.Length; ++i)
				{
					int start = text.IndexOf(kBeginTokn[i]);
					// Searching from the begin token, or from 0 when it is missing, means any end
					// token found lies after it.
					int end = text.IndexOf(kEndTokn[i], Math.Max(start, 0));
					if(start >= 0 && end >= 0 && start < end)
					{
						string val = text.Substring(start + kBeginTokn[i].Length, end - (start + kBeginTokn[i].Length));
						text = text.Remove(start, end - start + 1);
						switch(i)
						{
						case (int)TScriptType.kOffsetX:
							x = Int32.Parse(val);
							break;
						case (int)TScriptType.kSizeX:
							w = Int32.Parse(val);
							break;
						}
					}
				}
			}
			return text;
		}
	}


	public class FontForPSM : Font
	{
		private Sce.PlayStation.Core.Imaging.Font font;

		internal FontForPSM() {
		}

		internal FontForPSM(int size) {
			font = new Sce.PlayStation.Core.Imaging.Font(Sce.PlayStation.Core.Imaging.FontAlias.System, size, Sce.PlayStation.Core.Imaging.FontStyle.Regular);
		}

		
		protected override void Dispose(bool disposing)
		{
			if ( this.font != null)
			{
				this.font.Dispose();
				this.font = null;
			}
		}

		override public int GetAscent()
		{
			return this.font.Metrics.Ascent;
		}
		
		override public int GetDescent()
		{
			return this.font.Metrics.Descent;
		}
		
		override public int GetHeight()
		{
			return this.font.Metrics.Height;
		}

		override public int StringWidth(String s, int offset, int length)
		{
			// A negative length means the whole string as passed in, tokens included, and it is
			// clamped to the stripped text below.
			if ( length < 0 ) length = s.Length;
			int x, w;
			s = Font.ScriptCheck(s, out x, out w);
			if ( offset + length > s.Length ) length = s.Length - offset;
			// A $w width is returned as is and ignores offset and length; otherwise the $x offset
			// is added to the measured width.
			if(w > 0) return w;
			return this.font.GetTextWidth(s, offset, length) + x;
		}

		override public object CreateStringTexture(String text, float r, float g, float b, float a)
		{
			int w = font.GetTextWidth(text, 0, text.Length);
			int h = font.Metrics.Height;
			// The width is capped at 2048 pixels, and the color components are scaled from 0..1 to
			// 0..255.
			w = Math.Min(w, 2048);
			Sce.PlayStation.Core.Imaging.Image img = new Sce.PlayStation.Core.Imaging.Image(
				Sce.PlayStation.Core.Imaging.ImageMode.Rgba, 
				new Sce.PlayStation.Core.Imaging.ImageSize(w, h), 
				new Sce.PlayStation.Core.Imaging.ImageColor(0, 0, 0, 0)
			);
			img.DrawText( 
				text,
				new Sce.PlayStation.Core.Imaging.ImageColor((int)(r * 255), (int)(g * 255), (int)(b * 255), (int)(a * 255)), 
				font,
				new Sce.PlayStation.Core.Imaging.ImagePosition(0, 0)
			);
			Texture2D tex = new Texture2D(w, h, false, PixelFormat.Rgba);
			tex.SetPixels(0, img.ToBuffer(), 0, 0, w, h);
			tex.SetFilter(TextureFilterMode.Nearest);
			tex.SetWrap(TextureWrapMode.ClampToEdge, TextureWrapMode.ClampToEdge);
			img.Dispose();
			return tex;
		}

		public Sce.PlayStation.Core.Imaging.Font PSFont
		{
			get { return font; }
		}
	}
}
