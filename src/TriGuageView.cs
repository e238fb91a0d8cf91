/*
 * Draws a triangle gauge made of two shapes: a translucent filled triangle for the current values
 * and a pink outline for a reference profile. Each vertex lies on the line from a fixed center
 * toward one corner, at a given ratio. The left vertex comes from the medical Q&A score, the top
 * vertex from the BPM criteria index, and the right vertex from mnCurrReg / 100. The renderer sets
 * mpGuage and then calls SetPaint before handing the view over, because SetPaint reads the
 * control.
 */
using Android.Content;
using Android.Graphics;
using Android.Views;
using Xamarin.Forms.Platform.Android;
using Point = Xamarin.Forms.Point;

[assembly: Xamarin.Forms.ExportRenderer(typeof(SKeeperMama.TriGuage), typeof(SKeeperMama.Droid.TriGuageRenderer))]

namespace SKeeperMama.Droid
{
	public class TriGuageView : View
	{
		/// <summary>
		/// Five colour rows are indexed together. HVGraphView also uses them for its condition
		/// dots.
		/// </summary>
		public static readonly int[] manColorR = new[] { 134, 165, 205, 230, 231 };
		public static readonly int[] manColorG = new[] { 198, 213, 214, 182, 133 };
		public static readonly int[] manColorB = new[] { 143, 120, 103, 110, 131 };

		private Paint mPntCurrVal;
		private Paint mPntProLine;
		public TriGuage mpGuage;

		private float mfWRatio;
		private float mfHRatio;

		private Point mPCenter;
		private Point mPTop;
		private Point mPLeft;
		private Point mPRight;

		public TriGuageView(Context context)
			: base(context)
		{
		}

		/// <summary>
		/// Interpolates from the center toward the corner: a ratio of 0 gives the center, 1 gives
		/// the corner, and values above 1 go past it. For example, a center x of 360, a corner x of
		/// 8 and a ratio of 0.5 give d = 176 and x = 184.
		/// </summary>
		private Point GetPos(Point cgTo, float fRatio)
		{
			var pRes = new Point();
			var d = mPCenter.X - cgTo.X;
			d *= fRatio;
			pRes.X = (mPCenter.X - d);

			d = (mPCenter.Y - cgTo.Y);
			d *= fRatio;
			pRes.Y = (mPCenter.Y - d);

			return pRes;
		}

		public void SetPaint()
		{
			mfWRatio = (float)(App.mdDisplayWidth / 1440.0);
			mfHRatio = (float)(App.mdDisplayHeight / 2560.0);

			mPntCurrVal = new Paint();
			mPntCurrVal.SetStyle(Paint.Style.Fill);
			var nIndex = mpGuage.mnCurrStressIndex;
			// mnCurrStressIndex is read only here, so the fill colour changes only when SetPaint
			// runs again.
			mPntCurrVal.SetARGB(178, manColorR[nIndex], manColorG[nIndex], manColorB[nIndex]);

			mPntProLine = new Paint();
			mPntProLine.SetStyle(Paint.Style.Stroke);
			mPntProLine.SetARGB(255, 255, 76, 115);
			mPntProLine.StrokeWidth = 8f * mfWRatio;

			// A non-negative score selects the smaller layout. A negative one selects the larger
			// layout, and OnDraw then takes the score from the profile.
			if (mpGuage.mnQnAScore >= 0)
			{
				mPCenter = new Point((float)(263 * mfWRatio), (float)(307.42792 * mfHRatio));
				mPTop = new Point((float)(263 * mfWRatio), (float)(10.953488 * mfHRatio));
				mPLeft = new Point((float)(5.8444443 * mfWRatio), (float)(455.66513 * mfHRatio));
				mPRight = new Point((float)(520.1556 * mfWRatio), (float)(455.66513 * mfHRatio));
			}
			else
			{
				mPCenter = new Point((float)(360 * mfWRatio), (float)(421 * mfHRatio));
				mPTop = new Point((float)(360 * mfWRatio), (float)(15 * mfHRatio));
				mPLeft = new Point((float)(8 * mfWRatio), (float)(624 * mfHRatio));
				mPRight = new Point((float)(712 * mfWRatio), (float)(624 * mfHRatio));
			}
		}

		private float GetMediQnARate(int nQnAScore)
		{
			// For example, a score of 8 gives 1.0 and a score of 58 gives 0.5, so lower scores
			// reach further out.
			int nHeight = 108 - nQnAScore;
			return nHeight / 100f;
		}

		private float GetBPMRate(int nBPM)
		{
			var nIndex = Util.GetBPMCreteriaIndex7(nBPM);

			if (nIndex < 0)
			{
				return 0.14f;
			}
			// A lower index reaches further out. Index 0 gives 0.98, index 6 gives 0.14, and a
			// negative index falls back to 0.14.
			nIndex = 7 - nIndex;

			return nIndex * 0.14f;
		}

		protected override void OnDraw(Canvas canvas)
		{
			base.OnDraw(canvas);

			var pthReg = new Path();
			int nMedical;

			if (mpGuage.mnQnAScore >= 0)
			{
				nMedical = mpGuage.mnQnAScore;
			}
			else
			{
				nMedical = ProfileInfo.mPfCurr.medicalqna[0];
			}
			var p = GetPos(mPLeft, GetMediQnARate(nMedical));
			pthReg.MoveTo((float)p.X, (float)p.Y);
			var pt = GetPos(mPTop, GetBPMRate(mpGuage.mnCurrBPM));
			pthReg.LineTo((float)pt.X, (float)pt.Y);
			pt = GetPos(mPRight, mpGuage.mnCurrReg/100f);
			pthReg.LineTo((float)pt.X, (float)pt.Y);
			pthReg.LineTo((float)p.X, (float)p.Y);
			canvas.DrawPath(pthReg, mPntCurrVal);

			pthReg.Reset();
			// The reference triangle uses a score of 69, which gives a rate of 0.39, the BPM from
			// age box 3, and a fixed right-side ratio of 0.795.
			p = GetPos(mPLeft, GetMediQnARate(68 + 1));
			pthReg.MoveTo((float)p.X, (float)p.Y);
			pt = GetPos(mPTop, GetBPMRate(ProfileInfo.manBPMAgeBox[3]));
			pthReg.LineTo((float)pt.X, (float)pt.Y);
			pt = GetPos(mPRight, 0.795f);
			pthReg.LineTo((float)pt.X, (float)pt.Y);
			pthReg.LineTo((float)p.X, (float)p.Y);
			canvas.DrawPath(pthReg, mPntProLine);
		}
	}

	public class TriGuageRenderer : ViewRenderer<TriGuage, TriGuageView>
	{
		public TriGuageRenderer()
		{
		}

		protected override void OnElementChanged(ElementChangedEventArgs<TriGuage> e)
		{
			base.OnElementChanged(e);
			// The view is built only the first time an element is attached.
			if (e.OldElement == null)
			{
				var triGuageView = new TriGuageView(Context);
				triGuageView.mpGuage = e.NewElement;
				triGuageView.SetPaint();
				SetNativeControl(triGuageView);
			}
		}
	}
}
