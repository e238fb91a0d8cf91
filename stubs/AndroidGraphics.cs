// Stand-in for Android.Graphics over SkiaSharp: bitmaps are decoded, scaled, encoded and drawn on for real.
// The canvas also keeps a list of what was drawn on it, as the device's screen would show it.
using System;
using System.Collections.Generic;
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
	public struct Color
	{
		public byte A, R, G, B;
		public Color(int r, int g, int b, int a = 255) { A = (byte)a; R = (byte)r; G = (byte)g; B = (byte)b; }
		public static Color Transparent => new Color(0, 0, 0, 0);
		public static Color Black => new Color(0, 0, 0);
		public static Color White => new Color(255, 255, 255);
		internal SKColor ToSk() => new SKColor(R, G, B, A);
	}

	public class RectF : Java.Lang.Object
	{
		public float Left, Top, Right, Bottom;
		public RectF(float left, float top, float right, float bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
		internal SKRect ToSk() => new SKRect(Left, Top, Right, Bottom);
	}

	public class Paint : Java.Lang.Object
	{
		public enum Style { Fill, Stroke, FillAndStroke }
		public enum Align { Left, Center, Right }

		internal readonly SKPaint mPaint = new SKPaint { IsAntialias = true, Color = SKColors.Black };
		public void SetStyle(Style style)
		{
			mPaint.Style = style == Style.Fill ? SKPaintStyle.Fill : style == Style.Stroke ? SKPaintStyle.Stroke : SKPaintStyle.StrokeAndFill;
		}
		public void SetARGB(int a, int r, int g, int b) => mPaint.Color = new SKColor((byte)r, (byte)g, (byte)b, (byte)a);
		public Color Color
		{
			get => new Color(mPaint.Color.Red, mPaint.Color.Green, mPaint.Color.Blue, mPaint.Color.Alpha);
			set => mPaint.Color = value.ToSk();
		}
		public float StrokeWidth { get => mPaint.StrokeWidth; set => mPaint.StrokeWidth = value; }
		public float TextSize { get => mPaint.TextSize; set => mPaint.TextSize = value; }
		public Align TextAlign
		{
			get => mPaint.TextAlign == SKTextAlign.Center ? Align.Center : mPaint.TextAlign == SKTextAlign.Right ? Align.Right : Align.Left;
			set => mPaint.TextAlign = value == Align.Center ? SKTextAlign.Center : value == Align.Right ? SKTextAlign.Right : SKTextAlign.Left;
		}
	}

	public class Path : Java.Lang.Object
	{
		internal readonly SKPath mPath = new SKPath();
		/// <summary>The points the path went through, in order.</summary>
		public readonly List<SKPoint> Points = new List<SKPoint>();
		public void MoveTo(float x, float y) { mPath.MoveTo(x, y); Points.Add(new SKPoint(x, y)); }
		public void LineTo(float x, float y) { mPath.LineTo(x, y); Points.Add(new SKPoint(x, y)); }
		public void Reset() { mPath.Reset(); Points.Clear(); }
	}

	public class Bitmap : Java.Lang.Object
	{
		public enum CompressFormat { Jpeg, Png }
		public class Config { public static readonly Config Rgb565 = new Config(), Argb8888 = new Config(); }

		internal SKBitmap mBitmap;
		internal Bitmap(SKBitmap bitmap) { mBitmap = bitmap; }
		public int Width => mBitmap.Width;
		public int Height => mBitmap.Height;
		/// <summary>
		/// Config is ignored: the bitmap takes Skia's default color type, so Rgb565 and Argb8888
		/// give the same kind of bitmap.
		/// </summary>
		public static Bitmap CreateBitmap(int width, int height, Config config) => new Bitmap(new SKBitmap(width, height));
		public static Bitmap CreateScaledBitmap(Bitmap src, int width, int height, bool filter)
			=> new Bitmap(src.mBitmap.Resize(new SKImageInfo(width, height), filter ? SKFilterQuality.High : SKFilterQuality.None));
		public SKColor GetPixel(int x, int y) => mBitmap.GetPixel(x, y);
		public bool Compress(CompressFormat format, int quality, Stream stream)
		{
			using (var data = mBitmap.Encode(format == CompressFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, quality))
				data.SaveTo(stream);
			return true;
		}
		/// <summary>
		/// Does nothing, unlike Android, where a recycled bitmap frees its pixels and later use of
		/// it throws; here the pixels stay until Dispose.
		/// </summary>
		public void Recycle() { }
		protected override void Dispose(bool disposing) => mBitmap.Dispose();
	}

	public static class BitmapFactory
	{
		public class Options : Java.Lang.Object
		{
			public bool InPurgeable { get; set; }
		}

		public static Bitmap DecodeFile(string path)
		{
			var b = SKBitmap.Decode(path);
			return b == null ? null : new Bitmap(b);
		}

		public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options options)
		{
			// Options are ignored here, InPurgeable included.
			var b = SKBitmap.Decode(new ReadOnlySpan<byte>(data, offset, length));
			return b == null ? null : new Bitmap(b);
		}

		public static Bitmap DecodeStream(Stream stream)
		{
			var b = SKBitmap.Decode(stream);
			return b == null ? null : new Bitmap(b);
		}
	}

	/// <summary>Draws onto a bitmap through Skia and keeps a line of text for each call, such as
	/// "DrawArc 270 90" or "DrawText Today", so what was drawn can be read back.</summary>
	public class Canvas : Java.Lang.Object
	{
		internal readonly SKCanvas mCanvas;
		public readonly List<string> Drawn = new List<string>();
		public Canvas(Bitmap bitmap) { mCanvas = new SKCanvas(bitmap.mBitmap); }
		public void Translate(float dx, float dy) => mCanvas.Translate(dx, dy);
		public void Save() => mCanvas.Save();
		public void Restore() => mCanvas.Restore();
		public void DrawColor(Color color) { mCanvas.Clear(color.ToSk()); Drawn.Add("DrawColor"); }
		public void DrawArc(RectF oval, float startAngle, float sweepAngle, bool useCenter, Paint paint)
		{
			// useCenter is ignored: only the arc is drawn, where Android with useCenter true draws
			// a wedge closed through the oval's centre.
			using (var p = new SKPath()) { p.AddArc(oval.ToSk(), startAngle, sweepAngle); mCanvas.DrawPath(p, paint.mPaint); }
			Drawn.Add(FormattableString.Invariant($"DrawArc {startAngle} {sweepAngle}"));
		}
		public void DrawPath(Path path, Paint paint)
		{
			mCanvas.DrawPath(path.mPath, paint.mPaint);
			Drawn.Add("DrawPath " + string.Join(" ", path.Points.ConvertAll(p => FormattableString.Invariant($"{p.X:0.#},{p.Y:0.#}"))));
		}
		public void DrawRect(float left, float top, float right, float bottom, Paint paint)
		{
			mCanvas.DrawRect(new SKRect(left, top, right, bottom), paint.mPaint);
			Drawn.Add(FormattableString.Invariant($"DrawRect {left:0.#} {top:0.#} {right:0.#} {bottom:0.#}"));
		}
		public void DrawCircle(float cx, float cy, float radius, Paint paint)
		{
			mCanvas.DrawCircle(cx, cy, radius, paint.mPaint);
			Drawn.Add(FormattableString.Invariant($"DrawCircle {cx:0.#} {cy:0.#} {radius:0.#}"));
		}
		public void DrawText(string text, float x, float y, Paint paint)
		{
			mCanvas.DrawText(text, x, y, paint.mPaint);
			Drawn.Add(FormattableString.Invariant($"DrawText {text} {x:0.#} {y:0.#}"));
		}
		/// <summary>Four floats a segment: x0, y0, x1, y1.</summary>
		public void DrawLines(float[] pts, Paint paint)
		{
			for (int i = 0; i + 3 < pts.Length; i += 4)
				mCanvas.DrawLine(pts[i], pts[i + 1], pts[i + 2], pts[i + 3], paint.mPaint);
			Drawn.Add("DrawLines " + pts.Length / 4);
		}
		protected override void Dispose(bool disposing) => mCanvas.Dispose();
	}
}
