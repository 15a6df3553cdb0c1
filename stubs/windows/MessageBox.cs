// STAND-IN for the Windows Forms message box, compiled only where the build is not on Windows:
// the launcher's one warning goes to standard error.
namespace System.Windows.Forms;

public enum MessageBoxButtons { OK }
public enum MessageBoxIcon { Warning }

public static class MessageBox
{
    public static void Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) => Console.Error.WriteLine(caption + ": " + text);
}
