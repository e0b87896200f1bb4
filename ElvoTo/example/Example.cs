using System;
using System.Windows.Forms;

namespace ElvoTo {
  // A short example: a form holding a CompletionBox that completes a few names on Tab.
  class Example {
    [STAThread]
    static void Main() {
      CompletionBox box = new CompletionBox();
      box.SetNames(new string[] { "Paris", "London", "Places", "Family", "Favorites" });
      // A TextBox gets Tab through AcceptsTab only when it is multiline.
      box.Multiline = true;
      box.Dock = DockStyle.Fill;

      Form form = new Form();
      form.Text = "CompletionBox: type a name's start, then Tab";
      form.Controls.Add(box);
      Application.Run(form);
    }
  }
}
