/*
 * Pairs a TrackBar with a supplied NumericUpDown inside a dark panel, keeping them in sync both
 * ways. The number is the source of truth for range, value and enabled state. While the panel is
 * visible, a 250 ms timer re-syncs it to catch range changes that fire none of the handled events.
 */
using System.Drawing.Drawing2D;

namespace BelbeFen {
	internal sealed class OverlaySliderField:Panel {
		internal TrackBar Slider {get;}			
		internal NumericUpDown Number {get;}	
		internal OverlaySliderField(string label,NumericUpDown number) {
			Number=number; Height=72; Width=290; Margin=new Padding(0,0,0,4);
			BackColor=Color.FromArgb(31,30,46);
			Label heading=new Label{Text=label,Dock=DockStyle.Top,Height=25,ForeColor=Color.FromArgb(214,222,242),Font=Theme.BodyFont};
			Slider=new TrackBar{Minimum=(int)number.Minimum,Maximum=(int)number.Maximum,Value=(int)number.Value,TickStyle=TickStyle.None,AutoSize=false,Height=32,SmallChange=1,LargeChange=1,BackColor=BackColor,AccessibleName=label};
			number.AccessibleName=label; Controls.AddRange(new Control[]{heading,Slider,number});
			// The number box is pinned 76 px from the right edge, and the slider fills the width
			// left of it.
			Layout+=(_,_)=>{ number.SetBounds(Math.Max(0,Width-76),31,72,27);Slider.SetBounds(0,28,Math.Max(0,Width-84),34);};
			// The inequality check stops the two ValueChanged handlers from feeding each other.
			Slider.ValueChanged+=(_,_)=>{ if((int)number.Value!=Slider.Value) number.Value=Slider.Value; };
			number.ValueChanged+=(_,_)=>SyncFromNumber();
			number.EnabledChanged+=(_,_)=>Slider.Enabled=number.Enabled;
			System.Windows.Forms.Timer sync=new System.Windows.Forms.Timer{Interval=250};
			sync.Tick+=(_,_)=>SyncFromNumber();
			VisibleChanged+=(_,_)=>{ if(Visible)sync.Start();else sync.Stop(); };
			Disposed+=(_,_)=>sync.Dispose();
			SyncFromNumber();
		}
		internal void SyncFromNumber() {
			Slider.Maximum=(int)Number.Maximum;
			Slider.Minimum=(int)Number.Minimum;
			// Clamping keeps the slider from throwing when the truncated number lies outside the
			// slider's range.
			Slider.Value=Math.Clamp((int)Number.Value,Slider.Minimum,Slider.Maximum);
			Slider.Enabled=Number.Enabled;
		}
	}
}
