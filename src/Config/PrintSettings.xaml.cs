/*
 * Each button first copies the boxes back into the settings object that was loaded once, so
 * GetToken, Ping and Save all act on what is on screen. A token from GetToken is kept only in
 * memory until Save writes the JSON file, so closing the window without saving discards it.
 */
using System.Windows;
using Talrenia.Printing.AppSettings;
using Talrenia.Printing.DTO;

namespace Talrenia.Printing.Client.Config;
/// <summary>
/// Edits the settings that the print client reads, gets a token and pings the server.
/// </summary>
public partial class PrintSettings : Window
{
    private readonly SettingsData settings = SettingsData.Load();

    public PrintSettings()
    {
        InitializeComponent();
        URLBox.Text = settings.URL;
        FileOutputPathBox.Text = settings.FileOutputPath;
    }

    private void ReadFields()
    {
        settings.URL = URLBox.Text;
        // A blank or whitespace-only box is stored as null rather than as an empty or space-filled
        // path.
        settings.FileOutputPath = string.IsNullOrWhiteSpace(FileOutputPathBox.Text) ? null : FileOutputPathBox.Text;
    }

    private async void GetToken_Click(object sender, RoutedEventArgs e)
    {
        ReadFields();
        try
        {
            var result = await SignalRPrintHandler.GetToken(new GetTokenData() { UserName = UserNameBox.Text, Password = PasswordBox.Password }, settings);
            // A failed login returns no token, and in that case the token held before stays in
            // place rather than being cleared.
            settings.Token = result.Token ?? settings.Token;
            ResultText.Text = result.Token ?? "No token: check the user name and password";
        }
        catch (Exception ex)
        {
            ResultText.Text = ex.Message;
        }
    }

    private async void Ping_Click(object sender, RoutedEventArgs e)
    {
        ReadFields();
        try
        {
            var res = await SignalRPrintHandler.Ping(settings);
            // The status code is cast to int so it shows as a number followed by the response
            // body, for example 200 and then the body text.
            ResultText.Text = (int)res.StatusCode + " " + await res.Content.ReadAsStringAsync();
        }
        catch (Exception ex)
        {
            ResultText.Text = ex.Message;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        ReadFields();
        settings.Save();
        ResultText.Text = "Saved to " + SettingsData.FilePath;
    }
}
