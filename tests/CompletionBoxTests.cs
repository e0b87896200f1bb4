using System;
using System.Windows.Forms;
using ElvoTo;
using Xunit;

// Run under Xvfb: the control needs a display.
public class CompletionBoxTests
{
	class Box : CompletionBox
	{
		public Box()
		{
			SetNames(new[] { "Paris", "London", "Places", "Family" });
			// As in the example: a TextBox gets Tab through AcceptsTab only when it is multiline.
			Multiline = true;
			CreateControl();
		}

		public string Type(string text, int cursor, params Keys[] keys)
		{
			Text = text;
			SelectionStart = cursor;
			return Press(keys);
		}

		public string Press(params Keys[] keys)
		{
			// Tab comes as the window messages a key press brings, WM_KEYDOWN then WM_CHAR. Mono takes
			// Shift from the keyboard state, not the message, so Shift+Tab calls OnKeyDown itself.
			foreach (Keys key in keys)
			{
				if ((key & Keys.Shift) != 0)
				{
					OnKeyDown(new KeyEventArgs(key));
					continue;
				}
				Send(0x100, (int)key);
				Send(0x102, '\t');
			}
			return Text;
		}

		public void Send(int message, int wParam)
		{
			Message m = Message.Create(Handle, message, (IntPtr)wParam, IntPtr.Zero);
			WndProc(ref m);
		}
	}

	[Fact]
	public void TabCompletesTheWordLeftOfTheCursorWhateverItsCase()
	{
		Assert.Equal("\"Paris\"", new Box().Type("pa", 2, Keys.Tab));
		Assert.Equal("x \"London\" y", new Box().Type("x LON y", 5, Keys.Tab));
	}

	[Fact]
	public void RepeatedTabCyclesAndWraps()
	{
		Assert.Equal("\"Places\"", new Box().Type("p", 1, Keys.Tab, Keys.Tab));
		Assert.Equal("\"Paris\"", new Box().Type("p", 1, Keys.Tab, Keys.Tab, Keys.Tab));
	}

	[Fact]
	public void ShiftTabGoesBackwards()
	{
		Assert.Equal("\"Places\"", new Box().Type("p", 1, Keys.Tab | Keys.Shift));
		Assert.Equal("\"Paris\"", new Box().Type("p", 1, Keys.Tab | Keys.Shift, Keys.Tab | Keys.Shift));
		// The key typed next is not lost.
		Box box = new Box();
		box.Type("p", 1, Keys.Tab | Keys.Shift);
		box.Send(0x102, 'x');
		Assert.Equal("\"Places\"x", box.Text);
	}

	[Fact]
	public void TabInsideAQuotedNameReplacesTheWholeQuotedWord()
	{
		Assert.Equal("\"Places\" and x", new Box().Type("\"plxx\" and x", 3, Keys.Tab));
	}

	[Fact]
	public void NothingToCompleteLeavesTheText()
	{
		Assert.Equal("zz", new Box().Type("zz", 2, Keys.Tab));
		Assert.Equal("", new Box().Type("", 0, Keys.Tab));
		Box box = new Box();
		box.Text = "pa";
		box.Select(0, 2);
		Assert.Equal("pa", box.Press(Keys.Tab));
	}
}
