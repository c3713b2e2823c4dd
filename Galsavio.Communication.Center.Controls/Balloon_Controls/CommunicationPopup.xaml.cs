namespace Galsavio.Communication.Center.Balloon_Controls
{
    using System.Windows.Controls;
    using DataContractLibrary;

    /// <summary>
    /// The tray balloon's content while a terminal communicates: the event description and its
    /// latest message.
    /// </summary>
    public partial class CommunicationPopup : UserControl
    {
        public CommunicationPopup(CommunicationEventArgs args)
        {
            InitializeComponent();

            this.txt_Description.Text = args.CommunicationDescription;
            UpdateText(args.Message);
        }

        public void UpdateText(string text)
        {
            this.txt_Message.Text = text;
        }
    }
}
