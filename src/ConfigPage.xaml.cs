/*
 * Shows the stored user name, email and role, lets the user log out, and records clock-in or
 * clock-out events. Both clock buttons share one method that calls the web service and reports the
 * outcome in an alert.
 */
namespace AvisosApp
{
    public partial class ConfigPage : ContentPage
    {
        public ConfigPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // These are reread each time the page appears, so values changed in Preferences
            // elsewhere show up on return; a missing key shows as empty text.
            this.lblUsuario.Text = Preferences.Get("usuario", "");
            this.lblEmail.Text = Preferences.Get("email", "");
            this.lblRol.Text = Preferences.Get("rol", "");
        }

        private void ButCerrarSesion_Clicked(object sender, EventArgs e)
        {
            // The session keys are overwritten with blanks, and keeping the session logged in is
            // switched off.
            Preferences.Set("usuario", "");
            Preferences.Set("sufijo", "");
            Preferences.Set("rol", "");
            Preferences.Set("email", "");
            Preferences.Set("mantenersesioniniciada", false);
            Navigation.PushAsync(new LoginPage());
        }

        private async void ButFicharEntrada_Clicked(object sender, EventArgs e)
        {
            await Fichar(MotivoMarcaje.Entrada);
        }

        private async void ButFicharSalida_Clicked(object sender, EventArgs e)
        {
            await Fichar(MotivoMarcaje.Salida);
        }


        private async Task Fichar(MotivoMarcaje motivoMarcaje)
        {
            try
            {
                WebServices webServices = new WebServices();

                // A non-empty result is shown as the error message, the same way a thrown
                // exception is.
                string res = await webServices.Fichar(motivoMarcaje,"");

                if (res != "")
                {
                    await DisplayAlert("Error fichaje", res, "Cerrar");
                    return;
                }

            }
            catch (Exception ex)
            {
                await DisplayAlert("Error fichaje", ex.Message, "Cerrar");
                return;
            }
            // This is reached only when the call returned an empty string without throwing.
            await DisplayAlert("Fichaje", "Fichaje realizado correctamente", "Cerrar");

        }
    }

}
