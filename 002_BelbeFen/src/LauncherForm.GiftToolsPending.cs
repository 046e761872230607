namespace BelbeFen;

// Stands in for ShowGiftMappingDialog (LauncherForm.17.cs) while the gift tools dialog's files
// are left out of the build (README: Files left out of the build).
public partial class LauncherForm : Form
{
    private void ShowGiftMappingDialog(bool launchAfterSetup = false) =>
        LauncherDialog.Show(this, L.T("Gift Tools are not in this build yet."), L.T("Gift Tools"));
}
