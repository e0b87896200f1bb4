/*
 * Turns a text box into a completer: pressing Tab replaces the word left of the cursor with a
 * stored name that starts with it, case-insensitively, wrapped in double quotes. Further Tabs at
 * the same cursor with no edits in between cycle forward through the other matches, and Shift+Tab
 * cycles backward. Edits made by the user reset the search through the changed flag. SetNames must
 * run first, because the key handler searches its sorted array.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;


namespace ElvoTo {
  using System.Windows.Forms;

  public class CompletionBox : TextBox {
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool MessageBeep(MessageBeepType type); 

    /// <summary>
    /// Values passed to the user32 MessageBeep call to pick the sound; a warning beep marks a
    /// refused completion and an information beep marks wrapping around the matches.
    /// </summary>
    public enum MessageBeepType
    {
      Default = -1,
      Ok = 0x00000000,
      Error = 0x00000010,
      Question = 0x00000020,
      Warning = 0x00000030,
      Information = 0x00000040,
    }

    /// <summary>
    /// Span of text that a completion replaces: wStart is the first replaced index and wEnd the
    /// last.
    /// </summary>
    private int wStart = 0, wEnd = 0;
    /// <summary>
    /// idxStart..idxEnd is the inclusive range of matching names and idx the one shown; all three
    /// are negative when the search found nothing.
    /// </summary>
    private int idxStart = 0, idxEnd = 0,idx=0;
    private int lastSel = 0;
    private bool changed = true, ignoreChange = false;

    private string find;

    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.Container components = null;

    private class CompName {
      public string lower, orig;
      public CompName(string org,string lwr) {
	lower = lwr;
	orig = org;
      }
    }

    private class NameComparer : IComparer {
      public int Compare(object l, object r) {
	string a = ((CompName)l).lower;
	string b = ((CompName)r).lower;
	return a.CompareTo(b);
      }
    }
    /// <summary>
    /// Treats any name whose lowercase form starts with the search text as equal, so binary search
    /// lands somewhere inside the block of matches.
    /// </summary>
    private class Matcher : IComparer {
      public int Compare(object l, object r) {
	string a = ((CompName)l).lower;
	string b  = (string)r;
	if (a.StartsWith(b))
	  return 0;
	return a.CompareTo(b);
      }
    }

    CompName[] names;

    public CompletionBox() {
      InitializeComponent();

      AcceptsTab = true;
    }

    /// <summary>
    /// Sorting by lowercase text keeps every name sharing a prefix next to its neighbours, which
    /// the match-range expansion in OnKeyDown depends on.
    /// </summary>
    public void SetNames(string[] strings) {
      names = new CompName[strings.Length];
      int i =0;
      foreach(string x in strings) {
	this.names[i++] = new CompName(x,x.ToLower());
      }
      NameComparer binsr = new NameComparer();
      Array.Sort(names,binsr);
    }

    protected override void OnTextChanged(EventArgs e) {
      if (!ignoreChange)
	changed=true;
      base.OnTextChanged(e);
    }
    protected override void OnKeyDown(KeyEventArgs ke) {
      if (ke.KeyCode == Keys.Tab) {
	// Keeps the Tab from the TextBox and from KeyPress, so no tab is inserted.
	ke.SuppressKeyPress = true;
	Matcher binsr = new Matcher();
	// Refuses completion when text is selected, the cursor is at the start, or the box is empty.
	if (SelectionLength != 0 || SelectionStart < 1 || Text.Length < 1) {
	  MessageBeep(MessageBeepType.Warning);
	  return;
	}
	// A new search runs after any user edit or cursor move; otherwise Tab cycles the previous
	// result.
	if (changed || SelectionStart != lastSel) {
	  changed = false;
	  // find string chars to left of cursor
	  int quotes = 0;
	  for(int i =0;i < SelectionStart;i++) {
	    if (Text[i] == '"') 
	      quotes++;
	  }
	  // An odd count of double quotes before the cursor means it sits inside a quoted name, so
	  // the word ends at a double quote rather than a space.
	  char beforequote = (quotes%2)==0 ? ' ' : '"';
	  // Nothing to complete when the cursor directly follows a quote or the word delimiter.
	  if (Text[SelectionStart-1] == '"' || Text[SelectionStart-1] == beforequote) {
	    MessageBeep(MessageBeepType.Warning);
	    return;
	  }
	  quotes = 0;
	  for(int i = SelectionStart; i <Text.Length;i++) {
	    if (Text[i] == '"') 
	      quotes++;
	  }
	  char afterquote = (quotes%2)==0 ? ' ' : '"';
	  wStart = wEnd = SelectionStart;
	  for(;wStart >0 && Text[wStart-1] != '"';wStart--) {
	    if (Text[wStart-1] == beforequote) 
	      break;
	  }
	  for(;wEnd < Text.Length && (Text[wEnd] != '"' && Text[wEnd] != afterquote);wEnd++) ;
	  find = Text.Substring(wStart,SelectionStart-wStart).ToLower();
	  // Inside quotes the opening quote is pulled into the span so the replacement does not double
	  // it.
	  if (wStart > 0 && beforequote == '"')
	    wStart--;
	  if (wEnd < Text.Length && afterquote == ' ')
	    wEnd--;
	  // BinarySearch gives a negative index when no name matches, which stops both expansion loops
	  // below.
	  idxStart = idxEnd = Array.BinarySearch(names,find,binsr);
	  for(;idxEnd >= 0 && idxEnd < names.Length-1 && binsr.Compare(names[idxEnd+1],find)==0;idxEnd++) ;
	  for(;idxStart > 0 && binsr.Compare(names[idxStart-1],find)==0;idxStart--) ;
	  if (ke.Shift)
	    idx = idxEnd;
	  else
	    idx = idxStart;
	  if (idx >= 0) {
	    FillCompletion();
	  } else {
	    MessageBeep(MessageBeepType.Warning);
	  }
	} else {
	  if (idx >= 0) {
	    if (ke.Shift) {
	      // Stepping past either end of the range wraps to the other end.
	      if (--idx<idxStart) {
		MessageBeep(MessageBeepType.Information);
		idx = idxEnd;
	      }
	    } else {
	      if (++idx>idxEnd) {
		MessageBeep(MessageBeepType.Information);
		idx = idxStart;
	      }
	    }
	    FillCompletion();
	  } else {
	    MessageBeep(MessageBeepType.Warning);
	  }
	}
      }
      // Every key except a refused Tab is also passed to the base handler.
      base.OnKeyDown(ke);
    }
    private void FillCompletion() {
      // Keeps this assignment from setting changed, so the next Tab still cycles.
      ignoreChange=true;
      Text = Text.Substring(0,wStart)+"\""+names[idx].orig+"\""+Text.Substring(Math.Min(wEnd+1,Text.Length));
      ignoreChange=false;
      // Example: completing "ab" at cursor 2 to "Abc" gives text "\"Abc\"", with wEnd 4 on the
      // closing quote and the cursor at 5.
      wEnd = wStart+names[idx].orig.Length+1;
      SelectionLength = 0;
      SelectionStart = lastSel = wEnd+1;      
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing ) {
      if( disposing ) {
	if(components != null)
	  components.Dispose();
      }
      base.Dispose( disposing );
    }

    #region Component Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent() {
      this.components = new System.ComponentModel.Container();
    }
    #endregion

    protected override void OnPaint(PaintEventArgs pe) {
      base.OnPaint (pe);
    }
  }

}
