/*
 * Reports whether the process with a given PID, or any process descended from it, shows a visible
 * top-level window whose class name is GLFW30. IsVisible takes a Toolhelp snapshot to build a
 * child-to-parent PID map. It then grows a set of owned PIDs from the root until a full pass adds
 * nothing, and enumerates top-level windows, stopping at the first owned, visible GLFW30 window.
 * No state is kept between calls.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace BelbeFen
{
	/// <summary>
	/// Detects whether the spawned game process tree shows the GLFW game window.
	/// Walks owned (indirectly parented) processes and their visible windows by
	/// class name, so a game whose first process hands off to a child process
	/// is still detected.
	/// </summary>
	internal static class NativeGameWindow
	{
		private const uint TH32CS_SNAPPROCESS = 0x00000002;

		/// <summary>
		/// Sequential Unicode layout matches the native wide-character process entry; Exe is an
		/// inline buffer of 260 characters, not a pointer.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct ProcessEntry
		{
			public uint Size;
			public uint Usage;
			public uint ProcessId;
			public nuint DefaultHeapId;
			public uint ModuleId;
			public uint Threads;
			public uint ParentProcessId;
			public int Priority;
			public uint Flags;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string Exe;
		}

		[DllImport("kernel32.dll")]
		private static extern nint CreateToolhelp32Snapshot(uint flags, uint processId);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		private static extern bool Process32FirstW(nint snapshot, ref ProcessEntry entry);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		private static extern bool Process32NextW(nint snapshot, ref ProcessEntry entry);

		[DllImport("kernel32.dll")]
		private static extern bool CloseHandle(nint handle);

		private delegate bool WindowCallback(nint window, nint parameter);

		[DllImport("user32.dll")]
		private static extern bool EnumWindows(WindowCallback callback, nint parameter);

		[DllImport("user32.dll")]
		private static extern bool IsWindowVisible(nint window);

		[DllImport("user32.dll")]
		private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern int GetClassNameW(nint window, StringBuilder name, int count);

		/// <summary>
		/// True when a visible top-level window of the game process tree has
		/// the GLFW window class GLFW30.
		/// </summary>
		internal static bool IsVisible(int rootPid)
		{
			var parentById = new Dictionary<uint, uint>();
			nint snapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
			// A failed snapshot returns the invalid handle value, -1, and the method then reports
			// false.
			if (snapshot == (nint)(-1))
			{
				return false;
			}

			try
			{
				// Size must hold the struct's marshalled size before Process32FirstW is called, or
				// the walk fails.
				var entry = new ProcessEntry
				{
					Size = (uint)Marshal.SizeOf<ProcessEntry>(),
					Exe = string.Empty,
				};
				if (Process32FirstW(snapshot, ref entry))
				{
					do
					{
						parentById[entry.ProcessId] = entry.ParentProcessId;
					}
					while (Process32NextW(snapshot, ref entry));
				}
			}
			finally
			{
				CloseHandle(snapshot);
			}

			// Full passes repeat because dictionary order is arbitrary. With root 100, child 200
			// and grandchild 300, a pass that visits 300 before 200 adds only 200, the next pass
			// adds 300, and a third pass adds nothing and ends the loop.
			var owned = new HashSet<uint> { (uint)rootPid };
			bool grew;
			do
			{
				grew = false;
				foreach (var pair in parentById)
				{
					if (owned.Contains(pair.Value) && owned.Add(pair.Key))
					{
						grew = true;
					}
				}
			}
			while (grew);

			bool found = false;
			EnumWindows((window, _) =>
			{
				GetWindowThreadProcessId(window, out uint windowPid);
				if (owned.Contains(windowPid) && IsWindowVisible(window))
				{
					var className = new StringBuilder(128);
					GetClassNameW(window, className, className.Capacity);
					found = className.ToString() == "GLFW30";
				}

				// Returning false stops EnumWindows, so enumeration ends at the first match with
				// found left true.
				return !found;
			}, nint.Zero);
			return found;
		}
	}
}
