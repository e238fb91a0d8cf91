/*
 * Draws a clockwise arc that grows with elapsed time and starts from the top of the view. It
 * completes one full circle for every 60 seconds of elapsed time. The renderer builds one view for
 * each CircleTimer control and watches the control's mnStarted value. A value of 1 starts a 100 ms
 * System.Timers.Timer; a value of 2 or more stops it. Each timer tick adds 100 ms to the view's
 * counter and posts a redraw. OnMeasure has to run before the first draw, because it builds the
 * rectangle the arc is drawn in.
 */
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;
using Android.Widget;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportRenderer(typeof(SKeeperMama.CircleTimer), typeof(SKeeperMama.Droid.CircleTimerRenderer))]

namespace SKeeperMama.Droid
{
	public class CircleTimerView : View
	{
		private Paint mPntTimer;
		private Paint mPntAvgVal;
		private Paint mPntEndLine;

		public CircleTimer mpCTCtrl;
		private RectF mOutRectF;

		public int mnElapsedTimeInMs;
		private float mfWRatio;
		private float mfHRatio;

		public bool mbHVCircle;

		public CircleTimerView(Context context)
			: base(context)
		{
			// Both ratios convert the 1440 by 2560 design units used below into pixels on this
			// display.
			mfWRatio = (float)(App.mdDisplayWidth / 1440.0);
			mfHRatio = (float)(App.mdDisplayHeight / 2560.0);

			mnElapsedTimeInMs = 0;
			mbHVCircle = false;
		}

		/// <summary>
		/// Must run before the first OnDraw, because mPntTimer is created only here.
		/// </summary>
		public void SetPaint()
		{
			mPntTimer = new Paint();
			mPntTimer.SetStyle(Paint.Style.Stroke);
			mPntTimer.StrokeWidth = 14f * (float)App.mdDisplayHeight / 2560.0f;
			mPntTimer.SetARGB(255, 255, 255, 255);
		}

		protected override void OnDraw(Canvas canvas)
		{
			base.OnDraw(canvas);
			// Converts milliseconds to degrees. For example, 30000 ms gives 30000 × 0.001 / 60 ×
			// 360 = 180°, a half circle. The start angle 270 is the top of the oval.
			float fDraw = mnElapsedTimeInMs * (0.001f / 60.0f) * 360f;
			canvas.DrawArc(mOutRectF, 270, fDraw, false, mPntTimer);
		}

		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
			// The control's bounds are first divided by App's ratio and then multiplied by this
			// view's ratio, which turns them into pixels.
			var nWidth = (int)(mpCTCtrl.Bounds.Width / App.mfWRatio1440 * mfWRatio);
			var nHeight = (int)(mpCTCtrl.Bounds.Height / App.mfHRatio2560 * mfHRatio);
			mOutRectF = new RectF(0, 0, nWidth, nHeight);
			float fMargin;
			// The inset depends on the flag. It is 53.4 design units when mbHVCircle is false, 16
			// when the flag is set and the control is narrower than 1080 design units, and 12
			// otherwise. For example, with mfWRatio 0.75 the first case gives 40.05 px.
			if (!mbHVCircle)
			{
				fMargin = 53.4f * mfWRatio;
			}
			else if (mpCTCtrl.Bounds.Width < 1080 * App.mfWRatio1440)
			{
				fMargin = 16.0f * mfWRatio;
			}
			else
			{
				fMargin = 12.0f * mfWRatio;
			}

			mOutRectF.Left += fMargin;
			mOutRectF.Right -= fMargin;
			mOutRectF.Top += fMargin;
			mOutRectF.Bottom -= fMargin;

			Log.Debug(Setting.strDebugTag, "^^Circle timer ONMeasure");
		}
	}

	public class CircleTimerRenderer : ViewRenderer<CircleTimer, CircleTimerView>
	{
		private System.Timers.Timer mTimer;
		/// <summary>
		/// This renderer's own view: the timer of each control drives that control's view.
		/// </summary>
		private CircleTimerView mCTV = null;

		public CircleTimerRenderer()
		{
		}

		/// <summary>
		/// EndTimer is called first so that a restart never leaves an older timer ticking alongside
		/// the new one.
		/// </summary>
		public void StartTimer()
		{
			EndTimer();
			mCTV.mnElapsedTimeInMs = 0;
			mTimer = new System.Timers.Timer();
			mTimer.Interval = 100;
			// Elapsed fires on a thread-pool thread, so PostInvalidate is used to queue the redraw
			// on the UI thread.
			mTimer.Elapsed += (sender, e) => 
			{
				mCTV.mnElapsedTimeInMs += 100;
				if (mCTV != null)
				{
					mCTV.PostInvalidate();
				}
			};
			mTimer.Start();
		}

		public void EndTimer()
		{
			if (mTimer != null)
			{
				mTimer.Stop();
				mTimer.Dispose();
			}
			// Setting the counter to zero makes the next draw show an empty arc.
			mCTV.mnElapsedTimeInMs = 0;
		}

		protected override void OnElementChanged(ElementChangedEventArgs<CircleTimer> e)
		{
			base.OnElementChanged(e);
			// The view is built only on the first attach of an element.
			if (e.OldElement == null)
			{
				var ctrl = e.NewElement;
				mCTV = new CircleTimerView(MainActivity.mActivity);

				mCTV.SetPaint();
				mCTV.mpCTCtrl = ctrl;

				// A value above 3 is treated as an elapsed time in milliseconds for the new view.
				// It also turns on mbHVCircle and is then cleared to 0.
				if (ctrl.mnStarted > 3)
				{
					mCTV.mnElapsedTimeInMs = ctrl.mnStarted;
					mCTV.mbHVCircle = true;
					ctrl.mnStarted = 0;
				}

				ctrl.PropertyChanged += (sender, ea) =>
				{
					// A control shown again has a new renderer, which takes its commands from then on.
					if (Platform.GetRenderer(ctrl) != this)
					{
						return;
					}
					// mnStarted is cleared before acting, so each command runs once. Later
					// property changes see 0 and do nothing.
					if (ctrl.mnStarted == 1)
					{
						ctrl.mnStarted = 0;
						StartTimer();
					}
					else if (ctrl.mnStarted >= 2)
					{
						// A value of exactly 2 only stops the timer. A larger value also posts a
						// redraw, so the arc that EndTimer reset to zero disappears from the
						// screen.
						bool bDraw = ctrl.mnStarted > 2;
						ctrl.mnStarted = 0;
						EndTimer();
						if (bDraw && mCTV != null)
						{
							mCTV.PostInvalidate();
						}
					}
				};

				SetNativeControl(mCTV);
			}
		}

		protected override void Dispose(bool disposing)
		{
			// A renderer that is done with stops its timer.
			if (disposing && mTimer != null)
			{
				EndTimer();
			}
			base.Dispose(disposing);
		}
	}
}
