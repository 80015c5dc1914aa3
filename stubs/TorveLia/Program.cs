// Stand-in for the TorveLia application, which is not part of this project: a window titled
// TorveLia, so that the setup has a real program to install, start, update and remove.
namespace TorveLia;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        var form = new Form { Text = "TorveLia", Width = 420, Height = 160 };
        form.Controls.Add(new Label { Text = "This window stands in for the TorveLia application.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        Application.Run(form);
    }
}
