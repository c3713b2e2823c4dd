using System.Windows;
using System.Windows.Forms;

namespace Galsavio.Communication.Center.Core.ServiceInterfaces
{
    public interface IOpenFileService
    {
        string FileName { get; set; }
        string Filter { get; set; }
        string InitialDirectory { get; set; }
        string Title { get; set; }

        bool? ShowDialog(Window owner = null);
    }

    public interface ISaveFileService
    {
        string FileName { get; set; }
        string Filter { get; set; }
        string InitialDirectory { get; set; }
        string Title { get; set; }
        bool OverwritePrompt { get; set; }

        bool? ShowDialog(Window owner = null);
    }

    public interface IFolderBrowserService
    {
        string SelectedPath { get; set; }
        string Description { get; set; }

        DialogResult ShowDialog();
    }
}
