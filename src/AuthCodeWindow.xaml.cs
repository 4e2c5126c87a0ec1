/*
 * Prompts for an auth code through ShowAndWait. _finalAuthCode, which GetOutput reports, stays
 * empty unless the button accepts a code.
 */
using System;
using System.Windows;


namespace Frontend
{
  public partial class AuthCodeWindow : WorkerWindow<object, string>
  {
    public static string GetAuthCode()
    {
      App.Log("call");
      return ShowAndWait<AuthCodeWindow>(null);
    }

    public string AuthCode { private get; set; } = string.Empty;
    public static string LastCorrectAuthCode { private get; set; }

    private string _finalAuthCode = string.Empty;

    public override string GetOutput() => _finalAuthCode;

    public override void PrepareForWork()
    {
      App.Log("call");
      InitializeComponent();
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
      // Re-entering LastCorrectAuthCode is refused: the wait hint appears and the field is
      // cleared. A one-shot KeyDown handler hides the hint at the next key press, then
      // unsubscribes itself.
      if (!string.IsNullOrEmpty(LastCorrectAuthCode) && AuthCode == LastCorrectAuthCode)
      {
        App.Log($"{nameof(AuthCode)} = {nameof(LastCorrectAuthCode)}");

        textBlockWaitForNewCode.Visibility = Visibility.Visible;
        textBox.KeyDown += TextBox_KeyDown;
        textBox.Text = string.Empty;
        textBox.Focus();
      }
      else
      {
        _finalAuthCode = AuthCode;
        Close();
      }
    }

    private void TextBox_KeyDown(object sender, EventArgs e)
    {
      textBox.KeyDown -= TextBox_KeyDown;
      textBlockWaitForNewCode.Visibility = Visibility.Collapsed;
    }
  }
}
