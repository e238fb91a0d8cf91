// Stand-in for Android.Views.View and Android.Widget.HorizontalScrollView: measuring and drawing as Android's
// view system runs them, so the platform stand-in can lay native views out and draw them onto a Skia canvas.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;

namespace Android.Views
{
	public interface IViewParent { }

	public class View : Java.Lang.Object, IViewParent
	{
		public View(Context context) { Context = context; }
		public Context Context { get; }
		public IViewParent Parent { get; internal set; }
		public int MeasuredWidth { get; private set; }
		public int MeasuredHeight { get; private set; }
		public Color BackgroundColor { get; private set; }
		/// <summary>Set by Invalidate and PostInvalidate, cleared when the view is drawn.</summary>
		public bool IsDirty { get; private set; } = true;

		public void SetBackgroundColor(Color color) => BackgroundColor = color;
		public void Invalidate() => IsDirty = true;
		public void PostInvalidate() => Invalidate();

		/// <summary>MeasureSpec sizes in exact mode: the size is the value itself.</summary>
		public void Measure(int widthMeasureSpec, int heightMeasureSpec) => OnMeasure(widthMeasureSpec, heightMeasureSpec);
		protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec) => SetMeasuredDimension(widthMeasureSpec, heightMeasureSpec);
		protected void SetMeasuredDimension(int measuredWidth, int measuredHeight) { MeasuredWidth = measuredWidth; MeasuredHeight = measuredHeight; }

		public void Draw(Canvas canvas)
		{
			IsDirty = false;
			OnDraw(canvas);
		}
		protected virtual void OnDraw(Canvas canvas) { }
	}

	public class ViewGroup : View
	{
		private readonly List<View> mChildren = new List<View>();
		public ViewGroup(Context context) : base(context) { }
		public int ChildCount => mChildren.Count;
		public View GetChildAt(int index) => mChildren[index];
		public void AddView(View child) { mChildren.Add(child); child.Parent = this; }
		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
			foreach (var c in mChildren) c.Measure(widthMeasureSpec, heightMeasureSpec);
		}
		protected override void OnDraw(Canvas canvas)
		{
			foreach (var c in mChildren) c.Draw(canvas);
		}
	}
}

namespace Android.Widget
{
	/// <summary>Holds one child wider than itself; ScrollX is how far it is scrolled, within the child's width.</summary>
	public class HorizontalScrollView : Android.Views.ViewGroup
	{
		private int mScrollX;
		public HorizontalScrollView(Context context) : base(context) { }
		public int ScrollX
		{
			get => mScrollX;
			set
			{
				int max = ChildCount > 0 ? Math.Max(0, GetChildAt(0).MeasuredWidth - MeasuredWidth) : 0;
				int nScrollX = Math.Max(0, Math.Min(value, max));
				if (nScrollX != mScrollX)
					Invalidate();	// as Android redraws a scrolled view
				mScrollX = nScrollX;
			}
		}
		/// <summary>Measured again, the scroll stays within the child's width, as Android's layout keeps it.</summary>
		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
			ScrollX = mScrollX;
		}
		protected override void OnDraw(Canvas canvas)
		{
			canvas.Save();
			canvas.Translate(-mScrollX, 0);
			base.OnDraw(canvas);
			canvas.Restore();
		}
	}
}
