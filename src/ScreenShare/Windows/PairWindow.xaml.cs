using System.Windows;

namespace ScreenShare.Windows;

/// <summary>Asks for the PIN a receiver shows; Cancel closes the dialog with false.</summary>
public partial class PairWindow : Window
{
    public PairWindow(string receiverName, string address)
    {
        InitializeComponent();
        ReceiverName.Text = receiverName;
        ReceiverAddress.Text = address;
        Loaded += (_, _) => PinBox.Focus();
    }

    public string Pin { get; private set; } = "";

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Pin = PinBox.Text.Trim();
        DialogResult = true;
    }
}
