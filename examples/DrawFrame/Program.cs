// DrawFrame: the caller's part of iGraphics. Records one 2D frame, plays it back with DrawWait and prints what
// the GPU (here the PSM stand-in) was asked to draw.
// Usage: dotnet run --project examples/DrawFrame -- IMAGE_FILE   (PNG, GIF or JPEG)
using System;
using System.IO;
using iGraphics;
using Sce.PlayStation.Core.Graphics;

class DrawFrame
{
	static void Main(string[] args)
	{
		GraphicsContext graphics = new GraphicsContext();
		Context ctx = Context.CreateContext(0, graphics, new Config());
		Font font = Font.CreateFont(16);
		ctx.Init(new Font[] { font }, 240, 320, false);
		ctx.SetCurrentFrameBuffer(new FrameBuffer(), 240, 320);

		Image image = Image.CreateImage(ctx, 1, File.ReadAllBytes(args[0]), args[0]);
		image.SetPixels(ctx);
		Image text = Image.CreateTextImage(ctx, 2, font, "$x<4>Score", "score");
		text.SetPixels(ctx);

		ctx.lock0(0);
		ctx.setColor0(0, Context.getColorOfName0(0));	// the first colour is the background's
		ctx.setColor0(0, Context.getColorOfName0(4));
		ctx.fillRect0(0, 10, 10, 100, 50);
		ctx.setColor0(0, Context.getColorOfName0(2));
		ctx.drawLine0(0, 0, 0, 239, 319);
		ctx.drawArc0(0, 100, 140, 40, 40, 0, 360);
		ctx.drawString0(0, "Hello", 0, 5, 10, 100, 0);
		ctx.drawImage0(0, image, 20, 200, 0, 0, image.Width, image.Height);
		ctx.drawString1(0, text, 20, 300, 0);
		ctx.unlock0(0, 0);
		ctx.DrawWait();

		for (int i = 0; i < graphics.DrawCalls.Count; i++) {
			DrawCall call = graphics.DrawCalls[i];
			Console.WriteLine("draw call " + i + ": texture " + call.Texture.Width + "x" + call.Texture.Height);
			foreach (Primitive p in call.Primitives) {
				float[] pos = call.Vertex(0, p.First), color = call.Vertex(2, p.First);
				Console.WriteLine("  " + p.Mode + ", " + p.Count + " vertices, first at (" + pos[0] + ", " + pos[1]
								  + ") colour (" + string.Join(", ", color) + ")");
			}
		}
		Context.DisposeContext(ctx);
	}
}
