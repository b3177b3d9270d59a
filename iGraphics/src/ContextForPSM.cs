/*
 * Batches 2D drawing calls into CPU-side vertex arrays and submits them to the
 * Sce.PlayStation.Core graphics context in one draw per flush. Each 2D draw method appends a
 * primitive to primitives and its corners to vertexes, texcoords and tcolors, advancing pindex and
 * vindex. OnChangeCommand uploads those arrays, draws them with the current wvp and recorded
 * texture, then resets the counters and releases the images drawn since the last flush. Untextured
 * shapes sample a small all-white atlas region, so every 2D primitive goes through the same
 * texture shader. A separate 3D path fills vertexes3 and primitives3 and groups their ranges into
 * RenderItem entries, each with a matrix and blend mode; OnFlash0 draws and resets them.
 */
using System;
using System.IO;
using System.Reflection;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
namespace iGraphics
{
	public class ContextForPSM : Context
	{
		/// <summary>
		/// Holds the texture bound at the next flush and whether that flush disposes it; disposed
		/// is true only for the per-call textures made by OnDrawString0.
		/// </summary>
		public struct TextureUniform
		{
			public Texture2D texture;
			public bool disposed;
		};
		/// <summary>
		/// Current 2D viewport and scissor in pixels; OnFlash0 puts the scissor back to this
		/// rectangle after drawing 3D items.
		/// </summary>
		private Rectangle clip2 = Rectangle.Identity;
		private Rectangle rect0 = Rectangle.Identity;
		/// <summary>
		/// Draw color and background color as 0..1 RGBA, both filled by OnSetColor0 from packed
		/// ints.
		/// </summary>
		private Vector4 colorf = Vector4.Zero;
		private Vector4 bgColorf = Vector4.Zero;
		private TextureUniform texform = new TextureUniform();
		/// <summary>
		/// Orthographic projection for the current target; wvp is this times the origin translation
		/// and is the matrix the 2D flush uploads. mtx and vec are scratch values for
		/// OnDrawImageMatrix0.
		/// </summary>
		private Matrix4 projMtx = Matrix4.Identity;
		private Matrix4 wvp = Matrix4.Identity;
		private Matrix4 mtx = Matrix4.Identity;
		private Vector3 vec = Vector3.Zero;

		private Font[] fonts;

		private GraphicsContext ctx;

		private FrameBuffer currentFb;
		private int currentWidth;
		private int currentHeight;

		/// <summary>
		/// CPU-side 2D vertex streams with 3 position floats, 2 texcoord floats and 4 color floats
		/// per vertex, indexed by vindex and uploaded at each flush.
		/// </summary>
		private float[] vertexes;
		private float[] texcoords;
		private float[] tcolors;
		/// <summary>
		/// Capacity of primitives; once pindex reaches it, every 2D draw returns without adding
		/// anything. The constructor replaces 512 with config.primitiveCount.
		/// </summary>
		private int prim_max = 512;

        private VertexBuffer texturesVtx;
		private Primitive[] primitives;
		private ShaderProgram textureShader;
		private AtlasTexture[] atlasTextures;
		private int fontSize;
		private bool isSetBgColor;
		private bool locked;
		/// <summary>
		/// Added to both axes of every origin translation, so all 2D geometry is shifted by this
		/// amount.
		/// </summary>
		private float vertexOffset;

		/// <summary>
		/// Next free vertex slot and next free primitive slot in the 2D batch; OnChangeCommand sets
		/// both back to 0.
		/// </summary>
		private ushort vindex;
		private ushort pindex;

		/// <summary>
		/// Origin from OnSetOrigin0, applied through wvp and to the scissor in OnSetClip1.
		/// </summary>
		private int m_x;
		private int m_y;

		/// <summary>
		/// flipmode indexes flips, which maps it to the flip or rotation case applied to image UVs.
		/// </summary>
		private int flipmode;
		private int[] flips;

		/// <summary>
		/// Images drawn since the last flush; OnChangeCommand decrements each one's count and
		/// clears the slot.
		/// </summary>
		private Image[] images;
		private int imageCount;

		/// <summary>
		/// Atlas index, atlas slot, texture and UV of the 8x8 white region that untextured shapes
		/// sample.
		/// </summary>
		private int m_planeId;
		private int m_planeIndex;
		private Texture2D m_planeTexture;
		private Rectangle m_planeUv;

		/// <summary>
		/// Angle step in radians between consecutive arc vertices.
		/// </summary>
		private double m_arcAccuracy;

		/// <summary>
		/// One 3D draw range: pcount entries of primitives3 starting at pindex, drawn with its own
		/// wvp and blend function.
		/// </summary>
		private struct RenderItem
		{
			public Matrix4 wvp;
			public BlendFuncMode blendMode;
			public BlendFuncFactor blendSrc;
			public BlendFuncFactor blendDst;
			public ushort pindex;
			public ushort pcount;
		};

		/// <summary>
		/// 3D projection and view; OnSetViewTrans0 stores proj3 * view3 as the open item's wvp.
		/// </summary>
		private Matrix4 proj3 = Matrix4.Identity;
		private Matrix4 view3 = Matrix4.Identity;
		/// <summary>
		/// Scissor applied only while OnFlash0 draws the 3D items.
		/// </summary>
		private Rectangle clip3 = Rectangle.Identity;
		private float[] vertexes3;
		private float[] texcoords3;
		private float[] tcolors3;
		private float[] normal3;
		/// <summary>
		/// Image array and index chosen by OnSetPrimitiveTextureArray0 and OnSetPrimitiveTexture0;
		/// OnRenderPrimitivesT offsets texcoords by the selected image's UV.
		/// </summary>
		private Image[] textures3;
		private int texIndex3;
		private Primitive[] primitives3;
		private RenderItem[] item3;
		/// <summary>
		/// Last attribute applied to the open item; starting at 0xFFFF makes the first call with
		/// any other value set a blend mode. OnFlash0 resets it to 0xFFFF.
		/// </summary>
		private int attr3 = 0xFFFF;
		/// <summary>
		/// vindex3 is the next 3D vertex, pcount3 the next primitives3 slot, and icount3 the index
		/// of the open RenderItem.
		/// </summary>
		private ushort vindex3 = 0;
		private ushort pcount3 = 0;
		private ushort icount3 = 0;
		/// <summary>
		/// Set by OnSetRenderMord0; src_ratio scales the alpha written by OnFillRect0.
		/// </summary>
		private int render_mode = 0;
		private float src_ratio = 1.0f;
		private float dst_ratio = 1.0f;

		/// <summary>
		/// Allocates every buffer from config sizes; the 3D arrays and items exist only when
		/// config.isThreeD is set, so the 3D methods depend on it. The shader's uniform starts as
		/// the identity because projMtx is not built until Init.
		/// </summary>
		internal ContextForPSM(int id, object context, Config config) : base(id, config)
		{
			GC.Collect();
			ctx = (GraphicsContext)context;

			// Zero means unset and gives 0.4 radian steps, roughly 16 steps for a full circle.
			if(config.arcAccuracy == 0)
				m_arcAccuracy = 0.4;
			else
				m_arcAccuracy = config.arcAccuracy;

			textureShader = CreateTextureShader();
			textureShader.SetUniformValue(0, ref projMtx);

			// Each array holds config.vertexCount vertices; a count of 1000 gives 3000 position
			// floats, 2000 texcoord floats and 4000 color floats.
			vertexes = new float[config.vertexCount * 3];
			texcoords = new float[config.vertexCount * 2];
			tcolors = new float[config.vertexCount * 4];
			if (config.isThreeD)
			{
				vertexes3 = new float[config.vertexCount * 3];
				texcoords3 = new float[config.vertexCount * 2];
				tcolors3 = new float[config.vertexCount * 4];
				normal3 = new float[config.vertexCount * 3];
			}

			vertexOffset = config.vertexOffset;

			// One vertex buffer serves both the 2D and 3D paths; its three streams match the
			// position, texcoord and color arrays, and each flush re-uploads the arrays it draws
			// from.
			texturesVtx = new VertexBuffer(config.vertexCount, VertexFormat.Float3, VertexFormat.Float2, VertexFormat.Float4);
			texturesVtx.SetVertices(0, vertexes);
			texturesVtx.SetVertices(1, texcoords);
			texturesVtx.SetVertices(2, tcolors);

			primitives = new Primitive[config.primitiveCount];
			prim_max = config.primitiveCount;
			if (config.isThreeD)
			{
				// The 3D primitive list is fixed at 512 entries regardless of config; the 3D
				// methods stop adding quads once it is full.
				primitives3 = new Primitive[512];
				item3 = new RenderItem[config.flashCount];
				for (int i = 0; i < config.flashCount; i++)
				{
					item3[i].wvp = Matrix4.Identity;
					item3[i].blendMode = BlendFuncMode.Add;
					item3[i].blendSrc = BlendFuncFactor.SrcAlpha;
					item3[i].blendDst = BlendFuncFactor.OneMinusSrcAlpha;
					item3[i].pindex = 0;
					item3[i].pcount = 0;
				}
			}

			// Maps flipmode 0..5 to the case applied to image UVs. The two horizontal display
			// styles permute them: for HorizontalRight, flipmode 0 draws as case 5 and flipmode 4
			// as case 0. Every other style maps each mode to itself.
			flips = new int[6];
			switch (config.displayStyle)
			{
				case Config.kDisplayStyleHorizontalRight:  // PSM_GC
					flips[0] = 5;
					flips[1] = 2;
					flips[2] = 1;
					flips[3] = 4;
					flips[4] = 0;
					flips[5] = 3;
					break;
				case Config.kDisplayStyleHorizontalLeft:  // PSM_TV
					flips[0] = 4;
					flips[1] = 2;
					flips[2] = 1;
					flips[3] = 5;
					flips[4] = 3;
					flips[5] = 0;
					break;
				default:
					flips[0] = 0;
					flips[1] = 1;
					flips[2] = 2;
					flips[3] = 3;
					flips[4] = 4;
					flips[5] = 5;
					break;
			}

			// Room for config.drawImageCount image draws between flushes.
			images = new Image[config.drawImageCount];
			imageCount = 0;

			gFigureArray = new Figure[16];
			gFigureIndex = 0;
			src_ratio = 1.0f;
		}

		/// <summary>
		/// GPU objects are released whether or not disposing is set, while the managed arrays are
		/// dropped only on an explicit dispose. Term runs first, so the atlases go before the
		/// vertex buffer and shader.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			Term();

			if(texturesVtx != null)
			{
				texturesVtx.Dispose();
				texturesVtx = null;
			}
			if(textureShader != null)
			{
				textureShader.Dispose();
				textureShader = null;
			}

			if(disposing)
			{
				primitives = null;
				tcolors = null;
				texcoords = null;
				vertexes = null;
                
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the projection for the given size, creates the atlas textures and reserves the
		/// white plane. It must run before any draw, because every untextured shape reads
		/// m_planeTexture and m_planeUv.
		/// </summary>
		public override void Init(Font[] fnts, int width, int height, bool skip)
		{
			GC.Collect();

            base.Init(fnts, width, height, skip);

			fonts = fnts;
			projMtx = Matrix4.Ortho(0, width, 0, height, 0, 1.0f);
			wvp = projMtx * Matrix4.Translation(new Vector3(vertexOffset, vertexOffset, 0));

			atlasTextures = new AtlasTexture[Config.atrasTextureCount];
			
			for(int i = 0; i < atlasTextures.Length; i++)
				atlasTextures[i] = new AtlasTexture(Config.atrasTextureWidth, Config.atrasTextureHeight, Config.textureEntryCount);
			
			// 8x8 pixels at 4 bytes each, 256 bytes, with every byte at 0xFF so each channel is at
			// full value.
			byte[] bytes = new byte[8*8*4];
			for (int i = 0; i < bytes.Length; i++)
				bytes[i] = 0xFF;
			// Start 0 searches from the first atlas; the returned atlas index is what
			// SetAtlasTexturePixels expects.
			m_planeId = AddAtlasTexture(out m_planeUv, 8, 8, out m_planeIndex, 0);
			m_planeTexture = (Texture2D)SetAtlasTexturePixels(m_planeId, bytes, m_planeUv);
		}
		/// <summary>
		/// Disposes and clears every atlas; on a second call atlasTextures is already null and the
		/// loop is skipped.
		/// </summary>
		public override void Term()
		{
			if(atlasTextures != null)
			{
				for (int i = 0; i < atlasTextures.Length; i++)
				{
					atlasTextures[i].Dispose();
					atlasTextures[i] = null;
				}
				atlasTextures = null;
			}

			fonts = null;
		}

		/// <summary>
		/// Records the main framebuffer and size that OnSetFrameBuffer0(null) returns to, and
		/// resets both clip rectangles to cover it.
		/// </summary>
		public override void SetCurrentFrameBuffer(object fb, int width, int height)
		{
			currentFb = (FrameBuffer)fb;
			currentWidth = width;
			currentHeight = height;

			clip2.X = 0;
			clip2.Y = 0;
			clip2.Width = currentWidth;
			clip2.Height = currentHeight;

			clip3.X = 0;
			clip3.Y = 0;
			clip3.Width = currentWidth;
			clip3.Height = currentHeight;
		}
		/// <summary>
		/// Tries the atlases from start onward and returns the index of the first whose AddTexture
		/// accepts a width x height region, with uv and index set by that call. If none accepts,
		/// the result equals atlasTextures.Length: with 4 atlases, start 0 and all full, idx counts
		/// 1, 2, 3, 4 and 4 is returned after the message is printed.
		/// </summary>
		internal override int AddAtlasTexture(out Rectangle uv, int width, int height, out int index, int start)
		{
			int idx = start;
			uv = Rectangle.Identity;
			index = -1;
			
			for (int i = start; i < atlasTextures.Length; i++)
			{
				if (atlasTextures[i].AddTexture(ref uv, ref index, width, height))
				{
					break;
				}
				idx++;
				if (idx >= atlasTextures.Length){
					Console.WriteLine ("!!!!Texture area is missing.");
				}
			}

			return idx;
		}
		/// <summary>
		/// Appends fig and returns its slot; the array doubles when full, so adding a 17th figure
		/// grows it from 16 to 32.
		/// </summary>
		internal override int AddFigure(Figure fig)
		{
			int idx;

			idx = gFigureIndex;
			if (gFigureIndex >= gFigureArray.Length)
				Array.Resize(ref gFigureArray, gFigureArray.Length * 2);

			gFigureArray[gFigureIndex] = fig;
			gFigureIndex++;

			return idx;
		}
		internal override object SetAtlasTexturePixels(int index, byte[] bytes, Rectangle uv)
		{
			return atlasTextures[index].SetPixels(bytes, uv);
		}
		/// <summary>
		/// Frees slot uvIndex inside atlas texIndex.
		/// </summary>
		internal override void ReleaseAtlasTexture(Rectangle uv, int texIndex, int uvIndex)
		{
			atlasTextures[texIndex].Remove(uvIndex);
		}
		internal override object GetFrameBuffer(int index)
		{
			return atlasTextures[index].frameBuffer;
		}
		public override int GetAtlasTextureCount()
		{
			return atlasTextures.Length;
		}
		public override object GetAtlasTexture(int index)
		{
			return atlasTextures[index].texture;
		}

		/// <summary>
		/// The origin is folded into wvp rather than into the vertices, and wvp is uploaded only at
		/// the flush, so a change between draws without a flush also moves draws already queued.
		/// </summary>
		protected override void OnSetOrigin0(int x, int y)
		{
			m_x = x;
			m_y = y;
			wvp = projMtx * Matrix4.Translation(new Vector3(m_x + vertexOffset, m_y + vertexOffset, 0));
		}
		protected override void OnSetClip0(int x, int y, int width, int height)
		{
			// Only stored here.
			rect0 = new Rectangle(x, y, width, height);
		}
		protected override void OnClipRect0(int x, int y, int width, int height)
		{
		}
		protected override void OnClearClip0()
		{
		}

		/// <summary>
		/// The scissor uses the position shifted by the origin, in pixels on the bound target.
		/// </summary>
		protected override void OnSetClip1(int x, int y, int width, int height)
		{
			ctx.SetScissor(x + m_x, y + m_y, width, height);
		}
		/// <summary>
		/// size is later used as an index into fonts, so it must be below fonts.Length when strings
		/// are drawn.
		/// </summary>
		protected override void OnSetFont0(int face, int style, int size)
		{
			fontSize = size;
		}
		/// <summary>
		/// The first call on this instance sets the background color and every later call sets the
		/// draw color, since isSetBgColor is never cleared. c packs alpha in bits 24-31, then red,
		/// green and blue; 0x80FF0000 gives R 1, G 0, B 0 and A 128/255, about 0.5, with the mask
		/// removing the sign bits.
		/// </summary>
		protected override void OnSetColor0(int c)
		{
			if (!isSetBgColor)
			{
				bgColorf = new Vector4(((c >> 16) & 0xFF) / 255.0f,
								((c >> 8) & 0xFF) / 255.0f,
								(c & 0xFF) / 255.0f,
								((c >> 24) & 0xFF) / 255.0f);
				isSetBgColor = true;
			}
			else
			{
				colorf = new Vector4(((c >> 16) & 0xFF) / 255.0f,
								((c >> 8) & 0xFF) / 255.0f,
								(c & 0xFF) / 255.0f,
								((c >> 24) & 0xFF) / 255.0f);
			}
		}

		/// <summary>
		/// dot is passed directly as the context's line width.
		/// </summary>
		protected override void OnSetLineStyle0(int dot, int style)
		{
			ctx.SetLineWidth(dot);
		}
		/// <summary>
		/// Queues the image's region with white vertex colors and records the image so the flush
		/// can decrement its count.
		/// </summary>
		protected override void OnDrawImage0(Image image, int x, int y, int sx, int sy, int width, int height)
		{
			DrawTextrue(((ImageForPSM)image).Texture, x, y, sx, sy, width, height, image.UV, false, 1.0f, 1.0f, 1.0f, 1.0f);
			
			images[imageCount++] = image;
		}
		/// <summary>
		/// A two-vertex line; both ends sample the white plane's corner texel and use the draw
		/// color.
		/// </summary>
		protected override void OnDrawLine0(int x1, int y1, int x2, int y2)
		{
			if (pindex >= prim_max)
				return;

			primitives[pindex].Mode = DrawMode.Lines;
			primitives[pindex].First = vindex;
			primitives[pindex].Count = 2;
			pindex++;

			texform.texture = m_planeTexture;
			texform.disposed = false;

			vertexes[vindex * 3] = x1;
			vertexes[vindex * 3 + 1] = y1;
			texcoords[vindex * 2] = m_planeUv.X;
			texcoords[vindex * 2 + 1] = m_planeUv.Y;
			tcolors[vindex * 4] = colorf.R;
			tcolors[vindex * 4 + 1] = colorf.G;
			tcolors[vindex * 4 + 2] = colorf.B;
			tcolors[vindex * 4 + 3] = colorf.A;
			vindex++;

			vertexes [vindex * 3] = x2;
			vertexes [vindex * 3 + 1] = y2;
			texcoords[vindex * 2] = m_planeUv.X;
			texcoords [vindex * 2 + 1] = m_planeUv.Y;
			tcolors [vindex * 4] = colorf.R;
			tcolors [vindex * 4 + 1] = colorf.G;
			tcolors [vindex * 4 + 2] = colorf.B;
			tcolors [vindex * 4 + 3] = colorf.A;
			vindex++;
		}
		/// <summary>
		/// Outline drawn as a 5-vertex line strip whose last vertex repeats the first to close the
		/// loop.
		/// </summary>
		protected override void OnDrawRect0(int x, int y, int width, int height)
		{
			if (pindex >= prim_max)
				return;
			primitives[pindex].Mode = DrawMode.LineStrip;
			primitives[pindex].First = vindex;
			primitives[pindex].Count = 5;
			pindex++;

			texform.texture = m_planeTexture;
			texform.disposed = false;

			vertexes [vindex * 3] = x;
			vertexes [vindex * 3 + 1] = y;
			texcoords [vindex * 2] = m_planeUv.X;
			texcoords [vindex * 2 + 1] = m_planeUv.Y;
			tcolors [vindex * 4] = colorf.R;
			tcolors [vindex * 4 + 1] = colorf.G;
			tcolors [vindex * 4 + 2] = colorf.B;
			tcolors [vindex * 4 + 3] = colorf.A;
			vindex++;

			vertexes [vindex * 3] = x + width;
			vertexes [vindex * 3 + 1] = y;
			texcoords [vindex * 2] = m_planeUv.X;
			texcoords [vindex * 2 + 1] = m_planeUv.Y;
			tcolors [vindex * 4] = colorf.R;
			tcolors [vindex * 4 + 1] = colorf.G;
			tcolors [vindex * 4 + 2] = colorf.B;
			tcolors [vindex * 4 + 3] = colorf.A;
			vindex++;

			vertexes [vindex * 3] = x + width;
			vertexes [vindex * 3 + 1] = y + height;
			texcoords [vindex * 2] = m_planeUv.X;
			texcoords [vindex * 2 + 1] =  m_planeUv.Y;
			tcolors [vindex * 4] = colorf.R;
			tcolors [vindex * 4 + 1] = colorf.G;
			tcolors [vindex * 4 + 2] = colorf.B;
			tcolors [vindex * 4 + 3] = colorf.A;
			vindex++;

			vertexes [vindex * 3] = x;
			vertexes [vindex * 3 + 1] = y + height;
			texcoords [vindex * 2] =  m_planeUv.X;
			texcoords [vindex * 2 + 1] = m_planeUv.Y;
			tcolors [vindex * 4] = colorf.R;
			tcolors [vindex * 4 + 1] =  colorf.G;
			tcolors [vindex * 4 + 2] = colorf.B;
			tcolors [vindex * 4 + 3] = colorf.A;
			vindex++;

			vertexes [vindex * 3] = x;
			vertexes [vindex * 3 + 1] = y;
			texcoords [vindex * 2] = m_planeUv.X;
			texcoords [vindex * 2 + 1] = m_planeUv.Y;
			tcolors [vindex * 4] = colorf.R;
			tcolors [vindex * 4 + 1] = colorf.G;
			tcolors [vindex * 4 + 2] = colorf.B;
			tcolors [vindex * 4 + 3] = colorf.A;
			vindex++;
		}
		/// <summary>
		/// Corners go (x,y), (x+width,y), (x,y+height), (x+width,y+height), the order a triangle
		/// strip needs to cover the rectangle. Alpha is scaled by src_ratio, so A 1.0 with a src of
		/// 128 gives about 0.5.
		/// </summary>
		protected override void OnFillRect0(int x, int y, int width, int height)
		{
			if (pindex >= prim_max)
				return;
			primitives[pindex].Mode = DrawMode.TriangleStrip;
			primitives[pindex].First = vindex;
			primitives[pindex].Count = 4;
			pindex++;

			texform.texture = m_planeTexture;
			texform.disposed = false;

			vertexes [vindex * 3] = x;
			vertexes [vindex * 3 + 1] = y;
			texcoords [vindex * 2] = m_planeUv.X;
			texcoords [vindex * 2 + 1] = m_planeUv.Y;
			tcolors [vindex * 4] = colorf.R;
			tcolors [vindex * 4 + 1] = colorf.G;
			tcolors [vindex * 4 + 2] = colorf.B;
			tcolors [vindex * 4 + 3] = colorf.A * src_ratio;
			vindex++;

			vertexes [vindex * 3] = x + width;
			vertexes [vindex * 3 + 1] = y;
			texcoords [vindex * 2] = m_planeUv.X + m_planeUv.Width;
			texcoords [vindex * 2 + 1] =  m_planeUv.Y;
			tcolors [vindex * 4] = colorf.R;
			tcolors [vindex * 4 + 1] = colorf.G;
			tcolors [vindex * 4 + 2] = colorf.B;
			tcolors [vindex * 4 + 3] = colorf.A * src_ratio;
			vindex++;

			vertexes [vindex * 3] = x;
			vertexes [vindex * 3 + 1] = y + height;
			texcoords [vindex * 2] = m_planeUv.X;
			texcoords [vindex * 2 + 1] = m_planeUv.Y + m_planeUv.Height;
			tcolors [vindex * 4] = colorf.R;
			tcolors [vindex * 4 + 1] = colorf.G;
			tcolors [vindex * 4 + 2] = colorf.B;
			tcolors [vindex * 4 + 3] = colorf.A * src_ratio;
			vindex++;

			vertexes [vindex * 3] = x + width;
			vertexes [vindex * 3 + 1] = y + height;
			texcoords [vindex * 2] = m_planeUv.X + m_planeUv.Width;
			texcoords [vindex * 2 + 1] = m_planeUv.Y + m_planeUv.Height;
			tcolors [vindex * 4] = colorf.R;
			tcolors [vindex * 4 + 1] = colorf.G;
			tcolors [vindex * 4 + 2] = colorf.B;
			tcolors [vindex * 4 + 3] = colorf.A * src_ratio;
			vindex++;
		}
		/// <summary>
		/// Renders the substring into a new texture on each call and queues it with disposed set,
		/// so OnChangeCommand frees it after drawing. The quad starts at y minus the font ascent,
		/// so the given y is treated as the baseline.
		/// </summary>
		protected override void OnDrawString0(string str, int offset, int length, int x, int y, int pictoColor)
		{
			Texture2D texture = (Texture2D)fonts[fontSize].CreateStringTexture(str.Substring(offset, length), colorf.R, colorf.G, colorf.B, colorf.A);
			DrawTextrue(texture, x, y - fonts[fontSize].GetAscent(), 0, 0, texture.Width, texture.Height , Rectangle.Identity,true, 1.0f, 1.0f, 1.0f, 1.0f);

		}
		/// <summary>
		/// Unlike OnDrawImage0, this passes the draw color as the vertex colors instead of white.
		/// </summary>
		protected override void OnDrawString1(Image image, int x, int y, int pictoColor)
		{
			DrawTextrue(((ImageForPSM)image).Texture, x, y - fonts[fontSize].GetAscent(), 0, 0, image.Width, image.Height, image.UV, false, colorf.R,colorf.G,colorf.B,colorf.A);
		}

		/// <summary>
		/// Fewer than 3 points draws nothing. Points are added in reverse, so the fan's first
		/// vertex is xs[offset+count-1].
		/// </summary>
		protected override void OnFillPolygon0(int[] xs, int[] ys, int offset, int count)
		{
			if (count < 3 || pindex >= prim_max)
				return;
			primitives[pindex].Mode = DrawMode.TriangleFan;
			primitives[pindex].First = vindex;
			primitives[pindex].Count = (ushort)count;
			pindex++;
			texform.texture = m_planeTexture;
			texform.disposed = false;
			
			for(int i = count - 1; i >= 0; --i)
			{
				vertexes[vindex * 3] = xs[offset+i];
				vertexes[vindex * 3 + 1] = ys[offset+i];
				texcoords[vindex * 2] = m_planeUv.X;
				texcoords[vindex * 2 + 1] = m_planeUv.Y;
				tcolors[vindex * 4] = colorf.R;
				tcolors[vindex * 4 + 1] = colorf.G;
				tcolors[vindex * 4 + 2] = colorf.B;
				tcolors[vindex * 4 + 3] = colorf.A;
				vindex++;
			}
		}
		/// <summary>
		/// Angles are in degrees and are converted to radians; the ellipse is walked in
		/// m_arcAccuracy steps toward start plus arc, and the step that reaches or passes the end
		/// is clamped so the last vertex lies exactly on it. With start 0, arc 90 and step 0.4,
		/// vertices fall at 0, 0.4, 0.8, 1.2 and 1.571 radians, five in all.
		/// </summary>
		protected override void OnDrawArc0(int x, int y, int width, int height, int startAngle, int arcAngle)
		{
			ushort cnt = 0;
			if (pindex >= prim_max)
				return;
			primitives[pindex].Mode = DrawMode.LineStrip;
			primitives[pindex].First = vindex;
			texform.texture = m_planeTexture;
			texform.disposed = false;

			double rad, endrad;
			double add_rad;
			// The sign of arcAngle sets the direction. An arc of 0 steps negatively, at once meets
			// rad <= endrad, and emits the start point twice.
			if (arcAngle > 0)
			{
				add_rad = m_arcAccuracy;
			}
			else
			{
				add_rad = -m_arcAccuracy;
			}
			// Width and height are widened by one, then halved with integer division to give the
			// center and radii; for x 10 and width 20 the center is 10 + 21/2 = 20 and the
			// horizontal radius is 10.
			width += 1;
			height += 1;

			float center_x = ((x + width - x) / 2) + x;
			float center_y = ((y + height - y) / 2) + y;

			width /= 2;
			height /= 2;

			rad = (startAngle / 180.0) * Math.PI;
			endrad = ((startAngle + arcAngle) / 180.0) * Math.PI;

			float sin_val;
			float cos_val;
			bool is_end = false;
			while (true)
			{
				cos_val = (float)(width * Math.Cos(rad));
				sin_val = (float)(height * Math.Sin(rad));
				vertexes[vindex * 3] = cos_val + center_x;
				vertexes[vindex * 3 + 1] = sin_val + center_y;
				texcoords[vindex * 2] = m_planeUv.X;
				texcoords[vindex * 2 + 1] = m_planeUv.Y;
				tcolors[vindex * 4] = colorf.R;
				tcolors[vindex * 4 + 1] = colorf.G;
				tcolors[vindex * 4 + 2] = colorf.B;
				tcolors[vindex * 4 + 3] = colorf.A;
				vindex++;
				cnt++;
				rad += add_rad;

				if (is_end)
					break;

				if (add_rad > 0)
				{
					if (rad >= endrad)
					{
						rad = endrad;
						is_end = true;
					}
					else if (rad > (2 * Math.PI) && endrad <= (2 * Math.PI))
					{
						rad -= (2 * Math.PI);
					}
				}
				else
				{
					if (rad <= endrad)
					{
						rad = endrad;
						is_end = true;
					}
					else if (rad < 0)
					{
						if (endrad >= 0)
						{
							rad += (2 * Math.PI);
						}
					}
				}
			}
			// The vertex count is only known once the loop ends, so it is written last.
			primitives[pindex].Count = cnt;
			pindex++;
		}
		/// <summary>
		/// Walks the same points as OnDrawArc0, but emits the center first so the fan forms a
		/// filled slice; the 90 degree example gives 6 vertices.
		/// </summary>
		protected override  void OnFillArc0(int x, int y, int width, int height, int startAngle, int arcAngle)
		{
			ushort cnt = 0;
			if (pindex >= prim_max)
				return;
			primitives[pindex].Mode = DrawMode.TriangleFan;
			primitives[pindex].First = vindex;
			texform.texture = m_planeTexture;
			texform.disposed = false;

			double rad, endrad;
			double add_rad;
			if (arcAngle > 0)
			{
				add_rad = m_arcAccuracy;
			}
			else
			{
				add_rad = -m_arcAccuracy;
			}
			width += 1;
			height += 1;

			float center_x = ((x + width - x) / 2) + x;
			float center_y = ((y + height - y) / 2) + y;

			width /= 2;
			height /= 2;

			rad = (startAngle / 180.0) * Math.PI;
			endrad = ((startAngle + arcAngle) / 180.0) * Math.PI;

			float sin_val;
			float cos_val;
			bool is_end = false;

			vertexes [vindex * 3] = center_x;
			vertexes [vindex * 3 + 1] = center_y;
			texcoords[vindex * 2] = m_planeUv.X;
			texcoords[vindex * 2 + 1] = m_planeUv.Y;
			tcolors[vindex * 4] = colorf.R;
			tcolors[vindex * 4 + 1] = colorf.G;
			tcolors[vindex * 4 + 2] = colorf.B;
			tcolors[vindex * 4 + 3] = colorf.A;
			vindex++;
			cnt++;

			while (true)
			{
				cos_val = (float)(width * Math.Cos(rad));
				sin_val = (float)(height * Math.Sin(rad));
				vertexes[vindex * 3] = cos_val + center_x;
				vertexes[vindex * 3 + 1] = sin_val + center_y;
				texcoords[vindex * 2] = m_planeUv.X;
				texcoords[vindex * 2 + 1] = m_planeUv.Y;
				tcolors[vindex * 4] = colorf.R;
				tcolors[vindex * 4 + 1] = colorf.G;
				tcolors[vindex * 4 + 2] = colorf.B;
				tcolors[vindex * 4 + 3] = colorf.A;
				vindex++;
				cnt++;
				rad += add_rad;

				if (is_end)
					break;

				if (add_rad > 0)
				{
					if (rad >= endrad)
					{
						rad = endrad;
						is_end = true;
					}
					else if (rad > (2 * Math.PI))
					{
						if (endrad <= (2 * Math.PI))
						{
							rad -= (2 * Math.PI);
						}
					}
				}
				else
				{
					if (rad <= endrad)
					{
						rad = endrad;
						is_end = true;
					}
					else if (rad < 0)
					{
						if (endrad >= 0)
						{
							rad += (2 * Math.PI);
						}
					}
				}
			}
			primitives[pindex].Count = cnt;
			pindex++;
		}
		
		/// <summary>
		/// Queues one textured quad at (x,y) of size width x height, with UVs taken from the region
		/// uv of texture, offset by sx, sy and flipped or rotated by flipmode. The r, g, b, a
		/// values become the color of all four vertices.
		/// </summary>
		protected void DrawTextrue
			(
				Texture2D texture, 
				int 		x,		int y, 			int 		sx, 		int sy, 
				int 		width, 	int height, 	Rectangle 	uv, 	bool disposed,
				float r, float g, float b, float a
			)
		{
			if (pindex >= prim_max)
				return;

			primitives[pindex].Mode = DrawMode.TriangleStrip;
			primitives[pindex].First = vindex;
			primitives[pindex].Count = 4;
			pindex++;

			// Only one texture is kept per batch; a call with a different texture replaces it, and
			// the flush binds whichever texture was set last.
			if (texform.texture != texture)
				texform.texture = texture;
			texform.disposed = disposed;

			// A draw width equal to the region's pixel width keeps uv.Width; any other width
			// samples that many texels instead of scaling. A 256-wide texture with uv.Width 0.25
			// is 64 px; drawn 32 wide, cw becomes 0.125, a crop. sx and sy shift the start by that
			// many texels.
			float cu = uv.X;
			float cv = uv.Y;
			float cw = uv.Width*texture.Width;
			float ch = uv.Height*texture.Height;
			if (sx != 0)
				cu = uv.X + (sx / (float)texture.Width);
			if (sy != 0)
				cv = uv.Y + (sy / (float)texture.Height);
			if (cw != width)
				cw = width / (float)texture.Width;
			else
				cw = uv.Width;
			if (ch != height)
				ch = height /(float)texture.Height;
			else
				ch = uv.Height;

			// Corner UVs in strip order: l for (x,y), r for (x+width,y), d for (x,y+height) and
			// ud, ul for (x+width,y+height).
			float lu = cu;
			float lv = cv;
			float ru = cu + cw;
			float rv = cv;
			float du = cu;
			float dv = cv + ch;
			float ud = cu + cw;
			float ul = cv + ch;
			
			// Case 1 swaps u between left and right corners, case 2 swaps v between top and bottom
			// rows, case 3 does both. In case 4 each corner takes the UV of the next one in the
			// order (x,y), (x+w,y), (x+w,y+h), (x,y+h); case 5 takes them in the opposite order.
			// Any other value leaves the UVs unchanged.
			switch (flips[flipmode])
			{
				case 1:  // HREV
					cu = lu;
					lu = ru;
					ru = cu;
					cu = du;
					du = ud;
					ud = cu;
					break;
				case 2:  // VREV
					cv = lv;
					lv = dv;
					dv = cv;
					cv = rv;
					rv = ul;
					ul = cv;
					break;
				case 3:  // HVREV
					cu = lu;
					lu = ru;
					ru = cu;
					cu = du;
					du = ud;
					ud = cu;
					cv = lv;
					lv = dv;
					dv = cv;
					cv = rv;
					rv = ul;
					ul = cv;
					break;
				case 4:  // 回転＋水平反転
					cu = lu;
					cv = lv;
					lu = ru;
					lv = rv;
					ru = ud;
					rv = ul;
					ud = du;
					ul = dv;
					du = cu;
					dv = cv;
					break;
				case 5:  // 回転＋垂直反転
					cu = lu;
					cv = lv;
					lu = du;
					lv = dv;
					du = ud;
					dv = ul;
					ud = ru;
					ul = rv;
					ru = cu;
					rv = cv;
					break;
			}

			vertexes[vindex * 3] = x;
			vertexes[vindex * 3 + 1] = y;
			texcoords[vindex * 2] = lu;
			texcoords[vindex *2 + 1] = lv;
			tcolors[vindex * 4] = r;
			tcolors[vindex * 4 + 1] = g;
			tcolors[vindex * 4 + 2] = b;
			tcolors[vindex * 4 + 3] = a;
			vindex++;

			vertexes[vindex * 3] = x + width;
			vertexes[vindex * 3 + 1] = y;
			texcoords[vindex * 2] = ru;
			texcoords[vindex * 2 + 1] = rv;
			tcolors[vindex * 4] = r;
			tcolors[vindex * 4 + 1] = g;
			tcolors[vindex * 4 + 2] = b;
			tcolors[vindex * 4 + 3] = a;
			vindex++;

			vertexes[vindex * 3] = x;
			vertexes[vindex * 3 + 1] = y + height;
			texcoords[vindex * 2] = du;
			texcoords[vindex *2 + 1] = dv;
			tcolors[vindex * 4] = r;
			tcolors[vindex * 4 + 1] = g;
			tcolors[vindex * 4 + 2] = b;
			tcolors[vindex * 4 + 3] = a;
			vindex++;

			vertexes[vindex * 3] = x + width;
			vertexes[vindex * 3 + 1] = y + height;
			texcoords[vindex * 2] = ud;
			texcoords[vindex * 2 + 1] = ul;
			tcolors[vindex * 4] = r;
			tcolors[vindex * 4 + 1] = g;
			tcolors[vindex * 4 + 2] = b;
			tcolors[vindex * 4 + 3] = a;
			vindex++;
		}

		protected override void OnLock0()
		{
			if (locked == false)
			{
				locked = true;
			}
		}
		protected override void OnUnlock0(int flag)
		{
			if (locked)
			{
				locked = false;
			}
		}
		/// <summary>
		/// Read by the quad builders through flips on each draw, so it affects only draws queued
		/// after this call.
		/// </summary>
		protected override void OnSetFlipMode0(int mode)
		{
			flipmode = mode;
		}
		/// <summary>
		/// A non-null image redirects drawing into its framebuffer object, and its UV rectangle
		/// scaled by 2048 gives the pixel viewport, scissor and projection size; a UV of 0.5, 0,
		/// 0.25, 0.25 yields a 512x512 area at x 1024. Null restores the main framebuffer and size
		/// from SetCurrentFrameBuffer. Both branches rebuild wvp from the new size and the current
		/// origin.
		/// </summary>
		protected override void OnSetFrameBuffer0(Image image)
		{
			if (image != null) {
				ImageForPSM imageForPSM = (ImageForPSM)image;
				ctx.SetFrameBuffer(imageForPSM.Fbo);
				clip2.X = (int)(imageForPSM.UV.X * 2048);
				clip2.Y = (int)(imageForPSM.UV.Y * 2048);
				clip2.Width = (int)(imageForPSM.UV.Width * 2048);
				clip2.Height = (int)(imageForPSM.UV.Height * 2048);
				ctx.SetViewport((int)clip2.X, (int)clip2.Y, (int)clip2.Width, (int)clip2.Height);
				ctx.SetScissor((int)clip2.X, (int)clip2.Y, (int)clip2.Width, (int)clip2.Height);

				projMtx = Matrix4.Ortho(0, clip2.Width, 0, clip2.Height, 0, 1.0f);
				wvp = projMtx * Matrix4.Translation(new Vector3(m_x + vertexOffset, m_y + vertexOffset, 0));
			}
			else {
				clip2.X = 0;
				clip2.Y = 0;
				clip2.Width = currentWidth;
				clip2.Height = currentHeight;
				ctx.SetFrameBuffer(currentFb);
				ctx.SetViewport((int)clip2.X, (int)clip2.Y, (int)clip2.Width, (int)clip2.Height);
				ctx.SetScissor((int)clip2.X, (int)clip2.Y, (int)clip2.Width, (int)clip2.Height);

				projMtx = Matrix4.Ortho(0, currentWidth, 0, currentHeight, 0, 1.0f);
				wvp = projMtx * Matrix4.Translation(new Vector3(m_x + vertexOffset, m_y + vertexOffset, 0));
			}
		}
		/// <summary>
		/// Uses the same UV logic as DrawTextrue, but runs the corners (0,0), (width,0), (0,height)
		/// and (width,height) through a 4x4 matrix given as fixed-point ints. Each entry is divided
		/// by 4096, so 4096 becomes 1.0 and 409600 becomes 100. Vertex colors are white.
		/// </summary>
		protected override void OnDrawImageMatrix0(Image img, int[] matrix, int sx, int sy, int width, int height)
		{
			// The image is recorded even when the batch is full, so the flush still decrements its
			// count.
			if (pindex >= prim_max)
			{
				images[imageCount++] = img;
				return;
			}
			primitives[pindex].Mode = DrawMode.TriangleStrip;
			primitives[pindex].First = vindex;
			primitives[pindex].Count = 4;
			pindex++;

			Texture2D texture = ((ImageForPSM)img).Texture;
			Rectangle uv = img.UV;
			if (texform.texture != texture)
				texform.texture = texture;
			texform.disposed = false;

			float cu = uv.X;
			float cv = uv.Y;
			float cw = uv.Width * texture.Width;
			float ch = uv.Height * texture.Height;
			if (sx != 0)
				cu = uv.X + (sx / (float)texture.Width);
			if (sy != 0)
				cv = uv.Y + (sy / (float)texture.Height);
			if (cw != width)
				cw = width / (float)texture.Width;
			else
				cw = uv.Width;
			if (ch != height)
				ch = height /(float)texture.Height;
			else
				ch = uv.Height;
			float lu = cu;
			float lv = cv;
			float ru = cu + cw;
			float rv = cv;
			float du = cu;
			float dv = cv + ch;
			float ud = cu + cw;
			float ul = cv + ch;
			
			switch (flips[flipmode])
			{
				case 1:  // HREV
					cu = lu;
					lu = ru;
					ru = cu;
					cu = du;
					du = ud;
					ud = cu;
					break;
				case 2:  // VREV
					cv = lv;
					lv = dv;
					dv = cv;
					cv = rv;
					rv = ul;
					ul = cv;
					break;
				case 3:  // HVREV
					cu = lu;
					lu = ru;
					ru = cu;
					cu = du;
					du = ud;
					ud = cu;
					cv = lv;
					lv = dv;
					dv = cv;
					cv = rv;
					rv = ul;
					ul = cv;
					break;
				case 4:  // 回転＋水平反転
					cu = lu;
					cv = lv;
					lu = ru;
					lv = rv;
					ru = ud;
					rv = ul;
					ud = du;
					ul = dv;
					du = cu;
					dv = cv;
					break;
				case 5:  // 回転＋垂直反転
					cu = lu;
					cv = lv;
					lu = du;
					lv = dv;
					du = ud;
					dv = ul;
					ud = ru;
					ul = rv;
					ru = cu;
					rv = cv;
					break;
			}

			// Entries are copied in order, matrix[0..3] into the first row through matrix[12..15]
			// into the last.
			mtx.M11 = matrix[0] / 4096.0f;
			mtx.M12 = matrix[1] / 4096.0f;
			mtx.M13 = matrix[2] / 4096.0f;
			mtx.M14 = matrix[3] / 4096.0f;
			mtx.M21 = matrix[4] / 4096.0f;
			mtx.M22 = matrix[5] / 4096.0f;
			mtx.M23 = matrix[6] / 4096.0f;
			mtx.M24 = matrix[7] / 4096.0f;
			mtx.M31 = matrix[8] / 4096.0f;
			mtx.M32 = matrix[9] / 4096.0f;
			mtx.M33 = matrix[10] / 4096.0f;
			mtx.M34 = matrix[11] / 4096.0f;
			mtx.M41 = matrix[12] / 4096.0f;
			mtx.M42 = matrix[13] / 4096.0f;
			mtx.M43 = matrix[14] / 4096.0f;
			mtx.M44 = matrix[15] / 4096.0f;

			vec.X = 0;
			vec.Y = 0;
			vec = mtx.TransformPoint(vec);
			vertexes[vindex * 3] = vec.X;
			vertexes[vindex * 3 + 1] = vec.Y;
			texcoords [vindex * 2] = lu;
			texcoords [vindex * 2 + 1] = lv;
			tcolors[vindex * 4] = 1.0f;
			tcolors[vindex * 4 + 1] = 1.0f;
			tcolors[vindex * 4 + 2] = 1.0f;
			tcolors[vindex * 4 + 3] = 1.0f;
			vindex++;

			vec.X = width;
			vec.Y = 0;
			vec = mtx.TransformPoint(vec);
			vertexes[vindex * 3] = vec.X;
			vertexes[vindex * 3 + 1] = vec.Y;
			texcoords[vindex * 2] = ru;
			texcoords[vindex * 2 + 1] = rv;
			tcolors[vindex * 4] = 1.0f;
			tcolors[vindex * 4 + 1] = 1.0f;
			tcolors[vindex * 4 + 2] = 1.0f;
			tcolors[vindex * 4 + 3] = 1.0f;
			vindex++;

			vec.X = 0;
			vec.Y = height;
			vec = mtx.TransformPoint(vec);
			vertexes[vindex * 3] = vec.X;
			vertexes[vindex * 3 + 1] = vec.Y;
			texcoords[vindex * 2+ 0] = du;
			texcoords[vindex * 2 + 1] = dv;
			tcolors[vindex * 4] = 1.0f;
			tcolors[vindex * 4 + 1] = 1.0f;
			tcolors[vindex * 4 + 2] = 1.0f;
			tcolors[vindex * 4 + 3] = 1.0f;
			vindex++;

			vec.X = width;
			vec.Y = height;
			vec = mtx.TransformPoint(vec);
			vertexes[vindex * 3] = vec.X;
			vertexes[vindex * 3 + 1] = vec.Y;
			texcoords[vindex * 2] = ud;
			texcoords[vindex * 2 + 1] = ul;
			tcolors[vindex * 4] = 1.0f;
			tcolors[vindex * 4 + 1] = 1.0f;
			tcolors[vindex * 4 + 2] = 1.0f;
			tcolors[vindex * 4 + 3] = 1.0f;
			vindex++;

			images[imageCount++] = img;
		}

		//--------------------------------------------------
		protected override void OnSetViewTrans0(int[] view)
		{
			// A new RenderItem is opened only if the current one already holds primitives, so
			// those keep their old matrix; when item3 is full the call returns and the previous
			// view stays in use.
			if (item3[icount3].pcount > 0)
			{
				if (icount3 + 1 >= item3.Length)
					return;
				icount3++;
				item3[icount3].pindex = pcount3;
			}
			// Entries other than M41, M42 and M43 are fixed point over 4096; those three are
			// stored unscaled.
			view3.M11= view[0] / 4096.0f;
			view3.M12= view[1] / 4096.0f;
			view3.M13= view[2] / 4096.0f;
			view3.M14= view[3] / 4096.0f;
			view3.M21= view[4] / 4096.0f;
			view3.M22= view[5] / 4096.0f;
			view3.M23= view[6] / 4096.0f;
			view3.M24= view[7] / 4096.0f;
			view3.M31= view[8] / 4096.0f;
			view3.M32= view[9] / 4096.0f;
			view3.M33= view[10] / 4096.0f;
			view3.M34= view[11] / 4096.0f;
			view3.M41= view[12];
			view3.M42= view[13];
			view3.M43= view[14];
			view3.M44= view[15] / 4096.0f;
			item3[icount3].wvp = proj3 * view3;
		}
		protected override void OnSetPerspective0(int zNear, int zFar, int angle)
		{
			// An angle of 2048 stands for pi, so 1024 gives a 90 degree field of view and f =
			// 1/tan(-pi/4) = -1. f fills both scale terms, and the M33, M34 and M43 terms form the
			// depth mapping from the near and far constants below.
			float _angle = angle /2048.0f * (float)Math.PI;
			float _near = 1.0f/10000.0f;
			float _far = 200000;
			float f = 1.0f / (float)Math.Tan(-_angle / 2);
			float aspect = f / 1.0f;
			
			proj3.M11 = f;		proj3.M12 = 0;		proj3.M13 = 0;				proj3.M14 = 0;
			proj3.M21 = 0;		proj3.M22 = aspect;	proj3.M23 = 0;				proj3.M24 = 0;
			proj3.M31 = 0;		proj3.M32 = 0;		proj3.M33 = _far / (_near - _far);	proj3.M34	= -1;
			proj3.M41 = 0;		proj3.M42 = 0;		proj3.M43 = _near * _far / (_near - _far);	proj3.M44 = 0;
		}
		protected override void OnSetClipRect3D0(int x, int y, int width, int height)
		{
			// Stored here and applied only while OnFlash0 draws.
			clip3.X = x ;
			clip3.Y = y ;
			clip3.Width = width ;
			clip3.Height = height ;
		}
		protected override void OnRenderFigure0(int id)
		{
		}
		/// <summary>
		/// Draws each bone's polygons as 2D triangle fans through the 2D batch with the white
		/// plane. Vertex table entries are fixed point over 4096 with z forced to 0, and each of a
		/// polygon's poly_num indexes becomes one vertex. An entry that is not a FigureForPSM
		/// returns without drawing.
		/// </summary>
		protected override void OnDrawFigure0(int id)
		{
			FigureForPSM fig = gFigureArray[id] as FigureForPSM;
			if (fig == null)
				return;
			
			int m_num = fig.GetBoneNum();
			int[] vtx = fig.GetVertexTbl();

			int j;
			for (int i = 0; i < m_num; i++)
			{
				FigureForPSM.PolyData[] p_polyDb = fig.GetBonePolyData(i);
				if (p_polyDb != null)
				{
					for (int p = 0; p < p_polyDb.Length; p++)
					{
						// When the 2D batch fills, the rest of the figure is dropped rather than
						// deferred.
						if (pindex >= prim_max)
							return;
						primitives[pindex].Mode = DrawMode.TriangleFan;
						primitives[pindex].First = vindex;
						primitives[pindex].Count = p_polyDb[p].poly_num;
						pindex++;
						texform.texture = m_planeTexture;
						texform.disposed = false;

						for (j = 0; j < p_polyDb[p].poly_num; j++)
						{
							int index = p_polyDb[p].vertex_index[j];
							vertexes[vindex * 3] = vtx[index * 3] / 4096.0f;
							vertexes[vindex * 3 + 1] = vtx[index * 3 + 1] / 4096.0f;
							vertexes[vindex * 3 + 2] = 0;
							texcoords[vindex * 2] = 0.0f;
							texcoords[vindex * 2 + 1] = 0.0f;
							tcolors[vindex * 4] = 1.0f;
							tcolors[vindex * 4 + 1] = 1.0f;
							tcolors[vindex * 4 + 2] = 1.0f;
							tcolors[vindex * 4 + 3] = 1.0f;
							vindex++;
						}
					}
				}
			}
		}
		/// <summary>
		/// Draws the 3D batch: the 3D arrays replace the 2D ones in the shared vertex buffer, and
		/// each item with primitives is drawn under the clip3 scissor with its own blend function
		/// and matrix, always sampling m_planeTexture. Afterwards all 3D counters reset and the
		/// default alpha blend and the 2D scissor are restored.
		/// </summary>
		protected override void OnFlash0()
		{
			ctx.SetScissor((int)clip3.X, (int)clip3.Y, (int)clip3.Width, (int)clip3.Height);

			texturesVtx.SetVertices(0, vertexes3);
			texturesVtx.SetVertices(1, texcoords3);
			texturesVtx.SetVertices(2, tcolors3);

			// icount3 is the index of the last item used, so 1 + icount3 items are visited.
			for (int i = 0; i < 1 + icount3; i++)
			{
				if (item3[i].pcount > 0)
				{
					ctx.SetBlendFunc(item3[i].blendMode, item3[i].blendSrc, item3[i].blendDst);
					textureShader.SetUniformValue(0, ref item3[i].wvp);
					ctx.SetShaderProgram(textureShader);
					ctx.SetVertexBuffer(0, texturesVtx);
					ctx.SetTexture(0,m_planeTexture);
					ctx.DrawArrays(primitives3, item3[i].pindex, item3[i].pcount);
					// Clearing the item here lets the next frame reuse it from pindex 0.
					item3[i].pcount = 0;
					item3[i].pindex = 0;
				}
			}
			vindex3 = 0;
			icount3 = 0;
			pcount3 = 0;
			attr3 = 0xFFFF;

			ctx.SetBlendFunc(BlendFuncMode.Add, BlendFuncFactor.SrcAlpha, BlendFuncFactor.OneMinusSrcAlpha);
			ctx.SetScissor((int)clip2.X, (int)clip2.Y, (int)clip2.Width, (int)clip2.Height);
		}
		/// <summary>
		/// Keeps a reference to the caller's array rather than a copy.
		/// </summary>
		protected override void OnSetPrimitiveTextureArray0(Image[] images)
		{
			textures3 = images;
		}
		protected override void OnSetPrimitiveTexture0(int index)
		{
			texIndex3 = index;
		}
		/// <summary>
		/// A change of attr closes the open item if it holds primitives and opens the next one with
		/// the same matrix, starting at pcount3. Bits 0x60 then pick the blend: 0x40 additive, 0x60
		/// reverse subtract, 0x20 or 0 normal alpha blend; attr 0x65 masks to 0x60 and selects
		/// reverse subtract.
		/// </summary>
		protected override void OnRenderPrimitives0(int type, int[] v, int offset, int length, int attr)
		{
			if (attr3 != attr)
			{
				if (item3[icount3].pcount > 0)
				{
					// With item3 full, the whole call is dropped.
					if (icount3 + 1 >= item3.Length)
						return;
					icount3++;
					item3[icount3].wvp = item3[icount3 - 1].wvp;
					item3[icount3].pindex = pcount3;
				}
				if ((attr & 0x60) == 0x40)
				{
					item3[icount3].blendMode = BlendFuncMode.Add;
					item3[icount3].blendSrc = BlendFuncFactor.SrcAlpha;
					item3[icount3].blendDst = BlendFuncFactor.One;
				}
				else if ((attr & 0x60) == 0x20)
				{
					item3[icount3].blendMode = BlendFuncMode.Add;
					item3[icount3].blendSrc = BlendFuncFactor.SrcAlpha;
					item3[icount3].blendDst = BlendFuncFactor.OneMinusSrcAlpha;
				}
				else if ((attr & 0x60) == 0x60)
				{
					item3[icount3].blendMode = BlendFuncMode.ReverseSubtract;
					item3[icount3].blendSrc = BlendFuncFactor.SrcAlpha;
					item3[icount3].blendDst = BlendFuncFactor.One;
				}
				else
				{
					item3[icount3].blendMode = BlendFuncMode.Add;
					item3[icount3].blendSrc = BlendFuncFactor.SrcAlpha;
					item3[icount3].blendDst = BlendFuncFactor.OneMinusSrcAlpha;
				}
				attr3 = attr;
			}

			// Only type 4 is handled. Each quad takes 12 ints, x, y, z for four corners, so quad j
			// starts at offset + 12j and becomes a 4-vertex fan with white color, zero texcoords
			// and normal (0,1,0).
			switch (type)
			{
				case 4:
					{
						for (int j = 0; j < length; j++)
						{
							int i = offset + j * type * 3;
							// Stops once all 512 slots of primitives3 are used.
							if (pcount3 >= primitives3.Length)
								break;
							primitives3[pcount3].Mode = DrawMode.TriangleFan;
							primitives3[pcount3].First = vindex3;
							primitives3[pcount3].Count = 4;

							item3[icount3].pcount++;
							pcount3++;
							for(int i2 = 0; i2 < type; i2++)
							{
								vertexes3[vindex3 * 3] = v[i + i2 * 3];
								vertexes3[vindex3 * 3 + 1] = v[i + i2 * 3 + 1];
								vertexes3[vindex3 * 3 + 2] = v[i + i2 * 3 + 2];
								tcolors3[vindex3 * 4] = 1.0f;
								tcolors3[vindex3 * 4 + 1] = 1.0f;
								tcolors3[vindex3 * 4 + 2] = 1.0f;
								tcolors3[vindex3 * 4 + 3] = 1.0f;
								texcoords3[vindex3 * 2] = 0;
								texcoords3[vindex3 * 2 + 1] = 0;
								normal3[vindex3 * 3] = 0;
								normal3[vindex3 * 3 + 1] = 1.0f;
								normal3[vindex3 * 3 + 2] = 0;
								vindex3++;
							}
						}
					}
					break;

			}
		}

		/// <summary>
		/// Textured variant of OnRenderPrimitives0: texcoords come from t, two ints per corner and
		/// 8 per quad starting at offset + 8j, divided by 2048 and added to the selected image's UV
		/// origin, so a t value of 1024 shifts u by 0.5.
		/// </summary>
		protected override void OnRenderPrimitivesT(int type, int[] v, int[] t, int offset, int length, int attr)
		{
			// textures3 must be set and texIndex3 in range before this is called.
			Image img = textures3[texIndex3];
			Rectangle uv = img.UV;

			if (attr3 != attr)
			{
				if (item3[icount3].pcount > 0)
				{
					if (icount3 + 1 >= item3.Length)
						return;
					icount3++;
					item3[icount3].wvp = item3[icount3 - 1].wvp;
					item3[icount3].pindex = pcount3;
				}
				if ((attr & 0x60) == 0x40)
				{
					item3[icount3].blendMode = BlendFuncMode.Add;
					item3[icount3].blendSrc = BlendFuncFactor.SrcAlpha;
					item3[icount3].blendDst = BlendFuncFactor.One;
				}
				else if ((attr & 0x60) == 0x20)
				{
					item3[icount3].blendMode = BlendFuncMode.Add;
					item3[icount3].blendSrc = BlendFuncFactor.SrcAlpha;
					item3[icount3].blendDst = BlendFuncFactor.OneMinusSrcAlpha;
				}
				else if ((attr & 0x60) == 0x60)
				{
					item3[icount3].blendMode = BlendFuncMode.ReverseSubtract;
					item3[icount3].blendSrc = BlendFuncFactor.SrcAlpha;
					item3[icount3].blendDst = BlendFuncFactor.One;
				}
				else
				{
					item3[icount3].blendMode = BlendFuncMode.Add;
					item3[icount3].blendSrc = BlendFuncFactor.SrcAlpha;
					item3[icount3].blendDst = BlendFuncFactor.OneMinusSrcAlpha;
				}
				attr3 = attr;
			}

			switch (type)
			{
				case 4:
				{
					for (int j = 0; j < length; j++)
					{
						int ti = offset + j * type * 2;
						int i = offset + j * type * 3;
						if (pcount3 >= primitives3.Length)
							break;
						primitives3[pcount3].Mode = DrawMode.TriangleFan;
						primitives3[pcount3].First = vindex3;
						primitives3[pcount3].Count = 4;

						item3[icount3].pcount++;
						pcount3++;
						for (int i2 = 0; i2 < type; i2++)
						{
							vertexes3[vindex3 * 3] = v[i + i2 * 3];
							vertexes3[vindex3 * 3 + 1] = v[i + i2 * 3 + 1];
							vertexes3[vindex3 * 3 + 2] = v[i + i2 * 3 + 2];
							tcolors3[vindex3 * 4] = 1.0f;
							tcolors3[vindex3 * 4 + 1] = 1.0f;
							tcolors3[vindex3 * 4 + 2] = 1.0f;
							tcolors3[vindex3 * 4 + 3] = 1.0f;
							texcoords3[vindex3 * 2] = uv.X + (t[ti + i2 * 2] / (2048.0f));
							texcoords3[vindex3 * 2 + 1] = uv.Y + (t[ti + i2 * 2 + 1] / (2048.0f));
							normal3[vindex3 * 3] = 0;
							normal3[vindex3 * 3 + 1] = 1.0f;
							normal3[vindex3 * 3 + 2] = 0;
							vindex3++;
						}
					}
				}
					break;
				default:
					break;
			}
		}

		protected override void OnExecuteCommandPrimitives(int type, int[] cmds, int param, int length)
		{
			int i;
			// attr is fixed at 0, so any item opened here gets the normal alpha blend.
			int attr = 0;

			if (attr3 != attr)
			{
				if (item3[icount3].pcount > 0)
				{
					if (icount3 + 1 >= item3.Length)
						return;
					icount3++;
					item3[icount3].wvp = item3[icount3 - 1].wvp;
					item3[icount3].pindex = pcount3;
				}
				if ((attr & 0x60) == 0x40)
				{
					item3[icount3].blendMode = BlendFuncMode.Add;
					item3[icount3].blendSrc = BlendFuncFactor.SrcAlpha;
					item3[icount3].blendDst = BlendFuncFactor.One;
				}
				else if ((attr & 0x60) == 0x20)
				{
					item3[icount3].blendMode = BlendFuncMode.Add;
					item3[icount3].blendSrc = BlendFuncFactor.SrcAlpha;
					item3[icount3].blendDst = BlendFuncFactor.OneMinusSrcAlpha;
				}
				else if ((attr & 0x60) == 0x60)
				{
					item3[icount3].blendMode = BlendFuncMode.ReverseSubtract;
					item3[icount3].blendSrc = BlendFuncFactor.SrcAlpha;
					item3[icount3].blendDst = BlendFuncFactor.One;
				}
				else
				{
					item3[icount3].blendMode = BlendFuncMode.Add;
					item3[icount3].blendSrc = BlendFuncFactor.SrcAlpha;
					item3[icount3].blendDst = BlendFuncFactor.OneMinusSrcAlpha;
				}
				attr3 = attr;
			}

			// Type 4 reads 12 ints per quad from the start of cmds. Type 5 reads 5 ints per
			// record, x, y, z, w, h, and expands them to the corners (x,y), (x+w,y), (x+w,y+h),
			// (x,y+h) at depth z; the record 10, 20, 0, 30, 40 gives (10,20), (40,20), (40,60),
			// (10,60). Other types return.
			switch (type)
			{
				default:
					return;
					
				case 4 :
					for (i = 0; i < length; i++) {
						int curr = i * type * 3;
						if (pcount3 >= primitives3.Length)
							break;
						primitives3[pcount3].Mode = DrawMode.TriangleFan;
						primitives3[pcount3].First = vindex3;
						primitives3[pcount3].Count = 4;

						item3[icount3].pcount++;
						pcount3++;
						for (int j = 0; j < type; j++) {
							vertexes3[vindex3 * 3] = cmds[curr + j * 3];
							vertexes3[vindex3 * 3 + 1] = cmds[curr + j * 3 + 1];
							vertexes3[vindex3 * 3 + 2] = cmds[curr + j * 3 + 2];
							tcolors3[vindex3 * 4] = 1.0f;
							tcolors3[vindex3 * 4 + 1] = 1.0f;
							tcolors3[vindex3 * 4 + 2] = 1.0f;
							tcolors3[vindex3 * 4 + 3] = 1.0f;
							texcoords3[vindex3 * 2] = 0;
							texcoords3[vindex3 * 2 + 1] = 0;
							normal3[vindex3 * 3] = 0;
							normal3[vindex3 * 3 + 1] = 1.0f;
							normal3[vindex3 * 3 + 2] = 0;
							vindex3++;
						}
					}
					break;
				case 5:
					for (i = 0; i < length; i++) {
						int curr = i * type;
						if (pcount3 >= primitives3.Length)
							break;
						primitives3[pcount3].Mode = DrawMode.TriangleFan;
						primitives3[pcount3].First = vindex3;
						primitives3[pcount3].Count = 4;

						item3[icount3].pcount++;
						pcount3++;

						vertexes3[vindex3 * 3] = cmds[curr];
						vertexes3[vindex3 * 3 + 1] = cmds[curr + 1];
						vertexes3[vindex3 * 3 + 2] = cmds[curr + 2];
						tcolors3[vindex3 * 4] = 1.0f;
						tcolors3[vindex3 * 4 + 1] = 1.0f;
						tcolors3[vindex3 * 4 + 2] = 1.0f;
						tcolors3[vindex3 * 4 + 3] = 1.0f;
						texcoords3[vindex3 * 2] = 0;
						texcoords3[vindex3 * 2 + 1] = 0;
						normal3[vindex3 * 3] = 0;
						normal3[vindex3 * 3 + 1] = 1.0f;
						normal3[vindex3 * 3 + 2] = 0;
						vindex3++;

						vertexes3[vindex3 * 3] = cmds[curr] + cmds[curr + 3];
						vertexes3[vindex3 * 3 + 1] = cmds[curr + 1];
						vertexes3[vindex3 * 3 + 2] = cmds[curr + 2];
						tcolors3[vindex3 * 4] = 1.0f;
						tcolors3[vindex3 * 4 + 1] = 1.0f;
						tcolors3[vindex3 * 4 + 2] = 1.0f;
						tcolors3[vindex3 * 4 + 3] = 1.0f;
						texcoords3[vindex3 * 2] = 0;
						texcoords3[vindex3 * 2 + 1] = 0;
						normal3[vindex3 * 3] = 0;
						normal3[vindex3 * 3 + 1] = 1.0f;
						normal3[vindex3 * 3 + 2] = 0;
						vindex3++;

						vertexes3[vindex3 * 3] = cmds[curr] + cmds[curr + 3];
						vertexes3[vindex3 * 3 + 1] = cmds[curr + 1] + cmds[curr + 4];
						vertexes3[vindex3 * 3 + 2] = cmds[curr + 2];
						tcolors3[vindex3 * 4] = 1.0f;
						tcolors3[vindex3 * 4 + 1] = 1.0f;
						tcolors3[vindex3 * 4 + 2] = 1.0f;
						tcolors3[vindex3 * 4 + 3] = 1.0f;
						texcoords3[vindex3 * 2] = 0;
						texcoords3[vindex3 * 2 + 1] = 0;
						normal3[vindex3 * 3] = 0;
						normal3[vindex3 * 3 + 1] = 1.0f;
						normal3[vindex3 * 3 + 2] = 0;
						vindex3++;

						vertexes3[vindex3 * 3] = cmds[curr];
						vertexes3[vindex3 * 3 + 1] = cmds[curr + 1] + cmds[curr + 4];
						vertexes3[vindex3 * 3 + 2] = cmds[curr + 2];
						tcolors3[vindex3 * 4] = 1.0f;
						tcolors3[vindex3 * 4 + 1] = 1.0f;
						tcolors3[vindex3 * 4 + 2] = 1.0f;
						tcolors3[vindex3 * 4 + 3] = 1.0f;
						texcoords3[vindex3 * 2] = 0;
						texcoords3[vindex3 * 2 + 1] = 0;
						normal3[vindex3 * 3] = 0;
						normal3[vindex3 * 3 + 1] = 1.0f;
						normal3[vindex3 * 3 + 2] = 0;
						vindex3++;
					}
					break;
			}
		}
		/// <summary>
		/// src and dst arrive as 0..255 and are stored as 0..1 ratios; a src of 255 keeps
		/// OnFillRect0's alpha and 128 roughly halves it.
		/// </summary>
		protected override void OnSetRenderMord0(int ope, int src, int dst)
		{
			render_mode = ope;
			src_ratio = src / 255.0f;
			dst_ratio = dst / 255.0f;
		}

		/// <summary>
		/// Loads the compiled shader embedded as a manifest resource and throws
		/// FileNotFoundException when it is absent; ReadExactly fills the whole buffer or throws.
		/// Attributes 0 and 1 bind position and texcoord, and uniform 0 is WorldViewProj, the slot
		/// every SetUniformValue(0, ...) call here writes.
		/// </summary>
		private static ShaderProgram CreateTextureShader()
		{
			string fileName = "iGraphics.shaders.Texture.cgx";

			Assembly myAssembly = Assembly.GetExecutingAssembly();
			myAssembly.GetManifestResourceNames();  // ASSEMBLY.resourcesを参照できないとテクスチャバイナリが読み込めない


			ManifestResourceInfo info = myAssembly.GetManifestResourceInfo(fileName);
			if (info == null)
				throw new System.IO.FileNotFoundException("File not found.", fileName);
			using Stream stream = myAssembly.GetManifestResourceStream(fileName);
			byte[] data = new byte[stream.Length];
			stream.ReadExactly(data, 0, data.Length);
			ShaderProgram program = new ShaderProgram(data);

			program.SetAttributeBinding(0, "a_Position");
			program.SetAttributeBinding(1, "a_TexCoord");
			program.SetUniformBinding(0, "WorldViewProj");

			return program;
		}
		/// <summary>
		/// Loads a position-only shader the same way, with the same uniform slot.
		/// </summary>
		private static ShaderProgram CreateColorShader()
		{
			string fileName = "iGraphics.shaders.Simple.cgx";

			Assembly myAssembly = System.Reflection.Assembly.GetExecutingAssembly();
			ManifestResourceInfo info = myAssembly.GetManifestResourceInfo(fileName);
			if (info == null)
				throw new FileNotFoundException("File not found.", fileName);
			using Stream stream = myAssembly.GetManifestResourceStream(fileName);
			Byte[] data = new Byte[stream.Length];
			stream.ReadExactly(data, 0, data.Length);
			ShaderProgram program = new ShaderProgram(data);
			
			program.SetAttributeBinding(0, "a_Position");
			program.SetUniformBinding(0, "WorldViewProj");

			return program;
		}

		/// <summary>
		/// Flushes the 2D batch: the vertex buffer is refilled from the 2D arrays, since OnFlash0
		/// may have left 3D data in it, and everything queued is drawn in one call with wvp. A
		/// texture made for this batch is then freed. Each image drawn since the last flush has its
		/// count decremented and is disposed at zero when its dispose flag is set; an image drawn
		/// twice appears twice and reaches zero only after both.
		/// </summary>
		protected override void OnChangeCommand(int prevCommand)
		{
			// An empty batch draws nothing, but the cleanup below still runs.
			if (pindex > 0 && vindex > 0)
			{
				if (texform.texture != null)
				{
					textureShader.SetUniformValue(0, ref wvp);
					texturesVtx.SetVertices(0, vertexes);
					texturesVtx.SetVertices(1, texcoords);
					texturesVtx.SetVertices(2, tcolors);
					ctx.SetShaderProgram(textureShader);
					ctx.SetVertexBuffer(0,texturesVtx);
					ctx.SetTexture(0, texform.texture);
				}
				// Without a recorded texture, the draw uses whatever shader, vertex buffer and
				// texture are already bound on the context.
				ctx.DrawArrays(primitives, 0,  pindex);
			}
			if (texform.texture != null)
			{
				if(texform.disposed){
					texform.texture.Dispose();
				}
				texform.texture = null;
			}
			pindex = 0;
			vindex = 0;
			
			for(int i = 0; i < imageCount; i++)
			{
				images[i].count--;
				if(images[i].count == 0 && images[i].dispose){
					images[i].Dispose();
				}
				images[i] = null;
			}
			imageCount = 0;
		}
    }
}
