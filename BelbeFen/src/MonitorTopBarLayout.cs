using System;

namespace BelbeFen
{
	/// <summary>
	/// Right-anchored placement for the channel top-bar controls. The controls
	/// are placed from the right edge, and the target address takes the space
	/// left over on the left.
	/// </summary>
	internal static class MonitorTopBarLayout
	{
		internal const int RightMargin = 15;
		internal const int Gap = 10;
		internal const int MinTargetWidth = 260;

		/// <summary>
		/// Each X is -1 for a hidden control. LeftEdge is the first free X left of the leftmost
		/// placed control, with one Gap already taken off.
		/// </summary>
		internal readonly record struct Placement(
			int BackX, int RightOnlyX, int SetupX, int ApplyX, int LeftEdge);

		/// <summary>
		/// Lays the visible controls out from the right edge. Hidden controls
		/// return -1 and do not consume space. Back is the rightmost control,
		/// followed leftwards by the right-only control, Setup and Apply.
		/// </summary>
		internal static Placement Place(int barWidth, int backWidth, int rightOnlyWidth,
			int setupWidth, int applyWidth, bool showRightOnly, bool showAddressRow)
		{
			// Every Take call moves the cursor left by the control width and then one Gap. The
			// call order therefore fixes the right-to-left order of the controls.
			int right = barWidth - RightMargin;
			int Take(int width, bool shown)
			{
				if (!shown)
				{
					// A hidden control leaves the cursor where it is, so the next control moves
					// right into its space.
					return -1;
				}

				right -= width;
				int x = right;
				right -= Gap;
				return x;
			}

			// Back and Setup are always placed. Only the right-only control and Apply depend on
			// their flags.
			int back = Take(backWidth, true);
			int rightOnly = Take(rightOnlyWidth, showRightOnly);
			int setup = Take(setupWidth, true);
			int apply = Take(applyWidth, showAddressRow);
			return new Placement(back, rightOnly, setup, apply, right);
		}

		/// <summary>
		/// Width the target address text box needs, floored so the address row
		/// stays usable even when the bar is narrow.
		/// </summary>
		internal static int TargetWidth(int leftEdge, int targetLeft)
		{
			// The floor can let the box run past LeftEdge into the buttons when the bar is narrow.
			// The 260 minimum takes priority over avoiding overlap.
			return Math.Max(MinTargetWidth, leftEdge - targetLeft);
		}
	}
}
