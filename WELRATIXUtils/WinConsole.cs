namespace WELRATIXUtils
{
	using System;

	// A console cursor position
	public struct Coord
	{
		public int X;
		public int Y;
	}

	/// <summary>
	/// The console cursor, for progress lines that are redrawn in place. When output is
	/// redirected there is no cursor to move, and moves are ignored.
	/// </summary>
	public class WinConsole
	{
		private static bool redirected = true;

		public static void Initialize()
		{
			redirected = Console.IsOutputRedirected;
		}

		// A column left of the first one is taken as the first
		public static Coord CursorPosition
		{
			get
			{
				Coord pos = new Coord();
				if (!redirected)
				{
					pos.X = Console.CursorLeft;
					pos.Y = Console.CursorTop;
				}
				return pos;
			}
			set
			{
				if (!redirected)
					Console.SetCursorPosition(Math.Max(value.X, 0), value.Y);
			}
		}
	}
}
