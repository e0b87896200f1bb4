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
			foreach (Keys key in keys)
			{
				OnKeyDown(new KeyEventArgs(key));
				OnKeyPress(new KeyPressEventArgs('\t'));
			}
			return Text;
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
