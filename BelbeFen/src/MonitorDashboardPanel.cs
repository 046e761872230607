using System;
using System.Windows.Forms;
using System.Drawing;

namespace BelbeFen
{
	/// <summary>
	/// Splits the channel workspace into an event feed (left) and a compact
	/// speech queue (right). Below a breakpoint the speech queue moves to the
	/// top and the feed fills the space beneath it.
	/// </summary>
	internal sealed class MonitorDashboardPanel : Panel
	{
		/// <summary>
		/// Hosts the event feed. It is always shown; it fills the panel when speech is off, takes
		/// the left side on wide layouts and the lower part on narrow ones.
		/// </summary>
		internal Panel FeedHost { get; } = new()
		{
			BackColor = Color.FromArgb(19, 22, 32),
		};

		internal Panel SpeechHost { get; } = new()
		{
			BackColor = Color.FromArgb(34, 24, 48),
		};

		internal MonitorDashboardPanel()
		{
			BackColor = Color.FromArgb(34, 24, 48);
			Controls.AddRange(new Control[] { FeedHost, SpeechHost });
		}

		protected override void OnLayout(LayoutEventArgs e)
		{
			base.OnLayout(e);

			int width = ClientSize.Width;
			int height = ClientSize.Height;
			// When speech is off, the speech host is hidden and the feed takes the whole client
			// area, so no gap is reserved.
			if (!LauncherTextToSpeechService.FeatureEnabled)
			{
				SpeechHost.Visible = false;
				FeedHost.SetBounds(0, 0, width, height);
				return;
			}

			const int gap = 12;
			const int wideGap = 16;
			if (width >= 820)
			{
				// The speech column is a quarter of the width, kept between 280 and 360. At 1000
				// px it is 280 px wide and the feed gets 1000 - 280 - 16 = 704.
				int speechWidth = Math.Clamp(width / 4, 280, 360);
				FeedHost.SetBounds(0, 0, width - speechWidth - wideGap, height);
				SpeechHost.SetBounds(width - speechWidth, 0, speechWidth, height);
				SpeechHost.AutoScroll = true;
				return;
			}

			// Half the height, kept between 120 and 350. At 500 px tall the speech strip is 250
			// and the feed starts at 262 with 238 px.
			int speechHeight = Math.Min(350, Math.Max(120, height / 2));
			SpeechHost.SetBounds(0, 0, width, speechHeight);
			SpeechHost.AutoScroll = true;
			// Floored at 0 so a short panel never gets a negative feed height when the strip plus
			// gap exceed it.
			FeedHost.SetBounds(0, speechHeight + gap, width, Math.Max(0, height - speechHeight - gap));
		}
	}
}
