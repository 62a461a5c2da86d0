using Avalonia.Controls;
using LandeNia.App.ViewModels;

namespace LandeNia.App.Views;

// Codebehind minimal pour la fenetre d'accueil licence. Se ferme quand le VM
// le demande (clic sur Activer ou Continuer en gratuit), via l'evenement du VM.
public partial class LicenseWelcomeWindow : Window
{
    public LicenseWelcomeWindow()
    {
        InitializeComponent();
    }

    public LicenseWelcomeWindow(LicenseWelcomeViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.CloseRequested += () => Close();
    }
}
