/*
 * Records drawing calls from a game thread into a fixed ring of reusable Command slots, and
 * replays them later on the drawing side. During replay each command is dispatched to an
 * overridable On* hook that a platform subclass implements. Recording methods fill the slot at
 * inIndex and advance it modulo the ring length, while DrawWait reads from outIndex. A frame is
 * the span between lock0 and unlock0: lock0 takes the monitor on this instance, and unlock0
 * releases it and raises regCount, which DrawWait reads to learn how many complete frames to
 * replay. Matrix and primitive arguments are copied into a second ring of pooled int arrays, so
 * the caller may reuse its buffers at once. During replay, OnDrawCommand tracks the last command
 * group and texture and calls OnChangeCommand when a batch must end.
 */
using System;

namespace iGraphics
{
	/// <summary>
	/// 記録と再生を行うレンダリングコンテキストを表すクラスです。
	/// </summary>
	/// <remarks>
	/// コマンドのバッファ記録と再生を行う構造はゲーム側にマルチスレッドを
	/// 利用して安全に行うために設けられています。記録側と再生側のプロセスの
	/// データ同期は記録側が lock() メソッドを発行することで開始し、必ず
	/// unlock() メソッドによってデータ同期を終了させてください。
	/// </remarks>
	public class Context : IDisposable
	{
		/*	コマンド番号は上位の見出し部分と下位の中身部分からなり、
		 *	見出しは呼出先（オブジェクト種類）、中身は具体的な処理に分けられる。
		 */

		//	SYSTEM
		protected const int kSetEnabled = 0x10001;
		/// <summary>
		/// OnDrawCommand compares only the bits of these numbers selected by 0xff00; for example
		/// 0x28002 masks to 0x8000, while 0x40003 masks to 0 and takes no part in that comparison.
		/// </summary>
		protected const int kSetOrigin0 = 0x28002;
		protected const int kSetClip0 = 0x40003;
		protected const int kSetClip1 = 0x40104;
		protected const int kClipRect0 = 0x81005;
		protected const int kClearClip0 = 0x81006;
		protected const int kCopyArea0 = 0x100007;

		//	DEVICE3
		protected const int kSetFont0 = 0x200008;
		protected const int kSetColor0 = 0x1080009;
		protected const int kSetLineStyle0 = 0x80000A;
		protected const int kDrawImage0 = 0x100200B;

		//	CANVAS
		protected const int kDrawLine0 = 0x8200C;
		protected const int kDrawRect0 = 0x8200D;
		protected const int kFillRect0 = 0x8200E;
		protected const int kClearRect0 = 0x8100F;
		protected const int kDrawPolyline0 = 0x81010;
		protected const int kFillPolygon0 = 0x81011;
		protected const int kRoundRect0 = 0x81012;
		protected const int kDrawString0 = 0x2004013;
		protected const int kDrawString1 = 0x1002014;
		protected const int kDrawChars0 = 0x4004015;

		//	CONTEXT
		protected const int kLock0 = 0x10000016;
		protected const int kUnlock0 = 0x20008017;
		protected const int kSetFlipMode0 = 0x1000018;
		protected const int kSetFrameBuffer0 = 0x20008019;

		//	iGraphics拡張
		protected const int kDrawArc0 = 0x8201A;
		protected const int kFillArc0 = 0x8201B;

		//	3D
		protected const int kDrawImageMatrix0 = 0x100201C;
		protected const int kSetViewTrans0 = 0x8001D;
		protected const int kSetViewTransI = 0x8001E;
		protected const int kSetPerspective0 = 0x8001F;
		protected const int kSetClipRect3D0 = 0x80020;
		protected const int kRenderFigure0 = 0x80021;
		protected const int kFlash0 = 0x80122;
		protected const int kSetPrimitiveTextureArray0 = 0x80023;
		protected const int kSetPrimitiveTexture0 = 0x80024;
		protected const int kDrawFigure0 = 0x80025;
		protected const int kRenderPrimitives0 = 0x80026;
		protected const int kRenderPrimitivesT = 0x80027;
		protected const int kExecuteCommandPrimitives = 0x80028;

		protected const int kSetRenderMode0 = 0x1080029;

		/// <summary>
		/// Settings given at construction; the sizes of the int-array pool are read from it.
		/// </summary>
		public Config Config;

		////////////////////////////////////////////////////////////////

		protected class Command
		{
			/// <summary>
			/// Number passed by the caller with each command; OnDrawCommand dispatches on no and
			/// does not pass id to the hooks.
			/// </summary>
			public int		id;
			/// <summary>
			/// One of the k* command numbers; it decides which of the payload fields below are
			/// meaningful for this slot.
			/// </summary>
			public int		no;
			/// <summary>
			/// i0 to i5 hold integer arguments in the order the recording method stores them, and
			/// the matching case in OnDrawCommand reads them back in that order.
			/// </summary>
			public int		i0;
			public int		i1;
			public int		i2;
			public int		i3;
			public int		i4;
			public int		i5;
			/// <summary>
			/// Holds either the caller's own array (polylines, polygons) or a pooled array from
			/// gIntArray; OnDrawCommand clears the pooled references after replay.
			/// </summary>
			public int[]	ia0;
			public int[]	ia1;
			public char[]	ca0;
			public string	s0;
			/// <summary>
			/// drawImage0 and drawImageMatrix0 raise this image's count when they store it, so it
			/// stays alive until the command is replayed or skipped.
			/// </summary>
			public Image	im0;
			public Image[]	ima0;
		}

		/// <summary>
		/// Ring of preallocated slots shared by the recording and replay threads; slots are
		/// overwritten in place, so all recorded but not yet replayed commands must fit in its
		/// 10240 entries.
		/// </summary>
		private Command[]	commands;
		/// <summary>
		/// Next slot to write; only the recording methods advance it.
		/// </summary>
		private int			inIndex;
		/// <summary>
		/// Next slot to replay; only DrawWait advances it.
		/// </summary>
		private int			outIndex;
		/// <summary>
		/// Set by unlock0 to the slot of that frame's lock command.
		/// </summary>
		private int			startIndex;
		/// <summary>
		/// Slot of the lock command of the frame now being recorded, saved by lock0.
		/// </summary>
		private int			stackIndex;

		/// <summary>
		/// Last replayed command whose number has nonzero bits under 0xff00; it is compared with
		/// each new command to detect a switch of group.
		/// </summary>
		private int			oldFnc;
		/// <summary>
		/// Frames closed by unlock0 but not yet replayed; it is changed through Interlocked because
		/// recording and replay run on different threads.
		/// </summary>
		private int			regCount;

		private int			ctxId;
		/// <summary>
		/// Set by Exit; DrawWait checks it before each command.
		/// </summary>
		private bool		IsExit;
		/// <summary>
		/// When true, DrawWait draws only the last pending frame and passes over the earlier ones.
		/// </summary>
		private bool		IsSkip;
		/// <summary>
		/// Number of the previously replayed command, or -1 at the start of a frame, so the first
		/// command of a frame sends no change notice.
		/// </summary>
		private int			cmdNo = -1;
		/// <summary>
		/// Texture ID of the last drawing, 0 after untextured drawing, and -1 after a reset.
		/// </summary>
		private int			texId = -1;

		/// <summary>
		/// Pool of intArrayCount arrays of intArraySize ints each. Each copy takes the next array
		/// in turn, so a pooled array is overwritten after intArrayCount more copies, and every
		/// copy must fit in intArraySize.
		/// </summary>
		private int[][]		gIntArray;
		/// <summary>
		/// Index of the next pooled array to use, advanced modulo the pool length.
		/// </summary>
		private int			gArrayIndex;

		protected Figure[]	gFigureArray;
		protected int		gFigureIndex;

		/// <summary>
		/// The single instance handed out by CreateContext and returned by GetContext.
		/// </summary>
		private static Context system;
		
		/// <summary>
		/// グラフィックスコンテキストを生成します。
		/// </summary>
		/// <remarks>
		/// 設定情報 (Config) は省略 (null指定) することができます。
		/// </remarks>
		/// <param name="id">コンテキストに付けられた一意な ID。</param>
		/// <param name="context">依存するプラットフォームのグラフィックス用オブジェクト。</param>
		/// <param name="config">コンテキストの動作設定情報。</param>
		static public Context CreateContext(int id, object context, Config config)
		{
			// Only the first call builds a context; later calls return the existing one and ignore
			// their arguments until DisposeContext clears it.
			if(system == null) {
				// A null config is replaced by the default settings, since the constructor reads
				// the pool sizes from it.
				if(config == null) config = iGraphics.Config.Default;
				system = new ContextForPSM(id, context, config);
			}
			return system;
		}

		/// <summary>
		/// グラフィックスコンテキストの所有を放棄してメモリを解放します。
		/// </summary>
		/// <param name="ctx">放棄したいグラフィックスコンテキスト。</param>
		static public void DisposeContext(Context ctx)
		{
			// Clears the shared instance only when ctx is that instance, so disposing another
			// context leaves GetContext unchanged.
			if(system == ctx) system = null;
			if(ctx != null) {
				ctx.Dispose();
				ctx = null;
			}
		}

		/// <summary>
		/// グラフィックスコンテキストを返します。
		/// </summary>
		static public Context GetContext()
		{
			return system;
		}

		/// <summary>
		/// Allocates every command slot and pooled array up front so that recording never
		/// allocates; config must not be null because its pool sizes are read here.
		/// </summary>
		internal Context(int id, Config config)
		{
			Config = config;
			commands = new Command[10240];
			for(int i = 0; i < commands.Length; i++) {
				commands[i] = new Command();
			}

			gIntArray = new int[config.intArrayCount][];
			for(int i = 0; i < config.intArrayCount; i++) {	
				gIntArray[i] = new int[config.intArraySize];
			}
			
			gArrayIndex = 0;

			inIndex = 0;
			outIndex = 0;
			startIndex = 0;
			ctxId = id;
		}

		/// <summary>
		/// Runs the same reset as Dispose when the object is collected.
		/// </summary>
		~Context()
		{
			Dispose(true);
		}

		/// <summary>
		/// このクラスのインスタンスが使用したリソースを破棄します。
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// このクラスのインスタンスが使用したリソースを破棄します。
		/// </summary>
		/// <param name="disposing">
		/// Dispose メソッドから呼出された時のみ true、それ以外は false の値。
		/// </param>
		protected virtual void Dispose(bool disposing)
		{
			// With regCount at 0, a following DrawWait finds no frames and replays nothing.
			regCount = 0;
			cmdNo = -1;
			texId = -1;

			inIndex = 0;
			outIndex = 0;
			startIndex = 0;

			// After the slots and the ring are dropped, the context must not record again, since
			// every recording method indexes commands.
			if(commands != null) {
				for(int i = 0; i < commands.Length; i++)
					commands[i] = null;
				commands = null;
			}
		}

		/// <summary>
		/// このクラスの初期化を行います。
		/// </summary>
		/// <param name="fnts">システムで使用するフォント群。</param>
		/// <param name="width">スクリーンの横幅。</param>
		/// <param name="height">スクリーンの縦幅。</param>
		/// <param name="skip">イベントを間引くかどうか。</param>
		public virtual void Init(Font[] fnts, int width, int height, bool skip)
		{
			// Sets the skip mode and empties the ring by putting all indices back at zero, which
			// discards any frames recorded but not yet replayed.
			IsSkip = skip;

			// Clears an earlier Exit so that DrawWait replays again.
			IsExit = false;
			regCount = 0;
			cmdNo = -1;
			texId = -1;
			inIndex = 0;
			outIndex = 0;
			startIndex = 0;
		}

		/// <summary>
		/// このクラスの終了を行います。
		/// </summary>
		public virtual void Term()
		{
		}

		/// <summary>
		/// DrawWait() での描画処理を終了させます。
		/// </summary>
		public void Exit()
		{
			// DrawWait tests this flag before each command, so replay stops between commands, not
			// inside one.
			IsExit = true;
		}

		/// <summary>
		/// 現在のフレームバッファを変更します。
		/// </summary>
		public virtual void SetCurrentFrameBuffer(object fb, int width, int height)
		{
		}

		//	Internal Texture

		internal virtual int AddAtlasTexture(out Sce.PlayStation.Core.Rectangle uv, int width, int height, out int index, int start)
		{
			// The base version reports no atlas space (identity rectangle, index -1, result -1);
			// the texture hooks here only have effect when a subclass overrides them.
			uv = Sce.PlayStation.Core.Rectangle.Identity;
			index = -1;
			return -1;
		}

		internal virtual int AddFigure(Figure fig)
		{
			return -1;
		}

		internal virtual object SetAtlasTexturePixels(int index, byte[] bytes, Sce.PlayStation.Core.Rectangle uv)
		{
			return null;
		}

		internal virtual void ReleaseAtlasTexture(Sce.PlayStation.Core.Rectangle uv, int texIndex, int uvIndex)
		{
		}

		internal virtual object GetFrameBuffer(int index)
		{
			return null;
		}

		/// <summary>
		/// Without an override there are no atlas textures to report.
		/// </summary>
		public virtual int GetAtlasTextureCount()
		{
			return 0;
		}

		public virtual object GetAtlasTexture(int index)
		{
			return null;
		}
		
		//	Draw System

		public void DrawWait()
		{
			Command command;
			int count, left;
			// Takes one snapshot of the completed frame count; frames closed during this call are
			// left for the next call, because only count is subtracted at the end.
			count = left = regCount;

			// left drops only when an unlock command is read, so the loop runs through to the end
			// of the count-th frame.
			while(left > 0) {
				if(IsExit) break;
				command = commands[outIndex];
				// The read index advances before the slot is examined, so a null slot is passed
				// over, not retried.
				outIndex = (outIndex + 1) % commands.Length;
				if(command == null) {
					Console.WriteLine("DrawWait: command null.");
				}
				else {
					// With skipping on, only the last pending frame (left == 1) is drawn; with
					// three frames pending, the first two are passed over and the third is
					// replayed.
					if(IsSkip == false || left == 1)
						OnDrawCommand(command);
					else if(command.no == kDrawImage0 || command.no == kDrawImageMatrix0) {
						command.im0.count--;
						if(command.im0.count == 0 && command.im0.dispose) {
							command.im0.Dispose();
						}
					}
					// The end of a frame resets cmdNo, so the next frame's first command sends no
					// change notice for this frame's last one.
					if(command.no == kUnlock0) {
						cmdNo = -1;
						left--;
					}
				}
			}
			// Subtracted atomically because unlock0 may raise regCount on the recording thread at
			// the same moment.
			System.Threading.Interlocked.Add(ref regCount, -count);
		}

		//	SYSTEM

		/// <summary>
		/// コンテキストを有効にします。
		/// </summary>
		public void setEnabled(int id, int flag)
		{
			// Every recording method follows this pattern: fill the slot at inIndex, then advance
			// inIndex modulo the ring length. Fields it does not write keep values from an earlier
			// use of the slot.
			Command command = commands[inIndex];
			command.id = id;
			command.no = kSetEnabled;
			command.i0 = flag;
			inIndex = (inIndex + 1) % commands.Length;
		}

		/// <summary>
		/// 座標原点を設定します。
		/// </summary>
		public void setOrigin0(int id, int x, int y)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kSetOrigin0;
			command.i0 = x;
			command.i1 = y;
			inIndex = (inIndex + 1) % commands.Length;
		}

		/// <summary>
		/// 描画可能なエリアを絶対座標でクリッピングします。
		/// </summary>
		public void setClip0(int id, int x, int y, int width, int height)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kSetClip0;
			command.i0 = x;
			command.i1 = y;
			command.i2 = width;
			command.i3 = height;
			inIndex = (inIndex + 1) % commands.Length;
		}

		/// <summary>
		/// 描画可能なエリアを相対座標でクリッピングします。
		/// </summary>
		public void setClip1(int id, int x, int y, int width, int height)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kSetClip1;
			command.i0 = x;
			command.i1 = y;
			command.i2 = width;
			command.i3 = height;
			inIndex = (inIndex + 1) % commands.Length;
		}

		/// <summary>
		/// 現在のクリップ領域を指定した矩形でクリッピングし直します。
		/// </summary>
		public void clipRect0(int id, int x, int y, int width, int height)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kClipRect0;
			command.i0 = x;
			command.i1 = y;
			command.i2 = width;
			command.i3 = height;
			inIndex = (inIndex + 1) % commands.Length;
		}

		/// <summary>
		/// クリップをリセットして画面全体にクリップ領域を広げます。
		/// </summary>
		public void clearClip0(int id)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kClearClip0;
			inIndex = (inIndex + 1) % commands.Length;
		}

		/// <summary>
		/// 現在表示されているエリアをコピーします。
		/// </summary>
		public void copyArea0(int id, int x, int y, int width, int height, int dx, int dy)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kCopyArea0;
			command.i0 = x;
			command.i1 = y;
			command.i2 = width;
			command.i3 = height;
			command.i4 = dx;
			command.i5 = dy;
			inIndex = (inIndex + 1) % commands.Length;
		}

		//	DEVICE3
		/// <summary>
		/// デバイスのフォント情報を設定します。
		/// </summary>
		public void setFont0(int id, int face, int style, int size)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kSetFont0;
			command.i0 = face;
			command.i1 = style;
			command.i2 = size;
			inIndex = (inIndex + 1) % commands.Length;
		}

		/// <summary>
		/// デバイスの描画色を変更します。
		/// </summary>
		public void setColor0(int id, int c)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kSetColor0;
			command.i0 = c;
			inIndex = (inIndex + 1) % commands.Length;
		}

		/// <summary>
		/// 線の太さを変更します。
		/// </summary>
		public void setLineStyle0(int id, int dot, int style)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kSetLineStyle0;
			command.i0 = dot;
			command.i1 = style;
			inIndex = (inIndex + 1) % commands.Length;
		}

		/// <summary>
		/// 画像を描画します。
		/// </summary>
		/// <param name="id">フレームバッファの番号。</param>
		/// <param name="img">変形 (拡大縮小) させない画像。</param>
		/// <param name="dx">描画先の X 座標。</param>
		/// <param name="dy">描画先の Y 座標。</param>
		/// <param name="sx">参照する画像の X 座標。</param>
		/// <param name="sy">参照する画像の Y 座標。</param>
		/// <param name="width">参照する画像の横幅。</param>
		/// <param name="height">参照する画像の縦幅。</param>
		public void drawImage0(int id, Image img, int dx, int dy, int sx, int sy, int width, int height)
		{
			// Raising the count before recording keeps the image from being disposed while a
			// command still refers to it.
			img.count++;
			Command command = commands[inIndex];
			command.id = id;
			command.no = kDrawImage0;
			command.im0 = img;
			command.i0 = dx;
			command.i1 = dy;
			command.i2 = sx;
			command.i3 = sy;
			command.i4 = width;
			command.i5 = height;
			inIndex = (inIndex + 1) % commands.Length;
		}

		//	CANVAS
		/// <summary>
		/// 変形マトリクスを使用して画像を描画します。
		/// </summary>
		/// <param name="id">フレームバッファの番号。</param>
		/// <param name="img">描画する画像。</param>
		/// <param name="matrix">変形マトリクス。</param>
		/// <param name="sx">参照する画像の X 座標。</param>
		/// <param name="sy">参照する画像の Y 座標。</param>
		/// <param name="width">参照する画像の横幅。</param>
		/// <param name="height">参照する画像の縦幅。</param>
		public void drawImageMatrix0(int id, Image img,
									 int[] matrix,
									 int sx, int sy, int width, int height)
		{
			img.count++;
			// Copies 16 ints into the next pooled array, so the caller may change its matrix after
			// the call; matrix must hold at least 16 values.
			Array.Copy(matrix, 0, gIntArray[gArrayIndex], 0, 16);
			Command command = commands[inIndex];
			command.id = id;
			command.no = kDrawImageMatrix0;
			command.im0 = img;
			command.ia0 = gIntArray[gArrayIndex];
			command.i0 = sx;
			command.i1 = sy;
			command.i2 = width;
			command.i3 = height;
			inIndex = (inIndex + 1) % commands.Length;
			// Advanced after the command has taken its array, so the next copy goes to a different
			// pooled array.
			gArrayIndex = (gArrayIndex + 1) % gIntArray.Length;
		}

		/// <summary>
		/// 線分を描きます。
		/// </summary>
		public void drawLine0(int id, int x1, int y1, int x2, int y2)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kDrawLine0;
			command.i0 = x1;
			command.i1 = y1;
			command.i2 = x2;
			command.i3 = y2;
			inIndex = (inIndex + 1) % commands.Length;
		}

		/// <summary>
		/// 矩形の枠を描きます。
		/// </summary>
		public void drawRect0(int id, int x, int y, int width, int height)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kDrawRect0;
			command.i0 = x;
			command.i1 = y;
			command.i2 = width;
			command.i3 = height;
			inIndex = (inIndex + 1) % commands.Length;
		}

		/// <summary>
		/// 矩形を塗りつぶします。
		/// </summary>
		public void fillRect0(int id, int x, int y, int width, int height)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kFillRect0;
			command.i0 = x;
			command.i1 = y;
			command.i2 = width;
			command.i3 = height;
			inIndex = (inIndex + 1) % commands.Length;
		}

		/// <summary>
		/// 矩形を背景色で塗りつぶします。
		/// </summary>
		public void clearRect0(int id, int x,int y,int width,int height, int color)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kClearRect0;
			command.i0 = x;
			command.i1 = y;
			command.i2 = width;
			command.i3 = height;
			command.i4 = color;
			inIndex = (inIndex + 1) % commands.Length;
		}

		/// <summary>
		/// 折れ線を描きます。
		/// </summary>
		public void drawPolyline0(int id, int[] xs, int[] ys, int offset, int count)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kDrawPolyline0;
			// The caller's arrays are stored, not copied, so their contents must stay unchanged
			// until the frame is replayed.
			command.ia0 = xs;
			command.ia1 = ys;
			command.i0 = offset;
			command.i1 = count;
			inIndex = (inIndex + 1) % commands.Length;
		}

		/// <summary>
		/// 多角形を塗りつぶします。
		/// </summary>
		public void fillPolygon0(int id, int[] xs, int[] ys, int n)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kFillPolygon0;
			command.ia0 = xs;
			command.ia1 = ys;
			// This overload starts at element 0 with n points, so replay uses the same hook as the
			// offset form.
			command.i0 = 0;
			command.i1 = n;
			inIndex = (inIndex + 1) % commands.Length;
		}

		/// <summary>
		/// 多角形を塗りつぶします。
		/// </summary>
		public void fillPolygon0(int id, int[] xs, int[] ys, int offset, int count)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kFillPolygon0;
			command.ia0 = xs;
			command.ia1 = ys;
			command.i0 = offset;
			command.i1 = count;
			inIndex = (inIndex + 1) % commands.Length;
		}

		/// <summary>
		/// 角丸長方形を描きます。
		/// </summary>
		public void roundRect0(int id, int x,int y, int width,int height, int r, int flag)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kRoundRect0;
			command.i0 = x;
			command.i1 = y;
			command.i2 = width;
			command.i3 = height;
			command.i4 = r;
			command.i5 = flag;
			inIndex = (inIndex + 1) % commands.Length;
		}

		/// <summary>
		/// 文字を出力します。
		/// </summary>
		public void drawString0(int id, string str, int offset, int length,
								int x, int y, int pictoColor)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kDrawString0;
			command.s0 = str;
			command.i0 = offset;
			command.i1 = length;
			command.i2 = x;
			command.i3 = y;
			command.i4 = pictoColor;
			inIndex = (inIndex + 1) % commands.Length;
		}

		/// <summary>
		/// Image を文字として出力します。
		/// </summary>
		public void drawString1(int id, Image img, int x, int y, int pictoColor)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kDrawString1;
			command.im0 = img;
			command.i0 = x;
			command.i1 = y;
			command.i2 = pictoColor;
			inIndex = (inIndex + 1) % commands.Length;
		}

		/// <summary>
		/// 文字列を指定した座標に表示します。
		/// </summary>
		public void drawChars0(int id, char[] data, int x,int y, int off,int len)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kDrawChars0;
			// The char array is stored by reference, so its contents must stay unchanged until
			// replay.
			command.ca0 = data;
			command.i0 = x;
			command.i1 = y;
			command.i2 = off;
			command.i3 = len;
			inIndex = (inIndex + 1) % commands.Length;
		}

		/// <summary>
		/// 色名に対応する色を返します。
		/// </summary>
		public static int getColorOfName0(int name)
		{
			// name indexes the 16-entry table directly; for example 4 gives 0xffff0000, and a
			// value outside 0..15 throws IndexOutOfRangeException.
			return kNameOfColor[name];
		}

		/// <summary>
		/// RGBモデルを色に変換します。
		/// </summary>
		public int getColorOfRGB0(int id, int r, int g, int b, int a)
		{
			// The base version returns 0 for any input, as do validColor and grayScale below.
			return 0;
		}

		/// <summary>
		/// 色クラスを持っているかを判定します。
		/// </summary>
		public int validColor(int id)
		{
			return 0;
		}

		/// <summary>
		/// グレースケール化されているかを判定します。
		/// </summary>
		public int grayScale(int id)
		{
			return 0;
		}

		//	CONTEXT
		/// <summary>
		/// 命令列の記録を開始します。
		/// </summary>
		public void lock0(int id)
		{
			// Holds the monitor on this instance for the whole frame; unlock0 must run on the same
			// thread, because Monitor.Exit from another thread throws
			// SynchronizationLockException.
			System.Threading.Monitor.Enter(this);
			// Saves where this frame begins; unlock0 copies it to startIndex.
			stackIndex = inIndex;

			Command command = commands[inIndex];
			command.id = id;
			command.no = kLock0;
			inIndex = (inIndex + 1) % commands.Length;
		}

		/// <summary>
		/// 命令列の記録を終了して再生側に渡します。
		/// </summary>
		/// <param name="forced">描画の終了時の処理の指定。</param>
		public void unlock0(int id, int forced)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kUnlock0;
			// forced reaches OnUnlock0 when the frame is replayed.
			command.i0 = forced;
			inIndex = (inIndex + 1) % commands.Length;
			startIndex = stackIndex;

			// The unlock command is written before the monitor is released and regCount is raised,
			// so DrawWait never counts a frame whose end is not yet in the ring.
			System.Threading.Monitor.Exit(this);
			System.Threading.Interlocked.Increment(ref regCount);
		}

		/// <summary>
		/// デバイスの色を返します。
		/// </summary>
		public int getRGBOfColor(int id)
		{
			return 0;
		}

		/// <summary>
		/// デバイスの鏡面反転モードを設定します。
		/// </summary>
		public void setFlipMode0(int id, int flipmode)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kSetFlipMode0;
			command.i0 = flipmode;
			inIndex = (inIndex + 1) % commands.Length;
		}

		public void setFrameBuffer(int id, Image img)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kSetFrameBuffer0;
			command.im0 = img;
			inIndex = (inIndex + 1) % commands.Length;
		}

		//	iGraphics拡張
		/// <summary>
		/// 円弧を描きます。
		/// </summary>
		/// <param name="x">弧を描く楕円を囲む四角形の左上隅の x 座標。</param>
		/// <param name="y">弧を描く楕円を囲む四角形の左上隅の y 座標。</param>
		/// <param name="width">弧を囲む楕円を囲む四角形の幅。</param>
		/// <param name="height">弧を囲む楕円を囲む四角形の高さ。</param>
		/// <param name="startAngle">弧の開始位置を示す角度。</param>
		/// <param name="arcAngle">startAngle からの弧の範囲。</param>
		public void drawArc0(int id, int x, int y, int width, int height, int startAngle, int arcAngle)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kDrawArc0;
			command.i0 = x;
			command.i1 = y;
			command.i2 = width;
			command.i3 = height;
			command.i4 = startAngle;
			command.i5 = arcAngle;
			inIndex = (inIndex + 1) % commands.Length;
		}

		/// <summary>
		/// 円弧を塗りつぶします。
		/// </summary>
		/// <param name="x">弧を描く楕円を囲む四角形の左上隅の x 座標。</param>
		/// <param name="y">弧を描く楕円を囲む四角形の左上隅の y 座標。</param>
		/// <param name="width">弧を囲む楕円を囲む四角形の幅。</param>
		/// <param name="height">弧を囲む楕円を囲む四角形の高さ。</param>
		/// <param name="startAngle">弧の開始位置を示す角度。</param>
		/// <param name="arcAngle">startAngle からの弧の範囲。</param>
		public void fillArc0(int id, int x, int y, int width, int height, int startAngle, int arcAngle)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kFillArc0;
			command.i0 = x;
			command.i1 = y;
			command.i2 = width;
			command.i3 = height;
			command.i4 = startAngle;
			command.i5 = arcAngle;
			inIndex = (inIndex + 1) % commands.Length;
		}

		//	3D

/// <summary>
/// 視野変換を行う変換マトリクスを設定します。
/// </summary>
/// <param name="id">フレームバッファの番号。</param>
/// <param name="view">視野変換を行う変換マトリクス。</param>
		public void setViewTrans0(int id, int[] view)
		{
			// Copies 16 ints into a pooled array in the same way as drawImageMatrix0; replay
			// clears the slot's reference afterwards.
			Array.Copy(view, 0, gIntArray[gArrayIndex], 0, 16);
			Command command = commands[inIndex];
			command.id = id;
			command.no = kSetViewTrans0;
			command.ia0 = gIntArray[gArrayIndex];
			inIndex = (inIndex + 1) % commands.Length;
			gArrayIndex = (gArrayIndex + 1) % gIntArray.Length;
		}

		public void setViewTransI(int id, int index)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kSetViewTransI;
			command.i0 = index;
			inIndex = (inIndex + 1) % commands.Length;
		}

/// <summary>
/// 視錐体の設定を行います。
/// </summary>
/// <param name="id">フレームバッファの番号。</param>
/// <param name="zNear">近くのZ平面までの距離。</param>
/// <param name="zFar">遠くのZ平面までの距離。</param>
/// <param name="angle">視野角。</param>
		public void setPerspective0(int id, int zNear, int zFar, int angle)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kSetPerspective0;
			command.i0 = zNear;
			command.i1 = zFar;
			command.i2 = angle;
			inIndex = (inIndex + 1) % commands.Length;
		}

/// <summary>
/// クリップ３D領域。
/// </summary>
/// <param name="id">フレームバッファの番号。</param>
/// <param name="x">X 座標。</param>
/// <param name="y">Y 座標。</param>
/// <param name="width">横幅。</param>
/// <param name="height">高さ。</param>
		public void setClipRect3D0(int id, int x, int y,int width,int height)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kSetClipRect3D0;
			command.i0 = x;
			command.i1 = y;
			command.i2 = width;
			command.i3 = height;
			inIndex = (inIndex + 1) % commands.Length;
		}

		public void renderFigure0(int id)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kRenderFigure0;
			// Stores id minus one as the figure index, so id 1 selects index 0.
			command.i0 = id - 1;
			inIndex = (inIndex + 1) % commands.Length;
		}

		///	<summary>画面効果を行います。</summary>
		public void flash0(int id)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kFlash0;
			inIndex = (inIndex + 1) % commands.Length;
		}

		public void setPrimitiveTextureArray0(int id, Image[] images)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kSetPrimitiveTextureArray0;
			command.ima0 = images;
			inIndex = (inIndex + 1) % commands.Length;
		}

		public void setPrimitiveTexture0(int id, int index)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kSetPrimitiveTexture0;
			command.i0 = index;
			inIndex = (inIndex + 1) % commands.Length;
		}

		/// <summary>
		/// 立体形状データを描きます。
		/// </summary>
		/// <param name="id">フレームバッファの番号。</param>
		public void drawFigure0(int id)
		{
			Command command = commands[inIndex];
			command.id = id;
			command.no = kDrawFigure0;
			// Same index rule as renderFigure0: id 1 becomes index 0.
			command.i0 = id - 1;
			inIndex = (inIndex + 1) % commands.Length;
		}

		/// <summary>
		/// 画面の任意の位置に立体を描きます。
		/// </summary>
		/// <param name="id">フレームバッファの番号。</param>	
		public void renderPrimitives0(int id, int type, int[] v, int offset, int length, int attr)
		{
			// Copies length primitives of type vertices with three ints each, starting at
			// primitive offset; type 3, offset 2 and length 4 copy 36 ints from element 18.
			Array.Copy(v, offset*type*3, gIntArray[gArrayIndex], 0, length*type*3);
			Command command = commands[inIndex];
			command.id = id;
			command.no = kRenderPrimitives0;
			command.i0 = type;
			command.ia0 = gIntArray[gArrayIndex];
			// The offset becomes 0 because the copied data starts at the front of the pooled
			// array.
			command.i1 = 0;
			command.i2 = length;
			command.i3 = attr;
			inIndex = (inIndex + 1) % commands.Length;
			gArrayIndex = (gArrayIndex + 1) % gIntArray.Length;
		}

		/// <summary>
		/// 画面の任意の位置に色付き、テクスチャつき立体を描きます。
		/// </summary>
		/// <param name="id">フレームバッファの番号。</param>
		public void renderPrimitivesT(int id, int type, int[] v, int[] t, int offset, int length, int attr)
		{
			// Takes two consecutive pooled arrays before copying, the first for vertex data and
			// the second for texture data.
			int index0 = gArrayIndex;
			gArrayIndex = (gArrayIndex + 1) % gIntArray.Length;
			int index1 = gArrayIndex;
			gArrayIndex = (gArrayIndex + 1) % gIntArray.Length;

			Array.Copy(v, offset*type*3, gIntArray[index0], 0, length*type*3);
			// Texture data has two ints per vertex, so type 3, offset 2 and length 4 copy 24 ints
			// from element 12.
			Array.Copy(t, offset*type*2, gIntArray[index1], 0, length*type*2);

			Command command = commands[inIndex];
			command.id = id;
			command.no = kRenderPrimitivesT;
			command.i0 = type;
			command.ia0 = gIntArray[index0];
			command.ia1 = gIntArray[index1];
			command.i1 = 0;
			command.i2 = length;
			command.i3 = attr;
			inIndex = (inIndex + 1) % commands.Length;
		}

		public void executeCommandPrimitives(int id, int type, int[] cmds, int offset, int param, int length, int size)
		{
			// Copies size ints starting at offset; only size bounds the copy, while param and
			// length are stored unchanged for replay.
			Array.Copy(cmds, offset, gIntArray[gArrayIndex], 0, size);
			Command command = commands[inIndex];
			command.id = id;
			command.no = kExecuteCommandPrimitives;
			command.i0 = type;
			command.ia0 = gIntArray[gArrayIndex];
			command.i1 = param;
			command.i2 = length;
			inIndex = (inIndex + 1) % commands.Length;
			gArrayIndex = (gArrayIndex + 1) % gIntArray.Length;
		}

		public void setRenderMode(int id, int ope, int src, int dst)
		{
			Command command = commands[inIndex];
			command.no = kSetRenderMode0;
			command.id = id;
			command.i0 = ope;
			command.i1 = src;
			command.i2 = dst;
			inIndex = (inIndex + 1) % commands.Length;
		}

		////////////////////////////////////////////////////////////////

		protected void OnDrawCommand(Command command)
		{
			// Decides whether the batch of the previous command must end before this one runs,
			// then dispatches this command to its hook.
			bool changed = false;

			// Group bits of the previous and current command; 0x40003 masks to 0 and is left out,
			// while 0x8200C masks to 0x2000.
			long oldFnc0 = oldFnc & 0xff00;
			long curFnc0 = command.no & 0xff00;
			// A switch between two nonzero groups ends the batch and forgets the current texture.
			if(oldFnc0 != 0 && curFnc0 != 0 && oldFnc0 != curFnc0) {
				changed = true;
				texId = -1;
			}
			// Commands of group 0 do not replace oldFnc, so the group comparison looks past them.
			if(curFnc0 != 0) oldFnc = command.no;

			// After a text draw, and on any line style change, the batch always ends and the
			// texture is forgotten.
			if(cmdNo == kDrawString0 || cmdNo == kDrawChars0 || command.no == kSetLineStyle0) {
				changed = true;
				texId = -1;
			}
			else if(command.no == kDrawImage0 || command.no == kDrawImageMatrix0 || command.no == kDrawString1) {
				if(command.im0 != null && texId != command.im0.ID) {
					changed = true;
				}
			}
			else if(texId != 0) {
				texId = 0;
				changed = true;
			}
			// The notice carries the previous command number and is not sent for the first command
			// of a frame, when cmdNo is -1.
			if(changed && cmdNo != -1) {
				OnChangeCommand(cmdNo);
			}
			// Stored before dispatch so that the next call compares against this command.
			cmdNo = command.no;

			switch(command.no) {
			case kSetEnabled:
				OnSetEnabled(command.i0);
				break;
			case kSetOrigin0:
				OnSetOrigin0(command.i0, command.i1);
				break;
			case kSetClip0:
				OnSetClip0(command.i0, command.i1, command.i2, command.i3);
				break;
			case kSetClip1:
				OnSetClip1(command.i0, command.i1, command.i2, command.i3);
				break;
			case kClipRect0:
				OnClipRect0(command.i0, command.i1, command.i2, command.i3);
				break;
			case kClearClip0:
				OnClearClip0();
				break;
			case kCopyArea0:
				OnCopyArea0(command.i0, command.i1, command.i2, command.i3, command.i4,
							command.i5);
				break;
			case kSetFont0:
				OnSetFont0(command.i0, command.i1, command.i2);
				break;
			case kSetColor0:
				OnSetColor0(command.i0);
				break;
			case kSetLineStyle0:
				OnSetLineStyle0(command.i0, command.i1);
				break;
			case kDrawImage0:
				// Image and image-string draws record their image ID as the current texture; line,
				// rectangle, string and char draws set it to 0.
				texId = command.im0.ID;
				OnDrawImage0(command.im0, command.i0, command.i1, command.i2, command.i3,
							 command.i4, command.i5);
				break;
			case kDrawLine0:
				texId = 0;
				OnDrawLine0(command.i0, command.i1, command.i2, command.i3);
				break;
			case kDrawRect0:
				texId = 0;
				OnDrawRect0(command.i0, command.i1, command.i2, command.i3);
				break;
			case kFillRect0:
				texId = 0;
				OnFillRect0(command.i0, command.i1, command.i2, command.i3);
				break;
			case kClearRect0:
				OnClearRect0(command.i0, command.i1, command.i2, command.i3, command.i4);
				break;
			case kDrawPolyline0:
				OnDrawPolyline0(command.ia0, command.ia1,
								command.i0, command.i1);
				break;
			case kFillPolygon0:
				OnFillPolygon0(command.ia0, command.ia1,
				               command.i0, command.i1);
				break;
			case kRoundRect0:
				OnRoundRect0(command.i0, command.i1, command.i2, command.i3,
							 command.i4, command.i5);
				break;
			case kDrawString0:
				texId = 0;
				OnDrawString0(command.s0, command.i0, command.i1,
							  command.i2, command.i3, command.i4);
				break;
			case kDrawString1:
				texId = command.im0.ID;
				OnDrawString1(command.im0, command.i0, command.i1, command.i2);
				break;
			case kDrawChars0:
				texId = 0;
				OnDrawChars0(command.ca0, command.i0, command.i1,
							 command.i2, command.i3);
				break;
			case kLock0:
				OnLock0();
				break;
			case kUnlock0:
				OnUnlock0(command.i0);
				break;
			case kSetFlipMode0:
				OnSetFlipMode0(command.i0);
				break;
			case kSetFrameBuffer0:
				OnSetFrameBuffer0(command.im0);
				break;
			case kDrawArc0:
				OnDrawArc0(command.i0, command.i1, command.i2, command.i3,
						   command.i4, command.i5);
				break;
			case kFillArc0:
				OnFillArc0(command.i0, command.i1, command.i2, command.i3,
						   command.i4, command.i5);
				break;
			case kDrawImageMatrix0:
				texId = command.im0.ID;
				OnDrawImageMatrix0(command.im0, command.ia0,
								   command.i0, command.i1, command.i2, command.i3);
				break;
			case kSetViewTrans0:
				OnSetViewTrans0(command.ia0);
				// The slot's reference to the pooled array, or to the caller's image array further
				// down, is cleared once replayed, so the slot no longer points at it.
				command.ia0 = null;
				break;
			case kSetViewTransI:
				OnSetViewTransI(command.i0);
				break;
			case kSetPerspective0:
				OnSetPerspective0(command.i0, command.i1, command.i2);
				break;
			case kSetClipRect3D0:
				OnSetClipRect3D0(command.i0, command.i1, command.i2, command.i3);
				break;
			case kRenderFigure0:
				OnRenderFigure0(command.i0);
				break;
			case kFlash0:
				OnFlash0();
				break;
			case kSetPrimitiveTextureArray0:
				OnSetPrimitiveTextureArray0(command.ima0);
				command.ima0 = null;
				break;
			case kSetPrimitiveTexture0:
				OnSetPrimitiveTexture0(command.i0);
				break;
			case kDrawFigure0:
				OnDrawFigure0(command.i0);
				break;
			case kRenderPrimitives0:
				OnRenderPrimitives0(command.i0, command.ia0,
								 command.i1, command.i2, command.i3);
				command.ia0 = null;
				break;
			case kRenderPrimitivesT:
				OnRenderPrimitivesT(command.i0, command.ia0, command.ia1,
								 command.i1, command.i2, command.i3);
				command.ia0 = null;
				command.ia1 = null;
				break;
			case kExecuteCommandPrimitives:
				OnExecuteCommandPrimitives(command.i0, command.ia0, command.i1, command.i2);
				command.ia0 = null;
				break;
			case kSetRenderMode0:
				OnSetRenderMord0(command.i0, command.i1, command.i2);
				break;
			}
		}

		/// <summary>
		/// フォントの拡大率を返します。
		/// </summary>
		public virtual float GetFontScale(int size)
		{
			// The base scale is 1 for every size.
			return 1f;
		}

		/// <summary>
		/// 描画の種類が切り替わる時に呼ばれます。
		/// </summary>
		protected virtual void OnChangeCommand(int prevCommand)
		{
		}

		/// <summary>
		/// The On* hooks are empty here; a subclass overrides those it draws, and each receives the
		/// arguments stored by the matching recording method.
		/// </summary>
		protected virtual void OnSetEnabled(int flag)
		{
		}

		protected virtual void OnSetOrigin0(int x, int y)
		{
		}

		protected virtual void OnSetClip0(int x, int y, int width, int height)
		{
		}

		protected virtual void OnSetClip1(int x, int y, int width, int height)
		{
		}

		protected virtual void OnClipRect0(int x, int y, int width, int height)
		{
		}

		protected virtual void OnClearClip0()
		{
		}

		protected virtual void OnCopyArea0(int x, int y, int width, int height, int dx, int dy)
		{
		}

		protected virtual void OnSetFont0(int face, int style, int size)
		{
		}

		protected virtual void OnSetColor0(int c)
		{
		}

		protected virtual void OnSetLineStyle0(int dot, int style)
		{
		}

		protected virtual void OnDrawImage0(Image image, int dx, int dy, int sx, int sy, int width, int height)
		{
		}

		protected virtual void OnDrawLine0(int x1, int y1, int x2, int y2)
		{
		}

		protected virtual void OnDrawRect0(int x, int y, int width, int height)
		{
		}

		protected virtual void OnFillRect0(int x, int y, int width, int height)
		{
		}

		protected virtual void OnClearRect0(int x, int y, int width, int height, int color)
		{
		}

		protected virtual void OnDrawPolyline0(int[] xs, int[] ys, int offset, int count)
		{
		}

		protected virtual void OnFillPolygon0(int[] xs, int[] ys, int offset, int count)
		{
		}

		protected virtual void OnRoundRect0(int x, int y, int width, int height, int r, int flag)
		{
		}

		protected virtual void OnDrawString0(string str, int offset, int length, int x, int y, int pictoColor)
		{
		}

		protected virtual void OnDrawString1(Image image, int x, int y, int pictoColor)
		{
		}

		protected virtual void OnDrawChars0(char[] data, int x, int y, int off, int len)
		{
		}

		protected virtual void OnLock0()
		{
		}

		protected virtual void OnUnlock0(int flag)
		{
		}

		protected virtual void OnSetFlipMode0(int flipmode)
		{
		}

		protected virtual void OnSetFrameBuffer0(Image image)
		{
		}

		protected virtual void OnDrawArc0(int x, int y, int width, int height, int startAngle, int arcAngle)
		{
		}

		protected virtual void OnFillArc0(int x, int y, int width, int height, int startAngle, int arcAngle)
		{
		}

		protected virtual void OnDrawImageMatrix0(Image img, int[] matrix, int sx, int sy, int width, int height)
		{
		}

		protected virtual void OnSetViewTrans0(int[] view)
		{
		}

		protected virtual void OnSetViewTransI(int index)
		{
		}

		protected virtual void OnSetPerspective0(int zNear, int zFar, int angle)
		{
		}

		protected virtual void OnSetClipRect3D0(int x, int y, int width, int height)
		{
		}

		protected virtual void OnRenderFigure0(int id)
		{
		}

		protected virtual void OnDrawFigure0(int id)
		{
		}

		protected virtual void OnFlash0()
		{
		}

		protected virtual void OnSetPrimitiveTextureArray0(Image[] images)
		{
		}

		protected virtual void OnSetPrimitiveTexture0(int index)
		{
		}

		protected virtual void OnRenderPrimitives0(int type, int[] v, int offset, int length, int attr)
		{
		}

		protected virtual void OnRenderPrimitivesT(int type, int[] v, int[] t, int offset, int length, int attr)
		{
		}

		protected virtual void OnExecuteCommandPrimitives(int type, int[] cmds, int param, int length)
		{
		}

		protected virtual void OnSetRenderMord0(int ope, int src, int dst)
		{
		}

		/// <summary>
		/// Color table read by getColorOfName0; the entries pass through unchecked casts because
		/// the values exceed int.MaxValue.
		/// </summary>
		static protected int[] kNameOfColor = new int[] {
			unchecked((int)0xff000000),	// black
			unchecked((int)0xff0000ff),	// blue
			unchecked((int)0xff00ff00),	// green
			unchecked((int)0xff00ffff),	// cyan
			unchecked((int)0xffff0000),	// red
			unchecked((int)0xffff00ff),	// magenta
			unchecked((int)0xffffff00),	// yellow
			unchecked((int)0xffffffff),	// white
			unchecked((int)0xff808080),	// gray
			unchecked((int)0xff000080),	// dark blue
			unchecked((int)0xff008000),	// dark green
			unchecked((int)0xff008080),	// dark cyan
			unchecked((int)0xff800000),	// dark red
			unchecked((int)0xff800080),	// dark magenta
			unchecked((int)0xff808000),	// dark yellow
			unchecked((int)0xffc0c0c0),	// light gray
		};
	}
}
