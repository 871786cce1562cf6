/*
 * Opens MainForm on its own STA thread, as Windows Forms needs, and reads its private _input,
 * _check and _output fields by reflection. For each typed path it moves focus to the output box,
 * then pumps messages until the status label is neither Checking... nor empty, or until 20 seconds
 * pass.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace RallyConv.Tests;

/// <summary>The window, opened under Xvfb: the status line under the disc box.</summary>
public class WindowTests
{
    [Fact]
    public void StatusLineSpeaksOfTheTypedPathWhenFocusLeaves()
    {
        using var img = new Images();
        var iso = img.Iso();
        var seen = new List<(string, Color)>();
        // An exception on the form's thread would not fail the test by itself, so it is kept here
        // and checked after Join.
        Exception? error = null;
        var thread = new Thread(() =>
        {
            try
            {
                using var form = new MainForm();
                form.Show();
                T Field<T>(string name) => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
                var input = Field<TextBox>("_input");
                var check = Field<Label>("_check");
                foreach (var typed in new[] { iso, "", Path.Combine(img.Dir, "missing.cue") })
                {
                    input.Focus();
                    input.Text = typed;
                    Field<TextBox>("_output").Focus();
                    for (var end = DateTime.Now.AddSeconds(20); (check.Text == "Checking..." || check.Text == "") && DateTime.Now < end;)
                        Application.DoEvents();
                    seen.Add((check.Text, check.ForeColor));
                }
            }
            catch (Exception e) { error = e; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        Assert.Null(error);
        var refusal = ($"Not a retail CD's RALLY.EXE (md5 {Converter.Md5Hex(Images.Game["RALLY.EXE"])})", Color.Firebrick);
        // An empty box leaves the previous refusal on the label, so the ISO's refusal is seen
        // twice.
        Assert.Equal(new[] { refusal, refusal, ("File not found.", Color.Firebrick) }, seen);
    }
}
