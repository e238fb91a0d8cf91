/*
 * Draws the result history of an HVGraph control from its mListResult list. In month mode, every
 * result becomes an evenly spaced point, with the points joined by lines. Otherwise, each result
 * gets its own 200-design-unit slot on a strip that grows with the result count, and the enclosing
 * HorizontalScrollView is scrolled to the last slot. HistoryView.mnHistoryMode chooses what is
 * plotted. Mode 20 draws condition dots coloured from TriGuageView's tables. Mode 0 draws bpm bars
 * with regul1 dots, and any other mode draws bpm bars with leveldb dots. OnMeasure records the
 * pixel size and calls SetWidth, which caches the result count in mcResults.
 */
using System;
using Android.Graphics;
using Android.Util;
using Android.Widget;
using Android.Views;
using Xamarin.Forms.Platform.Android;

namespace SKeeperMama.Droid
{
	public class HVGraphView : View
	{
		private Paint mPntBPM;
		private Paint mPntBPMToday;
		private Paint mPntRegDecb;
		private Paint mPntDecb;
		private Paint mPntLabel;

		private float mfHRatio;
		/// <summary>
		/// These static fields are shared by every instance, and each constructor overwrites
		/// mfWRatio.
		/// </summary>
		public static float mfWRatio;
		public static float mfBarAreaWidth = 200f;
		public float mfBarWidth = 76f;

		private int mnWidthPixel;
		private int mnHeightPixel;
		private int mnXLabelHeightPixel;
		private int mnGraphHeightPixel;

		public int mcResults;
		public HVGraph mpGraphCtrl;

		public HVGraphView(Android.Content.Context context)
			: base(context)
		{
			SetBackgroundColor(Color.Transparent);
			mfWRatio = (float)(App.mdDisplayWidth / 1440.0);
			mfHRatio = (float)(App.mdDisplayHeight / 2560.0);
			// The x-label strip is 120 × 1.1 = 132 design units high, converted to pixels.
			mnXLabelHeightPixel = (int)(120f * 1.1f * mfWRatio);
		}

		public int GetCurrResultIndex(int nScrollX)
		{
			int nHalfBarIntervalPixel = (int)(mfBarAreaWidth / 2f * mfWRatio);
			// Adding half a slot before dividing by the full slot width rounds to the nearest
			// result. For example, with mfWRatio 1 the half slot is 100, and ScrollX 350 gives
			// (350 + 100) / 2 / 100 = 2 in integer math.
			return (nScrollX + nHalfBarIntervalPixel) / 2 / nHalfBarIntervalPixel;
		}

		public void SetPaint()
		{
			mPntBPM = new Paint();
			mPntBPMToday = new Paint();
			mPntRegDecb = new Paint();
			mPntDecb = new Paint();
			mPntLabel = new Paint();

			mPntRegDecb.SetStyle(Android.Graphics.Paint.Style.FillAndStroke);
			mPntDecb.SetStyle(Android.Graphics.Paint.Style.FillAndStroke);
			mPntBPMToday.SetStyle(Android.Graphics.Paint.Style.FillAndStroke);

			mPntBPM.SetARGB(51, 255, 84, 128);
			mPntBPMToday.SetARGB(255, 255, 84, 128);
			mPntRegDecb.SetARGB(127, 255, 142, 97);
			mPntLabel.SetARGB(255, 88, 88, 88);

			mPntRegDecb.StrokeWidth = 10f * mfHRatio;
			mPntDecb.StrokeWidth = 10f * mfHRatio;
			mPntBPMToday.StrokeWidth = 10f * mfHRatio;

			mPntLabel.TextAlign = Android.Graphics.Paint.Align.Center;
			mPntLabel.TextSize = 60f * mfHRatio;

			// Setting mcResults to 0 makes the next SetWidth with a non-empty list recompute the
			// width.
			mcResults = 0;
			mnWidthPixel = 0;
		}

		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
			mnWidthPixel = (int)(mpGraphCtrl.Bounds.Width / App.mfWRatio1440 * mfWRatio);
			mnHeightPixel = (int)(mpGraphCtrl.Bounds.Height / App.mfHRatio2560 * mfHRatio);
			mnGraphHeightPixel = mnHeightPixel - mnXLabelHeightPixel;
			// base.OnMeasure has just reset the width, so SetWidth must size it again.
			mcResults = -1;
			SetWidth();
		}

		public void SetWidth()
		{
			// Returns early until OnMeasure has supplied a pixel width.
			if (mnWidthPixel == 0)
			{
				return;
			}

			int cItem = mpGraphCtrl.mListResult.Count;

			// If the result count is unchanged, the existing size is kept and the view is only
			// redrawn.
			if (mcResults == cItem)
			{
				Invalidate();
				return;
			}

			mcResults = cItem;

			int nWidth;

			if (mpGraphCtrl.mbMonthMode)
			{
				nWidth = mnWidthPixel;
			}
			else if (mcResults > 0)
			{
				// Each result after the first adds one slot. For example, a width of 1080 px with
				// mfWRatio 0.75 and 5 results gives 1080 + 4 × 150 = 1680 px.
				nWidth = mnWidthPixel + (int)((mcResults - 1) * mfBarAreaWidth * mfWRatio);
			}
			else
			{
				nWidth = mnWidthPixel;
			}

			base.SetMeasuredDimension(nWidth, mnHeightPixel);
		}

		private float GetYPixelBPMReg(int nBPMReg)
		{
			// The value plus mnBPMAdded is scaled and then subtracted from the graph height, so
			// larger values sit higher. For example, a graph height of 1000 and a sum of 50 give
			// fY ≈ 393.7 and y ≈ 606.3.
			float fY = (nBPMReg + mpGraphCtrl.mnBPMAdded) * mnGraphHeightPixel * 0.007874016f;
			return mnGraphHeightPixel - fY;
		}
		private float GetYPixelLevel(float fDecb)
		{
			// 90 is added to the level before scaling. For example, a graph height of 1000 and a
			// level of −40 give fY ≈ 534.8 and y ≈ 465.2.
			float fY = (90 + fDecb) * mnGraphHeightPixel * 0.010695187f;
			return mnGraphHeightPixel - fY;
		}

		private float GetYPixelPSI(int nPSI)
		{
			float fY = nPSI * mnGraphHeightPixel * 0.009615385f;
			return mnGraphHeightPixel - fY;
		}

		private void DrawBarIndv(int iPos, float fCenter, Canvas canvas, Paint pnt)
		{
			// fCenter is in design units and is scaled only horizontally. The bar runs from the
			// bpm height down to the top of the label strip.
			float fHalfWidth = mfBarWidth * 0.5f;

			canvas.DrawRect((fCenter - fHalfWidth) * mfWRatio, GetYPixelBPMReg(mpGraphCtrl.mListResult[iPos].bpm), (fCenter + fHalfWidth) * mfWRatio, mnHeightPixel - mnXLabelHeightPixel, pnt);
		}

		protected override void OnDraw(Canvas canvas)
		{
			base.OnDraw(canvas);
			mcResults = mpGraphCtrl.mListResult.Count;
			Log.Debug(Setting.strDebugTag, "OnDraw,cRes:" + mcResults);

			if (mcResults == 0)
			{
				return;
			}

			// Only mode 20 takes the condition branch; every other mode plots bpm with a second
			// series.
			bool bReg = HistoryView.mnHistoryMode != 20;
			int i;
			// Line segments are stored as four floats each, in the order x0, y0, x1, y1, with n−1
			// segments for n points. Each inner point is written twice: as the end of segment i−1
			// at offsets i*4−2 and i*4−1, and as the start of segment i. With one result the array
			// is empty.
			var xy = new float[(mcResults - 1) * 4];
			float cx, cy;
			// The label baseline sits 50 design units above the bottom of the view.
			float fY = mnHeightPixel - 50 * mfHRatio;

			if (mpGraphCtrl.mbMonthMode)
			{
				// 1400 is divided by the count with integer division before scaling. For example,
				// 3 results give 1400 / 4 = 350, which places the points at 350, 700 and 1050
				// design units.
				float fWidthPerResult = 1400 / (mcResults + 1) * mfWRatio;
				cx = fWidthPerResult;

				var xyBpm = new float[mcResults * 4];

				for (i = 0; i < mcResults; i++)
				{
					var inInfo = mpGraphCtrl.mListResult[i];

					if (bReg)
					{
						cy = GetYPixelBPMReg(inInfo.bpm);
						canvas.DrawCircle(cx, cy, 10 * mfWRatio, mPntBPMToday);

						if (i < mcResults - 1)
						{
							xyBpm[i * 4] = cx;
							xyBpm[i * 4 + 1] = cy;
						}

						if (i > 0)
						{
							xyBpm[i * 4 - 2] = cx;
							xyBpm[i * 4 - 1] = cy;
						}

						if (HistoryView.mnHistoryMode == 0)
						{
							cy = GetYPixelBPMReg(inInfo.regul1);
						}
						else
						{
							cy = GetYPixelLevel(inInfo.leveldb);
						}
						canvas.DrawCircle(cx, cy, 10 * mfWRatio, mPntRegDecb);

						if (i < mcResults - 1)
						{
							xy[i * 4] = cx;
							xy[i * 4 + 1] = cy;
						}

						if (i > 0)
						{
							xy[i * 4 - 2] = cx;
							xy[i * 4 - 1] = cy;
						}
					}
					else
					{
						int nIndex = inInfo.GetPSIIndex();
						mPntDecb.SetARGB(255, TriGuageView.manColorR[nIndex], TriGuageView.manColorG[nIndex], TriGuageView.manColorB[nIndex]);
						cy = GetYPixelPSI(inInfo.condition);
						canvas.DrawCircle(cx, cy, 10 * mfWRatio, mPntDecb);

						if (i < mcResults - 1)
						{
							xy[i * 4] = cx;
							xy[i * 4 + 1] = cy;
						}

						if (i > 0)
						{
							xy[i * 4 - 2] = cx;
							xy[i * 4 - 1] = cy;
						}
					}

					// Uses the two characters that start at index 5 of logdate, with leading zeros
					// removed.
					string sDate = inInfo.logdate.Substring(5, 2);
					canvas.DrawText(sDate.TrimStart(new[] { '0' }), cx, fY, mPntLabel);
					cx += fWidthPerResult;
				}

				if (mcResults > 1)
				{
					if (bReg)
					{
						canvas.DrawLines(xyBpm, mPntBPMToday);
						canvas.DrawLines(xy, mPntRegDecb);
					}
					else
					{
						// The line colour is set only after every dot is drawn, so each dot keeps
						// its own condition colour.
						mPntDecb.SetARGB(255, 248, 200, 14);
						canvas.DrawLines(xy, mPntDecb);
					}
				}
			}
			else
			{
				// The day strip starts at 700 design units, and each following result sits 200
				// further right.
				float cxStart = 700;
				mPntLabel.SetARGB(255, (int)(255 * 0.64), (int)(255 * 0.64), (int)(255 * 0.64));
				// The list is reversed in place only for drawing, and the reverse below restores
				// its order.
				if (SettingInfo.mCurrSettings.historylatest)
				{
					mpGraphCtrl.mListResult.Reverse();
				}

				// Every result except the last gets a faint bar and a small dot. The last result
				// is drawn after the loop with the solid paint and a larger dot.
				for (i = 0; i < (mcResults - 1); i++)
				{
					cx = cxStart * mfWRatio;
					var inInfo = mpGraphCtrl.mListResult[i];

					if (bReg)
					{
						DrawBarIndv(i, cxStart, canvas, mPntBPM);

						if (HistoryView.mnHistoryMode == 0)
						{
							cy = GetYPixelBPMReg(inInfo.regul1);
						}
						else
						{
							cy = GetYPixelLevel(inInfo.leveldb);
						}
						canvas.DrawCircle(cx, cy, 18 * mfWRatio, mPntRegDecb);

						xy[i * 4] = cx;
						xy[i * 4 + 1] = cy;

						if (i > 0)
						{
							xy[i * 4 - 2] = cx;
							xy[i * 4 - 1] = cy;
						}
					}
					else
					{
						int nIndex = inInfo.GetPSIIndex();
						mPntDecb.SetARGB(255, TriGuageView.manColorR[nIndex], TriGuageView.manColorG[nIndex], TriGuageView.manColorB[nIndex]);
						// Here condition is divided by 256 using integer division before it is
						// plotted, which month mode does not do.
						cy = GetYPixelPSI(inInfo.condition / 256);
						canvas.DrawCircle(cx, cy, 15 * mfWRatio, mPntDecb);

						if (i < mcResults - 1)
						{
							xy[i * 4] = cx;
							xy[i * 4 + 1] = cy;
						}

						if (i > 0)
						{
							xy[i * 4 - 2] = cx;
							xy[i * 4 - 1] = cy;
						}
					}
					string sDate = inInfo.logdate.Substring(5, 5);
					canvas.DrawText(sDate.TrimStart(new[] { '0' }), cx, fY, mPntLabel);

					cxStart += mfBarAreaWidth;
				}
				// After the loop, i equals mcResults − 1, so this code draws the last result.
				cx = cxStart * mfWRatio;
				cy = 0;

				if (bReg)
				{
					DrawBarIndv(i, cxStart, canvas, mPntBPMToday);

					if (HistoryView.mnHistoryMode == 0)
					{
						cy = GetYPixelBPMReg(mpGraphCtrl.mListResult[i].regul1);
					}
					else
					{
						cy = GetYPixelLevel(mpGraphCtrl.mListResult[i].leveldb);
					}
					canvas.DrawCircle(cx, cy, 22 * mfWRatio, mPntRegDecb);
				}
				else
				{
					int nIndex = mpGraphCtrl.mListResult[i].GetPSIIndex();
					mPntDecb.SetARGB(255, TriGuageView.manColorR[nIndex], TriGuageView.manColorG[nIndex], TriGuageView.manColorB[nIndex]);
					cy = GetYPixelPSI(mpGraphCtrl.mListResult[i].condition / 256);
					canvas.DrawCircle(cx, cy, 18 * mfWRatio, mPntDecb);
				}

				if (mcResults > 1)
				{
					// Writes the end point of the final segment, which the loop leaves unset.
					xy[i * 4 - 2] = cx;
					xy[i * 4 - 1] = cy;
					if (bReg)
					{
						canvas.DrawLines(xy, mPntRegDecb);

					}
					else
					{
						mPntDecb.SetARGB(255, 248, 200, 14);
						canvas.DrawLines(xy, mPntDecb);
					}
				}
				mPntLabel.SetARGB(255, 88, 88, 88);

				// Keeps the first 10 characters, the yyyy/MM/dd part. The last result is labelled
				// "Today" only when its logdate equals this string exactly.
				var strToday = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", new System.Globalization.DateTimeFormatInfo()).Substring(0, 10);

				var hrLast = mpGraphCtrl.mListResult[mcResults - 1];
				if (hrLast.logdate.CompareTo(strToday) == 0)
				{
					canvas.DrawText("Today", cx, fY, mPntLabel);
				}
				else
				{
					string sDate = hrLast.logdate.Substring(5, 5);
					canvas.DrawText(sDate.TrimStart(new[] { '0' }), cx, fY, mPntLabel);
				}

				if (SettingInfo.mCurrSettings.historylatest)
				{
					mpGraphCtrl.mListResult.Reverse();
				}

				var scroll = Parent as HorizontalScrollView;
				// Scrolls by the same amount SetWidth added to the width, which brings the last
				// result into view.
				scroll.ScrollX = (int)((mcResults - 1) * mfBarAreaWidth * mfWRatio);
			}
		}
	}
}
