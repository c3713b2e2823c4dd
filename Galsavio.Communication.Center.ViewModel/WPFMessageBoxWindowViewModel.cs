/*
 * Supplies the text, title, icon and button visibility for a custom message box window, all set
 * once in the constructor. Yes and Ok call RaiseCloseRequest with true, and No and Cancel call it
 * with false, so the caller can tell an accepting answer from a declining one.
 */
using System;
using Galsavio.Communication.Center.Core.Commands;
using Galsavio.Communication.Center.Core.ViewModels;
using Galsavio.Communication.Center.Core.ServiceInterfaces;
using System.Windows.Media.Imaging;
using System.Windows;

namespace Galsavio.Communication.Center.ViewModel
{
  public sealed class WPFMessageBoxWindowViewModel : ViewModelBase
  {
    public WPFMessageBoxWindowViewModel(string text, string title, CustomDialogButtons buttons, WPFMessageBoxIcon icon)
    {
      YesCommand = new RelayCommand(x => RaiseCloseRequest(true));
      NoCommand = new RelayCommand(x => RaiseCloseRequest(false));
      OkCommand = new RelayCommand(x => RaiseCloseRequest(true));
      CancelCommand = new RelayCommand(x => RaiseCloseRequest(false));
      Text = text;
      Title = title;

      // Icons are loaded from the application's Resources folder by pack URI. Warning uses the
      // same image as Error, and any unlisted icon falls back to the info image.
      switch (icon)
      {
        case WPFMessageBoxIcon.Question:
          Icon = new BitmapImage(new Uri("pack://application:,,,/Galsavio Communication Center;component/Resources/question.png"));
          break;
        case WPFMessageBoxIcon.Error:
          Icon = new BitmapImage(new Uri("pack://application:,,,/Galsavio Communication Center;component/Resources/error.png"));
          break;
        case WPFMessageBoxIcon.Warning:
          Icon = new BitmapImage(new Uri("pack://application:,,,/Galsavio Communication Center;component/Resources/error.png"));
          break;
        default:
          Icon = new BitmapImage(new Uri("pack://application:,,,/Galsavio Communication Center;component/Resources/info.png"));
          break;
      }

      // All four buttons start at Visibility's default, Visible, so each case only collapses the
      // buttons it does not use, and an unlisted value leaves all four visible. For example,
      // OkCancel hides Yes and No, leaving Ok and Cancel.
      switch (buttons)
      {
        case CustomDialogButtons.Ok:
          YesButtonVisibility = Visibility.Collapsed;
          NoButtonVisibility = Visibility.Collapsed;
          CancelButtonVisibility = Visibility.Collapsed;
          break;
        case CustomDialogButtons.OkCancel:
          YesButtonVisibility = Visibility.Collapsed;
          NoButtonVisibility = Visibility.Collapsed;
          break;
        case CustomDialogButtons.YesNo:
          OkButtonVisibility = Visibility.Collapsed;
          CancelButtonVisibility = Visibility.Collapsed;
          break;
        case CustomDialogButtons.YesNoCancel:
          OkButtonVisibility = Visibility.Collapsed;
          break;
      }
    }

    public RelayCommand YesCommand { get; private set; }
    public RelayCommand NoCommand { get; private set; }
    public RelayCommand OkCommand { get; private set; }
    public RelayCommand CancelCommand { get; private set; }

    public BitmapImage Icon { get; private set; }
    public Visibility NoButtonVisibility { get; private set; }
    public Visibility YesButtonVisibility { get; private set; }
    public Visibility OkButtonVisibility { get; private set; }

    public string Text { get; private set; }
    public string Title { get; private set; }

    public Visibility CancelButtonVisibility { get; private set; }
  }
}
