/*
 * Config holds the sizing and display settings that callers hand over, with defaults in the
 * parameterless constructor. AtlasTexture packs rectangular images into one renderable RGBA
 * texture and records where each went as a normalized UV rectangle. It tries a row-by-row cursor
 * first and falls back to a search over every stored rectangle. Figure.CreateFigure builds a
 * FigureForPSM, which parses a little-endian binary model of bones, vertices and materials,
 * validating each table against the buffer length. The figure then registers itself with the
 * Context, and callers keep only the returned index.
 */
using System;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;

namespace iGraphics{
	public class Config{
		public int vertexCount;
		public int primitiveCount;

		public int atrasTextureWidth;
		public int atrasTextureHeight;
		public int atrasTextureCount;

		public int textureEntryCount;
		public int drawImageCount;

		public int displayStyle;
		public double arcAccuracy;
		public bool isThreeD;
		public int intArrayCount;
		public int intArraySize;

		public int flashCount;
		
		public float vertexOffset;

		public const int kDisplayStyleVertical        = 0; //従来
		public const int kDisplayStyleHorizontalRight = 1; //横
		public const int kDisplayStyleHorizontalLeft  = 2; //横　高齢者向け

		public Config(){
			vertexCount         = 16384;
			primitiveCount      = 1024;
			atrasTextureWidth   = 2048;
			atrasTextureHeight  = 2048;
			atrasTextureCount   = 1;
			textureEntryCount   = 512;
			drawImageCount      = 1024;

			arcAccuracy         = 0.4f;
			displayStyle        = kDisplayStyleVertical;
			isThreeD            = false;
			intArrayCount       = 0;
			intArraySize        = 0;
			
			flashCount 			= 0;
			
			vertexOffset		= 0;
		}

		public Config(int _vertexCount, int _primitiveCount, int _atrasTextureWidth, int _atrasTextureHeight, int _atrasTextureCount,
																int _textureEntryCount , int _drawImageCount, float _arcAccuracy , int _displayStyle,
																bool _isThreeD, int _intArrayCount, int _intArraySize, int _flashCount , float _vertexOffset )
		{
			vertexCount = _vertexCount;
			primitiveCount = _primitiveCount;
			atrasTextureWidth = _atrasTextureWidth;
			atrasTextureHeight = _atrasTextureHeight;
			atrasTextureCount = _atrasTextureCount;
			textureEntryCount = _textureEntryCount;
			drawImageCount = _drawImageCount;
			arcAccuracy = _arcAccuracy;
			displayStyle = _displayStyle;
			isThreeD = _isThreeD;
			intArrayCount = _intArrayCount;
			intArraySize = _intArraySize;
			flashCount = _flashCount;
			vertexOffset = _vertexOffset;
		}
		/// <summary>
		/// One shared mutable instance, so changing a field on Config.Default changes it for every
		/// caller that reads Default.
		/// </summary>
		public static Config Default = new Config();

	}



	/// <summary>
	/// uvs holds normalized placements indexed by the slot handed out on add, uvCount is the next
	/// free slot, and area is the count of pixels not yet claimed.
	/// </summary>
	public class AtlasTexture{
		internal Texture2D texture;
		internal float dotx;
		internal float doty;
		internal FrameBuffer frameBuffer;
		internal Rectangle[] uvs;
		internal int uvCount;
		internal int area;

		#region InnerClass
		/// <summary>
		/// Row cursor for packing in pixels: x,y is the next free spot in the current row, w,h the
		/// room right of and below it, bottom the lowest edge placed in the row so far.
		/// </summary>
		internal class SearchLine{
			internal float x;
			internal float y;
			internal float w;
			internal float h;
			internal float bottom;
			internal float fullWidth;
			internal float fullHeight;

			public SearchLine( int width, int height ){
				x = 0;
				y = 0;
				w = width;
				h = height;
				bottom = 0;
				fullWidth = width;
				fullHeight = height;
			}
		}
		#endregion


		SearchLine line;
		internal AtlasTexture( int width, int height, int count ){
			System.GC.Collect();

			texture = new Texture2D( width, height, false, PixelFormat.Rgba, PixelBufferOption.Renderable );
			// Nearest filtering and edge clamping stop sampling from blending texels of
			// neighbouring packed images.
			texture.SetFilter( TextureFilterMode.Nearest );
			texture.SetWrap( TextureWrapMode.ClampToEdge, TextureWrapMode.ClampToEdge );

			// Gaps added between rectangles in the full search; zero lets rectangles touch.
			dotx = 0.0f;
			doty = 0.0f;

			frameBuffer = new FrameBuffer();
			// Rendering into this framebuffer draws straight into the atlas texture, with no depth
			// buffer.
			frameBuffer.SetColorTarget( texture, 0 );
			frameBuffer.SetDepthTarget( null );

			uvs = new Rectangle[count];
			uvCount = 0;
			area = width * height;
			line = new SearchLine( width, height );
		}

		internal void Dispose(){
			if( texture != null ){
				texture.Dispose();
				texture = null;
			}

			if( frameBuffer != null ){
				frameBuffer.Dispose();
				frameBuffer = null;
			}

			if( uvs != null ){
				uvs = null;
			}
		}

		/// <summary>
		/// The cheap row cursor is tried first; the overlap search runs only when the cursor can't
		/// place the image. index receives the slot for later Remove or lookup.
		/// </summary>
		internal bool AddTexture( ref Rectangle uv, ref int index, int width, int height ){
			if( AddTextureSimplicity( ref uv, ref index, width, height ) || AddTextureFullRectSearch( ref uv, ref index, width, height ) ){
				return true;
			}
			else {
				return false;
			}
		}

		/// <summary>
		/// Example on a 2048 atlas: 1000x100 goes at (0,0), leaving x=1000, w=1048, bottom=100;
		/// 1000x200 goes at (1000,0), leaving w=48, bottom=200; 100x50 doesn't fit, so the row
		/// wraps to y=200 and it lands at (0,200).
		/// </summary>
		bool AddTextureSimplicity( ref Rectangle uv, ref int index, int width, int height ){
			bool result = true;
			float tw = texture.Width;
			float th = texture.Height;

			float w = width;
			float h = height;

			uv = new Rectangle( 0, 0, w/tw, h/th );
			while( true ){
				if( line.w >= w && line.h >= h ){
					uv.X = line.x/tw;
					uv.Y = line.y/th;
					line.x +=w;
					line.w -= w;
					// The row's bottom becomes the tallest placement, so the next row starts below
					// everything in this one.
					line.bottom = ( line.bottom < line.y + h )? line.y + h: line.bottom;
					index = uvCount;
					uvs[uvCount] = uv;
					uvCount++;
					area -= width * height;
					break;
				}
				else {
					// Wrapping sets h to fullHeight minus bottom, which is never more than the
					// current h, so a short h can't be cured by a new row. The loop therefore runs
					// at most twice.
					if( line.h < h || line.fullWidth < w ){
						result = false;
						break;
					}
					else {
						line.x = 0;
						line.w = line.fullWidth;
						line.y = line.bottom;
						line.h = line.fullHeight - line.bottom;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Works in normalized units: the candidate starts at (0,0) and is pushed past each
		/// rectangle it overlaps. ny keeps the smallest bottom among those hits, which is where the
		/// next row starts when the candidate runs off the right edge.
		/// </summary>
		bool AddTextureFullRectSearch( ref Rectangle uv, ref int index, int width, int height ){
			Rectangle r = Rectangle.Identity;
			bool find = false;
			bool result = true;
			float ny = 1.0f;

			System.Console.WriteLine( "!!!!!Call AddTextureFullRectSearch()!!!!!" );
			uv = new Rectangle( 0, 0, (float)width/texture.Width, (float)height/texture.Height );
			do{
				find = false;
				for( int i = 0; i < uvCount; i++ ){
					r = uvs[i];
					// Strict interval overlap on both axes; rectangles that only share an edge
					// don't collide.
					if( r.X < uv.X + uv.Width && r.X + r.Width > uv.X
					 && r.Y < uv.Y + uv.Height && r.Y + r.Height > uv.Y )
					{
						float y = r.Y + r.Height + doty;
						ny = ( ny > y )? y: ny;
						find = true;
						break;
					}
				}
				if( find ){
					uv.X = r.X + r.Width + dotx;
					if( uv.X + uv.Width >= 1 ){
						uv.X = 0;
						// No hit ended above the bottom of the atlas, so no lower row is left to
						// try.
						if( ny >= 1 ){
							uv.Y = 0;
							result = false;
							break;
						}
						else {
							uv.Y = ny;
							ny = 1;
						}
					}
				}
			}while( find && (uv.X >= 0 && uv.X + uv.Width <= 1 && uv.Y >= 0 && uv.Y + uv.Height <= 1) );
			// Leaving the loop with a hit means the candidate was out of bounds, so nothing is
			// stored.
			if( find ){
				result = false;
			}
			if( result ){
				index = uvCount;
				uvs[uvCount] = uv;
				uvCount++;
				area -= width * height;
			}
			return result;
		}

		/// <summary>
		/// Converts the normalized placement back to pixels, so uv.X 0.5 on a 2048 texture writes
		/// from x=1024.
		/// </summary>
		internal object SetPixels( byte[] bytes, Rectangle uv ){
			int x = (int)(uv.X * texture.Width);
			int y = (int)(uv.Y * texture.Height);
			int w = (int)(uv.Width * texture.Width);
			int h = (int)(uv.Height * texture.Height);
			lock( texture ){
				texture.SetPixels( 0, bytes, x, y, w, h );
			}
			return texture;
		}

		/// <summary>
		/// Returns the pixels to area. The cursor steps back only when the removed image is the
		/// last one placed and ends exactly at line.x; otherwise the slot is just overwritten.
		/// Example: the last image at x=1000, 1000 wide, with line.x 2000, moves line.x back to
		/// 1000.
		/// </summary>
		internal void Remove( int index ){
			int w = (int)( uvs[index].Width * texture.Width );
			int h = (int)( uvs[index].Height * texture.Height );
			area += w * h;
			if( index == (uvCount - 1) && uvs[index].X * texture.Width + w == line.x ){
				lock( line ){
					line.x -= w;
					line.w += w;
					uvCount--;
				}
			}
			uvs[index] = Rectangle.Identity;
		}
	}

	/// <summary>
	/// idx is the index Context assigns; count is only compared with zero here.
	/// </summary>
	public class Figure{
		internal int idx;
		internal int count;
		internal string hash;
		internal bool dispose;
		/// <summary>
		/// Only the index from Context.AddFigure is returned, not the object.
		/// </summary>
		public static int CreateFigure( Context ctx, byte[] bytes, string hash ){
			Figure fig = new FigureForPSM( ctx, bytes, hash );
			return fig.idx;
		}
		internal Figure(){}
		internal Figure( Context ctx, byte[] bytes, string hash ){
			idx = 0;
			count = 0;
			this.hash = hash;
			dispose = false;
		}

		/// <summary>
		/// Dispose(bool) runs only when count is zero; otherwise just the flag is set.
		/// </summary>
		public void Dispose(){
			dispose = true;
			if( count == 0 ){
				this.Dispose( dispose );
			}
		}

		public virtual void Dispose ( bool disposing ){}
	}

	public class FigureForPSM : Figure{

		protected struct BoneData{
			public byte  bone_no;          //ボーン番号
			public sbyte parent_bone_no;   //親ボーン番号
			public int[] trans;   //ボーン座標
			public int[] rotate;  //回転座標
			public int[] handle;  //接続座標
			public int ver_id_num;         //頂点数
			public int[] ver_id_tbl; //頂点インデックステーブル
			public int poly_tbl_num;       //ポリゴン情報の個数
			public PolyData[] poly_tbl;
		};
		protected struct MaterialData {
			public sbyte blend_mode;
			public byte  transparent;
			public byte  double_face;
			public byte  lighting;
			public sbyte color_index;
			public sbyte tex_index;
			public float alpha;
			public float specular;
			public float shininess;
		};
		public struct PolyData{
			public sbyte mat_no;   //マテリアル
			public byte  poly_num; //頂点数
			public short[] vertex_index;
		};

		private Context m_ctx;

		private FigureForPSM.BoneData[] bone_tbl;
		private int[] vertet_tbl;
		private FigureForPSM.MaterialData[] mat_tbl;


		/// <summary>
		/// Layout: int32 bone count, that many int32 bone offsets, then vertex count, vertex
		/// offset, material count and material offset. With 2 bones the counts and offsets sit at
		/// 12, 16, 20 and 24, and the header is 2*4+20 = 28 bytes, which is what the bound below
		/// checks.
		/// </summary>
		internal FigureForPSM( Context ctx, byte[] bytes, string hash ) : base( ctx, bytes, hash ){
			m_ctx = ctx;
			int i, j, l;
			CheckTable( bytes, 0, 1, 4 );
			int bone_num = Get4Byte1Int( bytes, 0 );
			if( bone_num < 0 || bone_num > ( bytes.Length - 20 ) / 4 ){
				throw new ArgumentException( "figure data is malformed" );
			}
			int[] bone_tbl_ofs = new int[bone_num];
			for( i = 0; i < bone_num; i++ ) {
				bone_tbl_ofs[i] = Get4Byte1Int( bytes, (i+1)*4 );
			}

			int offset = bone_num * 4;

			int vertex_num = Get4Byte1Int( bytes, offset+4 );
			int vertex_pos_ofs = Get4Byte1Int( bytes, offset+8 );
			// Each vertex is three int32 values, 12 bytes.
			CheckTable( bytes, vertex_pos_ofs, vertex_num, 12 );
			vertet_tbl = new int[vertex_num*3];

			int mat_num = Get4Byte1Int( bytes, offset+12 );
			int mat_pos_ofs = Get4Byte1Int( bytes, offset+16 );
			// Each material is six single bytes plus three floats, 6+12 = 18 bytes.
			CheckTable( bytes, mat_pos_ofs, mat_num, 18 );
			mat_tbl = new MaterialData[mat_num];

			bone_tbl = new BoneData[bone_num];
			for( i = 0; i < vertex_num; i++ ){
				offset = vertex_pos_ofs + ( i * 12 );
				int idx = i * 3;
				vertet_tbl[idx] = Get4Byte1Int( bytes, offset );
				vertet_tbl[idx+1] = Get4Byte1Int( bytes, offset+4 );
				vertet_tbl[idx+2] = Get4Byte1Int( bytes, offset+8 );
			}
			for( i = 0; i < bone_num; i++ ){
				offset = bone_tbl_ofs[i];
				// A bone record starts with 41 fixed bytes: the parent byte, nine int32 values for
				// trans, rotate and handle, and the int32 vertex-id count. Vertex ids, an int16
				// polygon count and the variable-length polygon entries follow.
				CheckTable( bytes, offset, 1, 41 );

				sbyte pbnum = (sbyte)bytes[offset];
				bone_tbl[i].parent_bone_no = pbnum;
				bone_tbl[i].trans = new int[3];
				bone_tbl[i].rotate = new int[3];
				bone_tbl[i].handle = new int[3];

				bone_tbl[i].trans[0] = Get4Byte1Int( bytes, offset+1 );
				bone_tbl[i].trans[1] = Get4Byte1Int( bytes, offset+5 );
				bone_tbl[i].trans[2] = Get4Byte1Int( bytes, offset+9 );
				bone_tbl[i].rotate[0] = Get4Byte1Int( bytes, offset+13 );
				bone_tbl[i].rotate[1] = Get4Byte1Int( bytes, offset+17 );
				bone_tbl[i].rotate[2] = Get4Byte1Int( bytes, offset+21 );
				bone_tbl[i].handle[0] = Get4Byte1Int( bytes, offset+25 );
				bone_tbl[i].handle[1] = Get4Byte1Int( bytes, offset+29 );
				bone_tbl[i].handle[2] = Get4Byte1Int( bytes, offset+33 );
				int vnum = Get4Byte1Int( bytes, offset+37 );
				CheckTable( bytes, offset+41, vnum, 4 );
				CheckTable( bytes, offset+41+(vnum*4), 1, 2 );
				bone_tbl[i].ver_id_num = vnum;
				if( vnum > 0 ){
					bone_tbl[i].ver_id_tbl = new int[vnum];
					for( j = 0; j < vnum; j++ ){
						bone_tbl[i].ver_id_tbl[j] = Get4Byte1Int( bytes, offset+41+(j*4) );
					}
				}

				// A negative count from the signed read skips the table, leaving poly_tbl null.
				short ptblnum = Get2Byte1Short( bytes, offset+41+(vnum*4) );
				bone_tbl[i].poly_tbl_num = ptblnum;
				if( ptblnum > 0 ){
					int tboffset = offset + 43 + (vnum*4);
					CheckTable( bytes, tboffset, ptblnum, 2 );
					bone_tbl[i].poly_tbl = new PolyData[ptblnum];
					for( j = 0; j < ptblnum; j++ ){
						// Entries vary in length, so each header and its index list are checked
						// separately. Three indices take 2+6 = 8 bytes, and tboffset advances by
						// 8.
						CheckTable( bytes, tboffset, 1, 2 );
						CheckTable( bytes, tboffset+2, bytes[tboffset+1], 2 );
						bone_tbl[i].poly_tbl[j].mat_no = (sbyte)bytes[tboffset];
						bone_tbl[i].poly_tbl[j].poly_num = bytes[tboffset+1];
						bone_tbl[i].poly_tbl[j].vertex_index = new short[bone_tbl[i].poly_tbl[j].poly_num];
						for( l = 0; l < bone_tbl[i].poly_tbl[j].poly_num; l++ ){
							bone_tbl[i].poly_tbl[j].vertex_index[l] = Get2Byte1Short( bytes, tboffset+2+(l*2) );
						}
						tboffset += (2 + bone_tbl[i].poly_tbl[j].poly_num*2);
					}
				}
			}

			for( i = 0; i < mat_num; i++ ){
				offset = mat_pos_ofs + ( i * 18 );
				mat_tbl[i].blend_mode = (sbyte)bytes[offset];
				mat_tbl[i].transparent = bytes[offset+1];
				mat_tbl[i].double_face = bytes[offset+2];
				mat_tbl[i].lighting = bytes[offset+3];
				mat_tbl[i].color_index = (sbyte)bytes[offset+4];
				mat_tbl[i].tex_index = (sbyte)bytes[offset+5];
				// BitConverter reads floats in the platform byte order, while the integer helpers
				// always decode little-endian.
				mat_tbl[i].alpha = System.BitConverter.ToSingle( bytes, offset+6 );
				mat_tbl[i].specular = System.BitConverter.ToSingle( bytes, offset+10 );
				mat_tbl[i].shininess = System.BitConverter.ToSingle( bytes, offset+14 );
			}
			// Registration comes last, so data that throws is never added to the Context.
			idx = ctx.AddFigure( this );
		} // FigureForPSM();

		/// <summary>
		/// An empty table passes whatever its offset. Division avoids overflow; with a length of
		/// 100, an offset of 40 and a stride of 12, at most 5 entries fit.
		/// </summary>
		private static void CheckTable( byte[] ba, int ofs, int count, int stride ){
			if( count < 0 || ( count > 0 && ( ofs < 0 || ofs > ba.Length || count > ( ba.Length - ofs ) / stride ) ) ){
				throw new ArgumentException( "figure data is malformed" );
			}
		}

		/// <summary>
		/// Little-endian int32; a top byte of 0x80 or more shifts into the sign bit and gives a
		/// negative value.
		/// </summary>
		internal int Get4Byte1Int( byte[] ba, int ofs ){
			return ba[ofs] + (ba[ofs+1] << 8) + (ba[ofs+2] << 16) + (ba[ofs+3] << 24);
		}
		/// <summary>
		/// Builds the integer value and converts it to float; it does not reinterpret the bytes as
		/// IEEE bits.
		/// </summary>
		internal float Get4Byte1Float( byte[] ba, int ofs ){
			return ba[ofs] + (ba[ofs+1] << 8) + (ba[ofs+2] << 16) + (ba[ofs+3] << 24);
		}
		internal short Get2Byte1Short( byte[] ba, int ofs ){
			return (short)(ba[ofs] + (ba[ofs+1] << 8));
		}

		public int GetBoneNum(){
			return bone_tbl.Length;
		} // GetBoneNum();

		/// <summary>
		/// Returns null for bones whose polygon count was zero or negative.
		/// </summary>
		public FigureForPSM.PolyData[] GetBonePolyData( int no ){
			return bone_tbl[no].poly_tbl;
		} // GetBonePolyData();

		/// <summary>
		/// Returns the internal array itself: three ints per vertex, and changes to it alter the
		/// figure.
		/// </summary>
		public int[] GetVertexTbl(){
			return vertet_tbl;
		} // GetVertexTbl();
	}
}
