using Android.Widget;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportRenderer(typeof(SKeeperMama.HVGraph), typeof(SKeeperMama.Droid.HVGraphRenderer))]

namespace SKeeperMama.Droid
{
	/// <summary>
	/// The history graph inside a HorizontalScrollView, which HVGraphView scrolls to the newest result.
	/// </summary>
	public class HVGraphRenderer : ViewRenderer<HVGraph, HorizontalScrollView>
	{
		protected override void OnElementChanged(ElementChangedEventArgs<HVGraph> e)
		{
			base.OnElementChanged(e);
			if (e.OldElement == null)
			{
				var scroll = new HorizontalScrollView(Context);
				var graph = new HVGraphView(Context);
				graph.mpGraphCtrl = e.NewElement;
				graph.SetPaint();
				scroll.AddView(graph);
				// A new result list or mode sizes the graph again.
				e.NewElement.PropertyChanged += (sender, ea) => graph.SetWidth();
				SetNativeControl(scroll);
			}
		}
	}
}
